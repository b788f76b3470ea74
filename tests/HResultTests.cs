/*
 * Checks how HResult builds, splits, prints, classifies and compares 32-bit result codes. A Win32
 * error becomes a failure with the severity bit set, facility Win32 and the error as its low
 * 16-bit code.
 */
using Xunit;

namespace NativeIO.Tests
{
	public class HResultTests
	{
		[Fact]
		public void MakeAndFromWin32_BuildWin32Failures()
		{
			// Severity sets bit 31 and facility 7 sits at bit 16: 0x80000000 | 0x70000 | 5 gives
			// 0x80070005.
			Assert.Equal(unchecked((int)0x80070005), HResult.Make(true, HResult.Facility.Win32, 5).Value);
			Assert.Equal(0x00070005, HResult.Make(false, HResult.Facility.Win32, 5).Value);
			Assert.True(HResult.FromWin32(ERROR.INSUFFICIENT_BUFFER) == HResult.ERROR_INSUFFICIENT_BUFFER);
			Assert.True(HResult.FromWin32(ERROR.IO_PENDING) == HResult.ERROR_IO_PENDING);
			Assert.Equal(0, HResult.FromWin32(ERROR.SUCCESS).Value);
			// Zero and negative values pass through FromWin32 unchanged.
			Assert.Equal(-5, HResult.FromWin32((ERROR)(-5)).Value);
		}

		[Fact]
		public void Parts_AreExtracted()
		{
			Assert.Equal(HResult.Facility.Win32, HResult.GetFacility(HResult.ERROR_IO_INCOMPLETE));
			Assert.Equal(HResult.Facility.Ese, HResult.GetFacility(HResult.Make(true, HResult.Facility.Ese, 1).Value));
			// The code is the low 16 bits, here 0x3E4, which is 996, IO_INCOMPLETE.
			Assert.Equal(0x3E4, HResult.GetCode(HResult.ERROR_IO_INCOMPLETE));
			Assert.Equal(0x7A, new HResult(HResult.ERROR_INSUFFICIENT_BUFFER).Code);
			// Prints "0x" and eight uppercase hex digits.
			Assert.Equal("0x8007007A", new HResult(HResult.ERROR_INSUFFICIENT_BUFFER).ToString());
			Assert.Equal("0x00000001", new HResult(1).ToString());
		}

		[Fact]
		public void SucceededAndFailed_FollowTheSign()
		{
			Assert.True(new HResult(0).Succeeded);
			// Any value of zero or above succeeds; only negative values fail.
			Assert.True(new HResult(1).Succeeded);
			Assert.False(new HResult(1).Failed);
			Assert.True(new HResult(HResult.ERROR_IO_PENDING).Failed);
			Assert.False(new HResult(HResult.ERROR_IO_PENDING).Succeeded);
		}

		[Fact]
		public void Equality_HoldsForHResultsAndIntsButNotBoxedInts()
		{
			var pending = new HResult(HResult.ERROR_IO_PENDING);
			Assert.True(pending == new HResult(HResult.ERROR_IO_PENDING));
			Assert.True(pending == HResult.ERROR_IO_PENDING);
			Assert.True(HResult.ERROR_IO_PENDING == pending);
			Assert.True(pending != HResult.ERROR_IO_INCOMPLETE);
			Assert.True(pending.Equals(new HResult(HResult.ERROR_IO_PENDING)));
			// Equals(object) with a boxed int is false, even though == with an int is true.
			Assert.False(pending.Equals(HResult.ERROR_IO_PENDING));
			Assert.False(pending.Equals(null));
			Assert.Equal(new HResult(HResult.ERROR_IO_PENDING).GetHashCode(), pending.GetHashCode());
		}
	}
}

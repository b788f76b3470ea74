/*
 * Checks that HGlobal.Clone makes an independent copy of native bytes, and that a DirectIOBuffer
 * block is page-aligned and carries structures at a byte offset.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace NativeIO.Tests
{
	public class NativeMemoryTests
	{
		[StructLayout(LayoutKind.Sequential)]
		struct Pair
		{
			public int First;
			public long Second;
		}

		[Fact]
		public void Clone_CopiesTheBytes()
		{
			using (var source = HGlobal.Alloc(3))
			{
				Marshal.Copy(new byte[] { 1, 2, 3 }, 0, source.Handle, 3);
				using (var clone = HGlobal.Clone(source.Handle, 3))
				{
					// Changing the source after cloning shows that the clone holds its own bytes.
					Marshal.WriteByte(source.Handle, 9);
					var bytes = new byte[3];
					Marshal.Copy(clone.Handle, bytes, 0, 3);
					Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
					Assert.Equal(3, clone.Size);
				}
			}
		}

		[Fact]
		public void Structures_RoundTripAtAnOffset()
		{
			using (var buffer = DirectIOBuffer.Alloc(64) as NativeMemory)
			{
				// The block's address is a whole multiple of the system page size.
				Assert.Equal(0, buffer.Handle % System.Environment.SystemPageSize);
				buffer.StructureToPtr(new Pair { First = 7, Second = -2 }, 8);
				Assert.Equal(7, Marshal.ReadInt32(buffer.Handle, 8));
				// Writing at offset 8 leaves the first four bytes reading zero.
				Assert.Equal(0, Marshal.ReadInt32(buffer.Handle, 0));
				var pair = buffer.PtrToStructure<Pair>(8);
				Assert.Equal(7, pair.First);
				Assert.Equal(-2, pair.Second);
			}
			// A size of zero is rejected with ArgumentException.
			Assert.Throws<System.ArgumentException>(() => DirectIOBuffer.Alloc(0));
		}
	}
}

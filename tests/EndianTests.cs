/*
 * Checks that Endian.Swap reverses the byte order of 16-, 32- and 64-bit unsigned values.
 */
using Xunit;

namespace NativeIO.Tests
{
	public class EndianTests
	{
		[Fact]
		public void Swap_ReversesTheBytes()
		{
			Assert.Equal((ushort)0x3412, Endian.Swap((ushort)0x1234));
			Assert.Equal(0x78563412U, Endian.Swap(0x12345678U));
			Assert.Equal(0xF0DEBC9A78563412UL, Endian.Swap(0x123456789ABCDEF0UL));
		}
	}
}

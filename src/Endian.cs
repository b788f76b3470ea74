/*
 * Reverses the byte order of 16, 32 and 64-bit unsigned values by masking out each byte and
 * shifting it to its mirrored position, so one call converts in either direction.
 */
using System;
namespace NativeIO
{
    /// <summary>
    /// Network-to-host and vice-versa byte-ordering.
    /// </summary>
    public static class Endian
    {
		public static UInt16 Swap(UInt16 value)
		{
			// The shifts promote to int, so the cast narrows the result back; for example, 0xAABB
			// becomes 0xBBAA.
			return (UInt16)(((value & 0xFF00) >> 8) | ((value & 0x00FF) << 8));
		}

		public static UInt32 Swap(UInt32 value)
		{
			// For example, 0x11223344 becomes 0x44332211, and swapping twice restores the input.
			return (((value & 0xFF000000U) >> 24) | ((value & 0x00FF0000U) >> 8)
				| ((value & 0x0000FF00U) << 8) | ((value & 0x000000FFU) << 24));
		}

		public static UInt64 Swap(UInt64 value)
		{
			// The byte at index i moves to index 7-i, so the shift distances step down by 16 bits:
			// 56, 40, 24, 8.
			return (((value & 0xFF00000000000000UL) >> 56) |
			((value & 0x00FF000000000000UL) >> 40) |
			((value & 0x0000FF0000000000UL) >> 24) |
			((value & 0x000000FF00000000UL) >> 8) |
			((value & 0x00000000FF000000UL) << 8) |
			((value & 0x0000000000FF0000UL) << 24) |
			((value & 0x000000000000FF00UL) << 40) |
			((value & 0x00000000000000FFUL) << 56));
		}
    }
}

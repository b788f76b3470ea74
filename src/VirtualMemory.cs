using System;
using System.Runtime.InteropServices;

namespace NativeIO
{
	/// <summary>
	/// Represents memory allocated using <c>VirtualAlloc</c>: whole pages, zero-filled, as
	/// unbuffered I/O needs.
	/// </summary>
	public class VirtualMemory : NativeMemory
	{
		const uint MEM_COMMIT = 0x00001000;
		const uint MEM_RESERVE = 0x00002000;
		const uint MEM_RELEASE = 0x00008000;
		const uint PAGE_READWRITE = 0x04;

		private static class NativeMethods
		{
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern nint VirtualAlloc(
				nint lpAddress,
				nuint dwSize,
				uint flAllocationType,
				uint flProtect);

			/// <summary>
			/// With MEM_RELEASE the size must be zero, and the whole block is released.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool VirtualFree(
				nint lpAddress,
				nuint dwSize,
				uint dwFreeType);
		}

		VirtualMemory(nint handle, int size)
			: base(handle, size)
		{
		}

		protected override void Free(IntPtr handle)
		{
			NativeMethods.VirtualFree(handle, 0, MEM_RELEASE);
		}

		/// <summary>
		/// Allocates <paramref name="size"/> bytes of committed, read-write memory using <c>VirtualAlloc</c>.
		/// </summary>
		/// <param name="size">The amount of memory to allocate, in bytes.</param>
		/// <returns>An object that represents the allocated memory, which is released when the
		/// object is disposed.</returns>
		public static VirtualMemory Alloc(int size)
		{
			nint handle = NativeMethods.VirtualAlloc(IntPtr.Zero, (nuint)size, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
			if (handle == IntPtr.Zero)
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			return new VirtualMemory(handle, size);
		}
	}
}

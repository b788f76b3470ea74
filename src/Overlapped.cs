using System;

namespace NativeIO
{
	/// <summary>
	/// Owns a native Win32 <c>OVERLAPPED</c> block for one overlapped transfer.
	/// </summary>
	public class Overlapped : IDisposable
	{
		/// <summary>
		/// Allocates the block, set up for a transfer at <paramref name="offset"/>.
		/// </summary>
		/// <param name="offset">The file offset that the transfer starts at, in bytes.</param>
		public Overlapped(long offset)
		{
			Native = HGlobal.Alloc(System.Runtime.InteropServices.Marshal.SizeOf<System.Threading.NativeOverlapped>());
			Native.StructureToPtr(new System.Threading.NativeOverlapped
			{
				OffsetLow = unchecked((int)offset),
				OffsetHigh = (int)(offset >> 32),
			}, 0);
		}

		/// <summary>
		/// Gets the block, laid out as <see cref="System.Threading.NativeOverlapped"/>. Once the
		/// transfer completes, InternalLow holds its status and InternalHigh its byte count.
		/// </summary>
		public NativeMemory Native { get; }

		/// <summary>
		/// Frees the block; the transfer must have completed.
		/// </summary>
		public void Dispose()
		{
			Native.Dispose();
		}
	}
}

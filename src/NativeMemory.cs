using System;
using System.Runtime.InteropServices;

namespace NativeIO
{
	/// <summary>
	/// Base of the native memory blocks; a derived class allocates the block and releases it in
	/// <see cref="Free"/>.
	/// </summary>
	public abstract class NativeMemory : INativeMemory
	{
		/// <summary>
		/// Takes ownership of <paramref name="size"/> bytes at <paramref name="handle"/>.
		/// </summary>
		protected NativeMemory(nint handle, int size)
		{
			Handle = handle;
			Size = size;
		}

		/// <summary>
		/// Gets the address of the block; zero once the block is released.
		/// </summary>
		public nint Handle { get; private set; }

		/// <summary>
		/// Gets the size of the block in bytes.
		/// </summary>
		public int Size { get; }

		/// <summary>
		/// Releases the block with the allocator that made it.
		/// </summary>
		protected abstract void Free(IntPtr handle);

		/// <summary>
		/// Releases the block. Later calls do nothing.
		/// </summary>
		public void Dispose()
		{
			if (Handle != IntPtr.Zero)
			{
				Free(Handle);
				Handle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Copies <paramref name="size"/> bytes from <paramref name="source"/> to <paramref name="destination"/>.
		/// </summary>
		protected static unsafe void Copy(nint destination, nint source, int size)
		{
			Buffer.MemoryCopy((void*)source, (void*)destination, size, size);
		}

		/// <summary>
		/// Writes <paramref name="value"/> into the block, <paramref name="offset"/> bytes from its start.
		/// </summary>
		public void StructureToPtr<T>(T value, int offset)
			where T : struct
		{
			Marshal.StructureToPtr(value, Handle + offset, false);
		}

		/// <summary>
		/// Reads a <typeparamref name="T"/> from the block, <paramref name="offset"/> bytes from its start.
		/// </summary>
		public T PtrToStructure<T>(int offset)
			where T : struct
		{
			return Marshal.PtrToStructure<T>(Handle + offset);
		}
	}
}

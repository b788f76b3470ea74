using System;
namespace NativeIO
{
	/// <summary>
	/// Represents memory allocated using <c>Marshal.AllocHGlobal</c>.
	/// </summary>
	public class HGlobal : NativeMemory
	{
		/// <summary>
		/// The constructor is private, so inside this class only Alloc builds instances. Every
		/// handle that reaches the base therefore comes from AllocHGlobal, which matches Free.
		/// </summary>
		HGlobal(nint handle, int size)
			: base(handle, size)
		{
		}

		protected override void Free(IntPtr handle)
		{
			// Must stay paired with the AllocHGlobal call in Alloc. A block from any other
			// allocator must not reach this method.
			System.Runtime.InteropServices.Marshal.FreeHGlobal(handle);
		}

		/// <summary>
		/// Allocates <paramref name="size"/> bytes of fixed memory using <c>Marshal.AllocHGlobal</c>.
		/// </summary>
		/// <param name="size">The amount of memory to allocate, in bytes.</param>
		/// <returns>An object that represents the allocated memory, which is automatically
		/// released when the object is disposed.</returns>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="size" /> is less than or
		/// equal to zero.</exception>
		/// <exception cref="OutOfMemoryException">There is insufficient memory to satisfy the request.</exception>
		public static HGlobal Alloc(int size)
		{
			return new HGlobal(System.Runtime.InteropServices.Marshal.AllocHGlobal(size), size);
		}

		/// <summary>
		/// Allocates and copies <paramref name="size"/> bytes of fixed memory using <c>Marshal.AllocHGlobal</c>.
		/// </summary>
		/// <param name="source">The source memory to copy from.</param>
		/// <param name="size">The amount of memory to allocate, and to copy from <paramref name="source"/>, in bytes.</param>
		/// <returns>An object that represents the allocated and copied memory, which is automatically
		/// released when the object is disposed.</returns>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="size" /> is less than or
		/// equal to zero.</exception>
		/// <exception cref="OutOfMemoryException">There is insufficient memory to satisfy the request.</exception>
		public static HGlobal Clone(nint source, int size)
		{
			var clone = Alloc(size);
			// If the copy throws, the new block is disposed before rethrowing, so a failed clone
			// does not leak it.
			try
			{
				Copy(clone.Handle, source, size);
				return clone;
			}
			catch
			{
				clone.Dispose();
				throw;
			}
		}
	}
}

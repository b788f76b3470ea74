using System;
namespace NativeIO
{
	/// <summary>
	/// A block of native memory that can be handed to the Win32 API as a buffer.
	/// </summary>
	/// <remarks>
	/// The owner of the block disposes it, which releases the memory.
	/// </remarks>
	public interface INativeMemory : IDisposable
	{
		/// <summary>
		/// Gets the address of the block.
		/// </summary>
		nint Handle { get; }

		/// <summary>
		/// Gets the size of the block in bytes.
		/// </summary>
		int Size { get; }
	}
}

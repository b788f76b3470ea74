namespace NativeIO
{
    /// <summary>
    /// Utility class to create DirectIO buffers.
    /// </summary>
    public static class DirectIOBuffer
    {
        /// <summary>
        /// Allocate a DirectIO buffer.
        /// </summary>
        /// <param name="size">Amount to allocate in bytes.</param>
		/// <returns>A <see cref="NativeMemory"/>.</returns>
        public static INativeMemory Alloc(int size)
        {
            // Uses VirtualMemory instead of HGlobal; the caller owns the returned buffer.
            return VirtualMemory.Alloc(size);
        }
    }
}

namespace NativeIO
{
	/// <summary>
	/// Buffering methods of an I/O control code (<c>METHOD_*</c>).
	/// </summary>
	public enum METHOD
	{
		BUFFERED = 0,

		IN_DIRECT = 1,

		OUT_DIRECT = 2,

		NEITHER = 3,
	}
}

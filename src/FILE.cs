namespace NativeIO
{
	/// <summary>
	/// Required access of an I/O control code (<c>FILE_*_ACCESS</c>).
	/// </summary>
	public enum FILE
	{
		ANY_ACCESS = 0,

		READ_ACCESS = 1,

		WRITE_ACCESS = 2,
	}
}

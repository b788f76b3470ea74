namespace NativeIO
{
	/// <summary>
	/// Win32 error codes (<c>ERROR_*</c>), as <c>GetLastError</c> returns them.
	/// </summary>
	/// <remarks>
	/// https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes
	/// </remarks>
	public enum ERROR
	{
		SUCCESS = 0,

		INVALID_FUNCTION = 1,

		FILE_NOT_FOUND = 2,

		ACCESS_DENIED = 5,

		FILE_EXISTS = 80,

		INVALID_PARAMETER = 87,

		INSUFFICIENT_BUFFER = 122,

		NEGATIVE_SEEK = 131,

		MORE_DATA = 234,

		IO_INCOMPLETE = 996,

		IO_PENDING = 997,
	}
}

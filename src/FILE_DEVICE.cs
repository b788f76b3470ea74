namespace NativeIO
{
	/// <summary>
	/// Device types of an I/O control code (<c>FILE_DEVICE_*</c>).
	/// </summary>
	public enum FILE_DEVICE
	{
		DISK = 0x00000007,

		FILE_SYSTEM = 0x00000009,
	}
}

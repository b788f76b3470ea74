namespace NativeIO
{

    /// <summary>
    /// I/O control code functions.
    /// </summary>
    /// <remarks>
    /// <![CDATA[
	/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa363216.aspx,
	/// https://blogs.msdn.microsoft.com/oldnewthing/20130118-00/?p=4913
	/// https://blogs.msdn.microsoft.com/oldnewthing/20130110-00/?p=5533
    /// ]]>
    /// </remarks>
    public static class Ioctl
    {
		public static int CTL_CODE(FILE_DEVICE DeviceType, int Function, METHOD Method, FILE Access)
		{
			// Device type starts at bit 16, access sits in bits 14-15, function in bits 2-13 and
			// method in bits 0-1. Function must stay below 4096 or it spills into the access bits.
			return ((int)DeviceType << 16) | ((int)Access << 14) | (Function << 2) | (int)Method;
		}
    }
}

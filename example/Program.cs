/*
 * Takes a path and a text as its two arguments and passes them through one open handle: a write, a
 * read back from the start, then a control-code query. The UTF-8 bytes travel through native
 * blocks because the file calls take native memory rather than managed arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using NativeIO;

// Creates a file, writes a text to it, reads it back and asks its length with a control code.
if (args.Length != 2)
{
	Console.WriteLine("usage: Example <path> <text>");
	return 1;
}

byte[] text = Encoding.UTF8.GetBytes(args[1]);
using (var file = NativeFile.OpenFile(args[0],
	NativeFile.FileAccess.GenericRead | NativeFile.FileAccess.GenericWrite,
	NativeFile.FileShare.Read,
	NativeFile.CreationDisposition.CreateAlways,
	NativeFile.FileAttributes.Normal))
using (var buffer = HGlobal.Alloc(text.Length))
{
	Marshal.Copy(text, 0, buffer.Handle, text.Length);
	file.Write(buffer, text.Length);

	var read = new byte[text.Length];
	// The write leaves the position at the end of the text, and a read there returns zero bytes.
	file.Position = 0;
	using (var readBuffer = HGlobal.Alloc(text.Length))
	{
		int count = file.Read(readBuffer, text.Length);
		// Copies only the count that the read reported.
		Marshal.Copy(readBuffer.Handle, read, 0, count);
		Console.WriteLine("read back: " + Encoding.UTF8.GetString(read, 0, count));
	}

	// Packs disk type 7, function 0x17, the buffered method and read access into the code 0x7405C.
	int IOCTL_DISK_GET_LENGTH_INFO = Ioctl.CTL_CODE(FILE_DEVICE.DISK, 0x17, METHOD.BUFFERED, FILE.READ_ACCESS);
	Console.WriteLine("length: " + file.DeviceIoControl<long>(IOCTL_DISK_GET_LENGTH_INFO));
}
return 0;

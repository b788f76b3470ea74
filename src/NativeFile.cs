using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NativeIO
{
	/// <summary>
	/// Represents a file opened using the Win32 API.
	/// </summary>
	public class NativeFile : IDisposable
    {
		/// <summary>
		/// File creation disposition values.
		/// </summary>
		/// <remarks>
		/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa363858%28v=vs.85%29.aspx
		/// </remarks>
		public enum CreationDisposition : uint
        {
            /// <summary>
            /// Creates a new file, only if it does not already exist.
			/// If the file exists, the function fails.
            /// </summary>
            New = 1,

            /// <summary>
            /// Creates a new file, always.
			/// If the file exists, the function overwrites the file, clears the existing attributes,
			/// combines the specified file attributes, and flags with <c>FILE_ATTRIBUTE_ARCHIVE</c>,
			/// but does not set the security descriptor that the <see cref="NativeFile.FileAttributes"/>
			/// specifies.
            /// </summary>
            CreateAlways = 2,

            /// <summary>
            /// Opens a file. The function fails if the file does not exist.
            /// </summary>
            OpenExisting = 3,

            /// <summary>
            /// Opens a file, always.
			/// If the file does not exist, the function creates the file as if dwCreationDisposition is
			/// <c>CREATE_NEW</c>, using the specified access rights and sharing mode, but without
			/// maximum access rights.
            /// </summary>
            OpenAlways = 4,

            /// <summary>
            /// Opens a file and truncates it so that its size is zero bytes, only if it exists.
            /// The calling process must open the file with the <c>GENERIC_WRITE</c> access right.
            /// The function fails if the file does not exist.
            /// </summary>
            TruncateExisting = 5,
        }

		/// <summary>
		/// Device access rights flags.
		/// </summary>
		[Flags]
		public enum DeviceAccess : int
		{
			/// <summary>
			/// Information access only.
			/// </summary>
			Information = 0,

			/// <summary>
			/// Generic file read access.
			/// </summary>
			Read = 0x00120089,

			/// <summary>
			/// Generic file write access.
			/// </summary>
			Write = 0x00120116,
		}

		/// <summary>
		/// File access rights flags.
		/// </summary>
		/// <remarks>
		/// <![CDATA[
		/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364399.aspx
		/// ]]>
		/// </remarks>
		[Flags]
		public enum FileAccess : uint
		{
			/// <summary>
			/// Creates or opens an existing file or I/O device, which grants access to
			/// a client to get basic information about the file, such as attributes,
			/// file date/time information, and the allocation size.
			/// </summary>
			None = 0U,

			/// <summary>
			/// Reserved for future use.
			/// </summary>
			AccessSystemSecurity = 0x01000000,

			/// <summary>
			/// Reserved for future use.
			/// </summary>
			MaximumAllowed = 0x02000000,

			/// <summary>
			/// The right to delete the object.
			/// </summary>
			Delete = 0x00010000,

			/// <summary>
			/// The right to read the information in the object's security descriptor,
			/// not including the information in the SACL.
			/// </summary>
			ReadControl = 0x00020000,

			/// <summary>
			/// The right to modify the DACL in the object's security descriptor.
			/// </summary>
			WriteDAC = 0x00040000,

			/// <summary>
			/// The right to change the owner in the object's security descriptor.
			/// </summary>
			WriteOwner = 0x00080000,

			/// <summary>
			/// The right to use the object for synchronization.
			/// </summary>
			Synchronize = 0x00100000,

			/// <summary>
			/// StandardRightsRequired.
			/// </summary>
			StandardRightsRequired = 0x000F0000,

			/// <summary>
			/// StandardRightsRead.
			/// </summary>
			StandardRightsRead = 0x00020000,

			/// <summary>
			/// StandardRightsWrite.
			/// </summary>
			StandardRightsWrite = 0x00020000,

			/// <summary>
			/// StandardRightsExecute.
			/// </summary>
			StandardRightsExecute = 0x00020000,

			/// <summary>
			/// StandardRightsAll.
			/// </summary>
			StandardRightsAll = 0x001F0000,

			/// <summary>
			/// SpecificRightsAll.
			/// </summary>
			SpecificRightsAll = 0x0000FFFF,

			/// <summary>
			/// Grants the right to read data from the file. For a directory, this value
			/// grants the right to list the contents of the directory.
			/// </summary>
			FILE_READ_DATA = 0x00000001, // file & pipe

			/// <summary>
			/// Grants the right to read data from the file. For a directory, this value
			/// grants the right to list the contents of the directory.
			/// </summary>
			FILE_LIST_DIRECTORY = 0x00000001, // directory

			/// <summary>
			/// Grants the right to write data to the file. For a directory, this value
			/// grants the right to create a file in the directory.
			/// </summary>
			FILE_WRITE_DATA = 0x00000002, // file & pipe

			/// <summary>
			/// Grants the right to write data to the file. For a directory, this value
			/// grants the right to create a file in the directory.
			/// </summary>
			FILE_ADD_FILE = 0x00000002, // directory

			/// <summary>
			/// Grants the right to append data to the file. For a directory, this value
			/// grants the right to create a subdirectory. For a named pipe, this value
			/// grants the right to create a pipe.
			/// </summary>
			FILE_APPEND_DATA = 0x00000004, // file

			/// <summary>
			/// Grants the right to append data to the file. For a directory, this value
			/// grants the right to create a subdirectory. For a named pipe, this value
			/// grants the right to create a pipe.
			/// </summary>
			FILE_ADD_SUBDIRECTORY = 0x00000004, // directory

			/// <summary>
			/// Grants the right to append data to the file. For a directory, this value
			/// grants the right to create a subdirectory. For a named pipe, this value
			/// grants the right to create a pipe.
			/// </summary>
			FILE_CREATE_PIPE_INSTANCE = 0x00000004, // named pipe

			/// <summary>
			/// Grants the right to read extended attributes.
			/// </summary>
			FILE_READ_EA = 0x00000008, // file & directory

			/// <summary>
			/// Grants the right to write extended attributes.
			/// </summary>
			FILE_WRITE_EA = 0x00000010, // file & directory

			/// <summary>
			/// Grants the right to execute a file.
			/// </summary>
			FILE_EXECUTE = 0x00000020, // file

			/// <summary>
			/// Grants the right to traverse the directory. By default, users are granted
			/// the <c>BYPASS_TRAVERSE_CHECKING</c> privilege, which ignores this access
			/// right.
			/// </summary>
			FILE_TRAVERSE = 0x00000020, // directory

			/// <summary>
			/// Grants the right to delete a directory and all the files it contains,
			/// including read-only files.
			/// </summary>
			FILE_DELETE_CHILD = 0x00000040, // directory

			/// <summary>
			/// Grants the right to read file attributes.
			/// </summary>
			FILE_READ_ATTRIBUTES = 0x00000080, // all

			/// <summary>
			/// Grants the right to change file attributes.
			/// </summary>
			FILE_WRITE_ATTRIBUTES = 0x00000100, // all

			/// <summary>
			/// Generic read access.
			/// </summary>
			GenericRead = 0x80000000,

			/// <summary>
			/// Generic write access.
			/// </summary>
			GenericWrite = 0x40000000,

			/// <summary>
			/// Generic execute access.
			/// </summary>
			GenericExecute = 0x20000000,

			/// <summary>
			/// Generic all access.
			/// </summary>
			GenericAll = 0x10000000,

			/// <summary>
			/// SPECIFIC_RIGHTS_ALL.
			/// </summary>
			SPECIFIC_RIGHTS_ALL = 0x0000FFFF,

			/// <summary>
			/// FILE_ALL_ACCESS.
			/// </summary>
			FILE_ALL_ACCESS =
			StandardRightsRequired
			| Synchronize
			| 0x000001FF,

			/// <summary>
			/// FILE_GENERIC_READ.
			/// </summary>
			FILE_GENERIC_READ =
			StandardRightsRead
			| FILE_READ_DATA
			| FILE_READ_ATTRIBUTES
			| FILE_READ_EA
			| Synchronize,

			/// <summary>
			/// FILE_GENERIC_WRITE.
			/// </summary>
			FILE_GENERIC_WRITE =
			StandardRightsWrite
			| FILE_WRITE_DATA
			| FILE_WRITE_ATTRIBUTES
			| FILE_WRITE_EA
			| FILE_APPEND_DATA
			| Synchronize,

			/// <summary>
			/// FILE_GENERIC_EXECUTE.
			/// </summary>
			FILE_GENERIC_EXECUTE =
			StandardRightsExecute
			| FILE_READ_ATTRIBUTES
			| FILE_EXECUTE
			| Synchronize
		}

		/// <summary>
		/// File flags and attribute values.
		/// </summary>
		[Flags]
		public enum FileAttributes : uint
		{
			/// <summary>
			/// <c>FILE_ATTRIBUTE_READONLY</c>
			/// </summary>
			Readonly = 0x00000001,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_HIDDEN</c>
			/// </summary>
			Hidden = 0x00000002,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_SYSTEM</c>
			/// </summary>
			System = 0x00000004,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_DIRECTORY</c>
			/// </summary>
			Directory = 0x00000010,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_ARCHIVE</c>
			/// </summary>
			Archive = 0x00000020,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_DEVICE</c>
			/// </summary>
			Device = 0x00000040,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_NORMAL</c>
			/// </summary>
			Normal = 0x00000080,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_TEMPORARY</c>
			/// </summary>
			Temporary = 0x00000100,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_SPARSE_FILE</c>
			/// </summary>
			SparseFile = 0x00000200,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_REPARSE_POINT</c>
			/// </summary>
			ReparsePoint = 0x00000400,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_COMPRESSED</c>
			/// </summary>
			Compressed = 0x00000800,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_OFFLINE</c>
			/// </summary>
			Offline = 0x00001000,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_NOT_CONTENT_INDEXED</c>
			/// </summary>
			NotContentIndexed = 0x00002000,

			/// <summary>
			/// <c>FILE_ATTRIBUTE_ENCRYPTED</c>
			/// </summary>
			Encrypted = 0x00004000,

			/// <summary>
			/// <c>FILE_FLAG_WRITE_THROUGH</c>
			/// </summary>
			Write_Through = 0x80000000,

			/// <summary>
			/// <c>FILE_FLAG_OVERLAPPED</c>
			/// </summary>
			Overlapped = 0x40000000,

			/// <summary>
			/// <c>FILE_FLAG_NO_BUFFERING</c>
			/// </summary>
			NoBuffering = 0x20000000,

			/// <summary>
			/// <c>FILE_FLAG_RANDOM_ACCESS</c>
			/// </summary>
			RandomAccess = 0x10000000,

			/// <summary>
			/// <c>FILE_FLAG_SEQUENTIAL_SCAN</c>
			/// </summary>
			SequentialScan = 0x08000000,

			/// <summary>
			/// <c>FILE_FLAG_DELETE_ON_CLOSE</c>
			/// </summary>
			DeleteOnClose = 0x04000000,

			/// <summary>
			/// <c>FILE_FLAG_BACKUP_SEMANTICS</c>
			/// </summary>
			BackupSemantics = 0x02000000,

			/// <summary>
			/// <c>FILE_FLAG_POSIX_SEMANTICS</c>
			/// </summary>
			PosixSemantics = 0x01000000,

			/// <summary>
			/// <c>FILE_FLAG_OPEN_REPARSE_POINT</c>
			/// </summary>
			OpenReparsePoint = 0x00200000,

			/// <summary>
			/// <c>FILE_FLAG_OPEN_NO_RECALL</c>
			/// </summary>
			OpenNoRecall = 0x00100000,

			/// <summary>
			/// <c>FILE_FLAG_FIRST_PIPE_INSTANCE</c>
			/// </summary>
			/// <remarks>
			/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa365594(v=vs.85).aspx
			/// </remarks>
			FirstPipeInstance = 0x00080000,
		}

        /// <summary>
        /// File-sharing mode flags.
        /// </summary>
        [Flags]
        public enum FileShare : uint
        {
            /// <summary>
            /// Prevents other processes from opening a file or device if they request
            /// delete, read, or write access.
            /// </summary>
            None = 0x00000000,

            /// <summary>
            /// Enables subsequent open operations on a file or device to request read
            /// access. Otherwise, other processes cannot open the file or device if
            /// they request read access. If this flag is not specified, but the file
            /// or device has been opened for read access, the function fails.
            /// </summary>
            Read = 0x00000001,

            /// <summary>
            /// Enables subsequent open operations on a file or device to request write
            /// access. Otherwise, other processes cannot open the file or device if
            /// they request write access. If this flag is not specified, but the file
            /// or device has been opened for write access or has a file mapping with
            /// write access, the function fails.
            /// </summary>
            Write = 0x00000002,

            /// <summary>
            /// Enables subsequent open operations on a file or device to request delete
            /// access. Otherwise, other processes cannot open the file or device if
            /// they request delete access. If this flag is not specified, but the file
            /// or device has been opened for delete access, the function fails.
            /// </summary>
            Delete = 0x00000004
        }

		/// <summary>
		/// File position seeking options.
		/// </summary>
		private enum FileOffset
		{
			/// <summary>
			/// These values are passed straight to SetFilePointerEx as the move method, so they
			/// must stay 0, 1 and 2.
			/// </summary>
			Begin = 0,
			Current = 1,
			End = 2,
		}

		/// <summary>
		/// Every import sets SetLastError = true, so the callers' GetLastWin32Error and
		/// GetHRForLastWin32Error see the error of the call that just failed.
		/// </summary>
		private static class NativeMethods
		{
			/// <summary>
			/// The distance is a 64-bit value passed by value. The resulting absolute position is
			/// written to lpNewFilePointer.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool SetFilePointerEx(
				SafeFileHandle hFile,
				long liDistanceToMove,
				out long lpNewFilePointer,
				FileOffset dwMoveMethod);

			/// <remarks>
			/// https://learn.microsoft.com/en-us/windows/win32/api/fileapi/nf-fileapi-createfilea
			/// </remarks>
			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern SafeFileHandle CreateFile(
				[MarshalAs(UnmanagedType.LPWStr)]
	            string lpFileName,
				FileAccess dwDesiredAccess,
				FileShare dwShareMode,
				nint lpSecurityAttributes,
				CreationDisposition dwCreationDisposition,
				FileAttributes dwFlagsAndAttributes,
				nint hTemplateFile);

			/// <remarks>
			/// https://learn.microsoft.com/en-us/windows/win32/api/ioapiset/nf-ioapiset-deviceiocontrol
			/// </remarks>
			[DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
			internal static extern bool DeviceIoControl(
					SafeFileHandle hDevice,
					int dwIoControlCode,
					nint lpInBuffer,
					int nInBufferSize,
					nint lpOutBuffer,
					int nOutBufferSize,
					nint lpBytesReturned,
					nint lpOverlapped);

			/// <summary>
			/// Overload with an out count, used for synchronous calls. The one above takes the
			/// count as a pointer, so a zero pointer can be passed.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
			internal static extern bool DeviceIoControl(
					SafeFileHandle hDevice,
					int dwIoControlCode,
					nint lpInBuffer,
					int nInBufferSize,
					nint lpOutBuffer,
					int nOutBufferSize,
					out int lpBytesReturned,
					nint lpOverlapped);

			/// <summary>
			/// The nint-count overloads let overlapped calls pass a zero count pointer. The out-int
			/// overloads serve synchronous calls that need the count.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool ReadFile(
					SafeFileHandle hFile,
					[Out]
					byte[] lpBuffer,
					int nNumberOfBytesToRead,
					nint lpNumberOfBytesRead,
					nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool ReadFile(
					SafeFileHandle hFile,
					[Out]
					byte[] lpBuffer,
					int nNumberOfBytesToRead,
					out int lpNumberOfBytesRead,
					nint lpOverlapped);

			/// <summary>
			/// The buffer must hold at least nNumberOfBytesToRead bytes. With an overlapped call it
			/// must stay valid until the operation completes, not just until this call returns.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool ReadFile(
					SafeFileHandle hFile,
					nint lpBuffer,
					int nNumberOfBytesToRead,
					nint lpNumberOfBytesRead,
					nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool ReadFile(
					SafeFileHandle hFile,
					nint lpBuffer,
					int nNumberOfBytesToRead,
					out int lpNumberOfBytesRead,
					nint lpOverlapped);

			/// <summary>
			/// Same pairing as ReadFile: nint count for overlapped calls, out int for synchronous
			/// ones.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool WriteFile(
					SafeFileHandle hFile,
					byte[] lpBuffer,
					int nNumberOfBytesToWrite,
					nint lpNumberOfBytesWritten,
					nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool WriteFile(
					SafeFileHandle hFile,
					byte[] lpBuffer,
					int nNumberOfBytesToWrite,
					out int lpNumberOfBytesWritten,
					nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool WriteFile(
					SafeFileHandle hFile,
					nint lpBuffer,
					int nNumberOfBytesToWrite,
					nint lpNumberOfBytesWritten,
					nint lpOverlapped);

			/// <summary>
			/// The pointer buffer must hold nNumberOfBytesToWrite bytes and outlive any overlapped
			/// write.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool WriteFile(
					SafeFileHandle hFile,
					nint lpBuffer,
					int nNumberOfBytesToWrite,
					out int lpNumberOfBytesWritten,
					nint lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool FlushFileBuffers(
					SafeFileHandle hFile);

			/// <summary>
			/// Only the last-write time is passed; the zero pointers leave creation and last-access
			/// times unchanged. The long holds a FILETIME value.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool SetFileTime(
					SafeFileHandle handle,
					nint lpCreationTime,
					nint lpLastAccessTime,
					ref long lpLastWriteTime);

			/// <summary>
			/// Truncates or extends at the current file pointer, which is why SetLength seeks
			/// before calling it.
			/// </summary>
			[DllImport("kernel32.dll", SetLastError = true)]
			internal static extern bool SetEndOfFile(
					SafeFileHandle handle);
		}

		/// <summary>
		/// Assigned once in the constructor and kept even when opening fails, so an instance can
		/// hold an invalid handle.
		/// </summary>
		readonly SafeFileHandle _handle;
        /// <summary>
        /// The system file pointer as last read or set through Position. Read, Write and the
        /// ioctl calls move the pointer itself, so the getter asks the system again.
        /// </summary>
        long _position;

        NativeFile(string lpFileName,
			FileAccess dwDesiredAccess,
			FileShare dwShareMode,
			CreationDisposition dwCreationDisposition,
			FileAttributes dwFlagsAndAttributes,
			bool throwOnFailure)
        {
            // CreateFile does not throw; failure shows up as an invalid handle, with the reason in
            // the last Win32 error.
            _handle = NativeMethods.CreateFile(
				lpFileName,
                dwDesiredAccess,
                dwShareMode,
                IntPtr.Zero,
                dwCreationDisposition,
                dwFlagsAndAttributes,
                IntPtr.Zero
				);

            // With throwOnFailure false, the object is still built around the invalid handle;
            // TryOpenFile checks this.
            if (_handle.IsInvalid && throwOnFailure)
            {
				// Must run right after CreateFile, before any other P/Invoke replaces the saved
				// error.
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

		/// <summary>
		/// Open a file.
		/// </summary>
		/// <param name="lpFileName">File name to open.</param>
		/// <returns>Instance of <see cref="NativeFile"/> object.</returns>
		public static NativeFile OpenFile(string lpFileName,
			FileAccess dwDesiredAccess,
			FileShare dwShareMode,
			CreationDisposition dwCreationDisposition,
			FileAttributes dwFlagsAndAttributes)
        {
            // Throws on failure, so callers never receive an instance with an invalid handle.
            return new NativeFile(
				lpFileName,
				dwDesiredAccess,
				dwShareMode,
				dwCreationDisposition,
				dwFlagsAndAttributes,
				true);
        }

		/// <summary>
		/// Try to open a file.
		/// </summary>
		/// <param name="lpFileName">File name to open.</param>
		/// <returns>Instance of <see cref="NativeFile"/> object.</returns>
		public static NativeFile TryOpenFile(string lpFileName,
			FileAccess dwDesiredAccess,
			FileShare dwShareMode,
			CreationDisposition dwCreationDisposition,
			FileAttributes dwFlagsAndAttributes)
        {
			// Built without throwing; on failure this instance is discarded and left to the
			// finalizer.
			var file= new NativeFile(
				lpFileName,
				dwDesiredAccess,
				dwShareMode,
				dwCreationDisposition,
				dwFlagsAndAttributes,
				false);
			// Returns null instead of throwing, so callers must check for null before use.
			return file._handle.IsInvalid ? null : file;
		}

		/// <summary>
		/// Open a device.
		/// </summary>
		/// <param name="devicePath">Device path to open.</param>
		/// <returns>Instance of <see cref="NativeFile"/> object.</returns>
		public static NativeFile OpenDevice(string devicePath, DeviceAccess access)
		{
			// Devices are only opened, never created. Sharing read, write and delete keeps this
			// handle from blocking other openers. DeviceAccess values are access masks, so they
			// cast directly to FileAccess.
			return OpenFile(
			  devicePath,
			  (FileAccess)access,
			  FileShare.Read | FileShare.Write | FileShare.Delete,
			  CreationDisposition.OpenExisting,
			  FileAttributes.Normal);
		}

		/// <summary>
		/// Open a device.
		/// </summary>
		/// <param name="devicePath">Device path to open.</param>
		/// <returns>Instance of <see cref="NativeFile"/> object.</returns>
		public static NativeFile OpenDevice(string devicePath, DeviceAccess access, bool overlapped)
		{
			var flags = FileAttributes.Normal;

			if (overlapped)
			{
				// Once the handle is overlapped, reads, writes and ioctls on it should pass an
				// overlapped structure, and their returned counts come from completion.
				flags |= FileAttributes.Overlapped;
			}

			return OpenFile(
			  devicePath,
			  (FileAccess)access,
			  FileShare.Read | FileShare.Write | FileShare.Delete,
			  CreationDisposition.OpenExisting,
			  flags);
		}

		/// <summary>
		/// Open a device.
		/// </summary>
		/// <param name="devicePath">Device path to open.</param>
		/// <returns>Instance of <see cref="NativeFile"/> object.</returns>
		public static NativeFile TryOpenDevice(string devicePath, DeviceAccess access)
		{
			// Like TryOpenFile, returns null when the device cannot be opened.
			return TryOpenFile(
			  devicePath,
			  (FileAccess)access,
			  FileShare.Read | FileShare.Write | FileShare.Delete,
			  CreationDisposition.OpenExisting,
			  FileAttributes.Normal);
		}

		/// <summary>
		/// Releases the handle when Dispose was never called.
		/// </summary>
		~NativeFile()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Dispose can run twice, once explicitly and once from the finalizer, so an already
			// closed handle is not closed again.
			if (!_handle.IsClosed)
			{
				_handle.Close();
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// The handle stays owned by this object; disposing the NativeFile closes it.
		/// </summary>
		public SafeFileHandle Handle { get { return _handle; } }

		#region DeviceIoControl

		/// <returns>Bytes returned.</returns>
		public int DeviceIoControl(
				int dwIoControlCode)
		{
			// For control codes that take no input and produce no output.
			return DeviceIoControl(
				dwIoControlCode,
				IntPtr.Zero, 0,
				IntPtr.Zero, 0);
		}

		/// <returns>Bytes returned.</returns>
		public int DeviceIoControl(
				int dwIoControlCode,
				IntPtr lpInBuffer, int nInBufferSize,
				IntPtr lpOutBuffer, int nOutBufferSize)
		{
			return DeviceIoControl(
				dwIoControlCode,
				lpInBuffer, nInBufferSize,
				lpOutBuffer, nOutBufferSize,
				IntPtr.Zero);
		}

		/// <returns>Bytes returned.</returns>
		public int DeviceIoControl(
				int dwIoControlCode,
				IntPtr lpInBuffer, int nInBufferSize,
				IntPtr lpOutBuffer, int nOutBufferSize,
				IntPtr lpOverlapped)
		{
			int bytesReturned;
			bool ret = NativeMethods.DeviceIoControl(
				_handle,
				dwIoControlCode,
				lpInBuffer, nInBufferSize,
				lpOutBuffer, nOutBufferSize,
				out bytesReturned,
				lpOverlapped);

			// Failure with ERROR_IO_PENDING while an overlapped pointer was given means the
			// request is still running. The returned count is then not final and must come from
			// completion.
			if (!ret)
			{
				int nErrorCode = Marshal.GetLastWin32Error();

				// Raw Win32 code, matched against GetLastWin32Error. HResult.ERROR_IO_PENDING is
				// its HRESULT form, 0x800703E5, with the same low 16 bits.
				const int ERROR_IO_PENDING = 0x000003E5;

				// A pending result without an overlapped pointer is treated as a failure.
				if (!(nErrorCode == ERROR_IO_PENDING && lpOverlapped != IntPtr.Zero))
				{
					// Reads the same saved error as above, since no P/Invoke ran in between.
					throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
				}
			}

			// For synchronous calls, the number of bytes the driver wrote to the output buffer.
			return bytesReturned;
		}

		public bool TryDeviceIoControl(int dwIoControlCode)
		{
			// Try variants return false instead of throwing, and leave the reason in the last
			// Win32 error for the caller.
			return TryDeviceIoControl(
				dwIoControlCode,
				null, null);
		}

		public bool TryDeviceIoControl(int dwIoControlCode, INativeMemory lpInBuffer, INativeMemory lpOutBuffer)
		{
			int bytesReturned;
			// A null buffer is passed as a zero pointer with size zero.
			return NativeMethods.DeviceIoControl(
					_handle,
					dwIoControlCode,
					lpInBuffer != null ? lpInBuffer.Handle : IntPtr.Zero,
					lpInBuffer != null ? lpInBuffer.Size : 0,
					lpOutBuffer != null ? lpOutBuffer.Handle : IntPtr.Zero,
					lpOutBuffer != null ? lpOutBuffer.Size : 0,
					out bytesReturned,
					IntPtr.Zero);
		}

		public bool TryDeviceIoControl(int dwIoControlCode, INativeMemory lpInBuffer, INativeMemory lpOutBuffer, out int bytesReturned)
		{
			// Unlike the overload above, both buffers must be non-null because Handle and Size are
			// read directly.
			return NativeMethods.DeviceIoControl(
					_handle,
					dwIoControlCode,
					lpInBuffer.Handle,
					lpInBuffer.Size,
					lpOutBuffer.Handle,
					lpOutBuffer.Size,
					out bytesReturned,
					IntPtr.Zero);
		}

		public bool TryDeviceIoControl(int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize)
		{
			int bytesReturned;
			return NativeMethods.DeviceIoControl(
					_handle,
					dwIoControlCode,
					lpInBuffer,
					nInBufferSize,
					lpOutBuffer,
					nOutBufferSize,
					out bytesReturned,
					IntPtr.Zero);
		}

		public bool TryDeviceIoControl(int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int bytesReturned)
		{
			return NativeMethods.DeviceIoControl(
					_handle,
					dwIoControlCode,
					lpInBuffer,
					nInBufferSize,
					lpOutBuffer,
					nOutBufferSize,
					out bytesReturned,
					IntPtr.Zero);
		}

		/// <summary>
		/// A pending overlapped request also returns false here. Check the last error to tell
		/// pending apart from failure.
		/// </summary>
		public bool TryDeviceIoControl(int dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, IntPtr lpOverlapped, out int bytesReturned)
		{
			return NativeMethods.DeviceIoControl(
					_handle,
					dwIoControlCode,
					lpInBuffer,
					nInBufferSize,
					lpOutBuffer,
					nOutBufferSize,
					out bytesReturned,
					lpOverlapped);
		}

		public int DeviceIoControl(int dwIoControlCode, INativeMemory inputBuffer)
		{
			// No output buffer: the driver receives a zero pointer with size zero.
			return DeviceIoControl(
				dwIoControlCode,
				inputBuffer,
				null,
				IntPtr.Zero);
		}

		public int DeviceIoControl(int dwIoControlCode, INativeMemory inputBuffer, INativeMemory outputBuffer)
		{
			return DeviceIoControl(
				dwIoControlCode,
				inputBuffer,
				outputBuffer,
				IntPtr.Zero);
		}

		public int DeviceIoControl(
				int dwIoControlCode,
				INativeMemory inputBuffer,
				INativeMemory outputBuffer,
				IntPtr lpOverlapped)
		{
			// Sizes come from each buffer's Size, so the driver is offered the whole buffer.
			return DeviceIoControl(
				dwIoControlCode,
				inputBuffer != null ? inputBuffer.Handle : IntPtr.Zero,
				inputBuffer != null ? inputBuffer.Size : 0,
				outputBuffer != null ? outputBuffer.Handle : IntPtr.Zero,
				outputBuffer != null ? outputBuffer.Size : 0,
				lpOverlapped);
		}

		public bool TryDeviceIoControl<TInput, TOutput>(int dwIoControlCode, TInput input, out TOutput output)
				where TInput : struct
				where TOutput : struct
		{
			int bytesReturned;
			return this.TryDeviceIoControl(dwIoControlCode, input, out output, out bytesReturned);
		}

		public bool TryDeviceIoControl<TInput, TOutput>(int dwIoControlCode, TInput input, out TOutput output, out int bytesReturned)
			where TInput : struct
			where TOutput : struct
		{
			// Buffers are sized by Marshal.SizeOf, so TInput and TOutput layouts must match what
			// the driver expects. A driver needing more output space than SizeOf(TOutput) makes
			// the call fail.
			using (var inputBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(TInput))))
			{
				inputBuffer.StructureToPtr(input, 0);
				using (var outputBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(TOutput))))
				{
					if (TryDeviceIoControl(dwIoControlCode, inputBuffer, outputBuffer, out bytesReturned))
					{
						// Read only after success. On failure the out parameter still gets the
						// default value on the next branch.
						output = outputBuffer.PtrToStructure<TOutput>(0);
						return true;
					}
					output = new TOutput();
					return false;
				}
			}
		}

		public bool TryDeviceIoControl<TInput>(int dwIoControlCode, TInput input)
			where TInput : struct
		{
			using (var inputBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(TInput))))
			{
				inputBuffer.StructureToPtr(input, 0);
				// A null output buffer means the control code returns no data.
				return TryDeviceIoControl(dwIoControlCode, inputBuffer, null);
			}
		}

		public bool TryDeviceIoControl<TOutput>(int dwIoControlCode, out TOutput output)
			where TOutput : struct
		{
			using (var outputBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(TOutput))))
			{
				if (TryDeviceIoControl(dwIoControlCode, null, outputBuffer))
				{
					output = outputBuffer.PtrToStructure<TOutput>(0);
					return true;
				}
				output = new TOutput();
				return false;
			}
		}

		public TOutput DeviceIoControl<TInput, TOutput>(int dwIoControlCode, TInput input)
			where TInput : struct
			where TOutput : struct
		{
			TOutput output;
			if (!TryDeviceIoControl(dwIoControlCode, input, out output))
			{
				// Relies on the last Win32 error still being the one left by DeviceIoControl
				// inside TryDeviceIoControl.
				throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			return output;
		}

		public void DeviceIoControl<TInput>(int dwIoControlCode, TInput input)
		   where TInput : struct
		{
			if (!TryDeviceIoControl(dwIoControlCode, input))
			{
				throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
		}

		public int DeviceIoControl<TInput>(int dwIoControlCode, TInput input, INativeMemory output)
			where TInput : struct
		{
			using (var inputBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(TInput))))
			{
				inputBuffer.StructureToPtr(input, 0);
				// The temporary input buffer is freed on return; this is sound because the call
				// passes no overlapped pointer and completes synchronously.
				return DeviceIoControl(dwIoControlCode, inputBuffer, output);
			}
		}

		public bool TryDeviceIoControl<TInput>(int dwIoControlCode, TInput input, INativeMemory output)
			where TInput : struct
		{
			using (var inputBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(TInput))))
			{
				inputBuffer.StructureToPtr(input, 0);
				return TryDeviceIoControl(dwIoControlCode, inputBuffer, output);
			}
		}

		public TOutput DeviceIoControl<TOutput>(int dwIoControlCode)
			where TOutput : struct
		{
			TOutput output;
			if (!TryDeviceIoControl(dwIoControlCode, out output))
			{
				throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			return output;
		}

		#endregion

		#region ReadFile

		/// <summary>
		/// The buffer must hold at least numberOfBytesToRead bytes; the count is not checked
		/// against buffer.Size.
		/// </summary>
		public int Read(INativeMemory buffer, int numberOfBytesToRead)
        {
            return Read(buffer.Handle, numberOfBytesToRead);
        }

		/// <summary>
		/// Returns nothing. The byte count arrives with completion, and the buffer must stay alive
		/// until then.
		/// </summary>
		public void Read(INativeMemory buffer, int numberOfBytesToRead, Overlapped overlapped)
        {
            Read(buffer.Handle, numberOfBytesToRead, overlapped);
        }

		public int Read(nint buffer, int numberOfBytesToRead)
		{
			// A null overlapped means a synchronous read that reports its count.
			return ReadInternal(buffer, numberOfBytesToRead, null);
		}

		public void Read(nint buffer, int numberOfBytesToRead, Overlapped overlapped)
        {
            ReadInternal(buffer, numberOfBytesToRead, overlapped);
        }

		int ReadInternal(nint buffer, int numberOfBytesToRead, Overlapped overlapped)
        {
            bool ret;
            int bytesRead = 0;

            if (overlapped != null)
            {
                // Overlapped reads pass a zero count pointer, so bytesRead stays 0.
                ret = NativeMethods.ReadFile(
                    _handle,
                    buffer,
                    numberOfBytesToRead,
                    IntPtr.Zero,
                    overlapped.Native.Handle
				);
            }
            else
            {
                ret = NativeMethods.ReadFile(
                    _handle,
                    buffer,
                    numberOfBytesToRead,
                    out bytesRead,
                    IntPtr.Zero
				);
            }

            if (!ret)
            {
                // Compares HRESULT forms, unlike DeviceIoControl, which compares the raw code.
                // Pending counts as success and reports 0 bytes.
                if (Marshal.GetHRForLastWin32Error() == HResult.ERROR_IO_PENDING)
                {
                    return 0;
                }

                // A failing HRESULT always throws here, so the return below is reached only on
                // success.
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

			// For a synchronous read, 0 with no exception means end of file.
			return bytesRead;
        }

        #endregion

        #region Others

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364439
        /// </summary>
        public void Flush()
        {
            // Pushes buffered data for this handle to the device; failure throws.
            if (!NativeMethods.FlushFileBuffers(_handle))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
        }

        #endregion

        #region Write Members

		/// <summary>
		/// The count is not checked against buffer.Size; the buffer must hold at least that many
		/// bytes.
		/// </summary>
		public int Write(INativeMemory buffer, int numberOfBytesToWrite)
        {
            return Write(buffer.Handle, numberOfBytesToWrite);
        }

		public void Write(INativeMemory buffer, int numberOfBytesToWrite, Overlapped overlapped)
        {
            Write(buffer.Handle, numberOfBytesToWrite, overlapped);
        }

		public int Write(nint buffer, int numberOfBytesToWrite)
		{
			return WriteInternal(buffer, numberOfBytesToWrite, null);
		}

		public void Write(nint buffer, int numberOfBytesToWrite, Overlapped overlapped)
        {
            WriteInternal(buffer, numberOfBytesToWrite, overlapped);
        }

		int WriteInternal(nint buffer, int numberOfBytesToWrite, Overlapped overlapped)
        {
            bool ret;
            int bytesWritten;

            if (overlapped != null)
            {
                // Overlapped writes pass a zero count pointer; the count comes from completion.
                ret = NativeMethods.WriteFile(
                    _handle,
                    buffer,
                    numberOfBytesToWrite,
                    IntPtr.Zero,
                    overlapped.Native.Handle
				);

				// Keeps bytesWritten definitely assigned, since this path has no out count.
				bytesWritten = 0;
            }
            else
            {
                ret = NativeMethods.WriteFile(
                    _handle,
                    buffer,
                    numberOfBytesToWrite,
                    out bytesWritten,
                    IntPtr.Zero
				);
            }

            if (!ret)
            {
                // Pending is treated as success and reports 0 bytes written.
                if (Marshal.GetHRForLastWin32Error() == HResult.ERROR_IO_PENDING)
                {
                    return 0;
                }

                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

			return bytesWritten;
        }

		#endregion

		#region File Utilities

		public long Position
        {
            get
            {
                // Zero distance from Current reports the system pointer, which synchronous reads
                // and writes have moved.
                if (!NativeMethods.SetFilePointerEx(Handle, 0, out _position, FileOffset.Current))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
                return _position;
            }
            set
            {
                // Seeks from the start and stores the position the system reports. Positions past
                // the end are accepted, while a negative value fails and throws.
                if (!NativeMethods.SetFilePointerEx(Handle, value, out _position, FileOffset.Begin))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
        }

		public long Length
        {
            get
            {
                // Measures by seeking to the end. The finally block then seeks back to the position
                // the pointer had before, even if the end seek failed.
                long old = Position;
                try
                {
                    long length;
                    // Zero distance from End leaves the pointer at the file size. Example: for a
                    // 4096-byte file, length is 4096.
                    if (!NativeMethods.SetFilePointerEx(Handle, 0, out length, FileOffset.End))
                    {
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                    return length;
                }
                finally
                {
                    Position = old;
                }
            }
        }

		public void SetLength(long length)
        {
            long oldPos = Position;
            // SetEndOfFile works at the current pointer, so seek first. For example,
            // SetLength(100) extends a 40-byte file and truncates a 200-byte one.
            Position = length;

            if (!NativeMethods.SetEndOfFile(Handle))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            // Restored only on success. If SetEndOfFile throws, the pointer stays at length.
            Position = oldPos;
        }

		public void Touch()
		{
			// ToFileTime converts local time to a UTC FILETIME, the form SetFileTime expects.
			long time = System.DateTime.Now.ToFileTime();

			// Only last-write time changes; creation and last-access times stay as they are.
			if (!NativeMethods.SetFileTime(Handle, IntPtr.Zero, IntPtr.Zero, ref time))
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
		}

		#endregion
	}
}

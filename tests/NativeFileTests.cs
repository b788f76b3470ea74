/*
 * Runs NativeFile against real files in a scratch directory that each test instance creates and
 * deletes in Dispose. The tests cover creation modes, synchronous and overlapped transfers,
 * position and length, timestamps and control codes. A failure is checked either through the
 * thrown exception's HResult or through HResult.Last after a Try call returns null or false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace NativeIO.Tests
{
	public class NativeFileTests : IDisposable
	{
		const NativeFile.FileAccess ReadWrite = NativeFile.FileAccess.GenericRead | NativeFile.FileAccess.GenericWrite;
		const NativeFile.DeviceAccess DeviceReadWrite = NativeFile.DeviceAccess.Read | NativeFile.DeviceAccess.Write;

		/// <summary>
		/// CTL_CODE packs (device &lt;&lt; 16) | (access &lt;&lt; 14) | (function &lt;&lt; 2) |
		/// method, so 7 &lt;&lt; 16, 1 &lt;&lt; 14, 0x17 &lt;&lt; 2 and 0 give 0x7405C.
		/// </summary>
		static readonly int IOCTL_DISK_GET_LENGTH_INFO = Ioctl.CTL_CODE(FILE_DEVICE.DISK, 0x17, METHOD.BUFFERED, FILE.READ_ACCESS);
		/// <summary>
		/// 9 &lt;&lt; 16, 1 &lt;&lt; 14, 51 &lt;&lt; 2 and method 3 give 0x940CF.
		/// </summary>
		static readonly int FSCTL_QUERY_ALLOCATED_RANGES = Ioctl.CTL_CODE(FILE_DEVICE.FILE_SYSTEM, 51, METHOD.NEITHER, FILE.READ_ACCESS);

		/// <summary>
		/// Serves both as the range to query and as each range answered.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct FILE_ALLOCATED_RANGE_BUFFER
		{
			public long FileOffset;
			public long Length;
		}

		readonly DirectoryInfo _scratch = Directory.CreateTempSubdirectory("NativeIO");

		public void Dispose()
		{
			_scratch.Delete(true);
		}

		string PathOf(string name)
		{
			return Path.Combine(_scratch.FullName, name);
		}

		static NativeFile Open(string path, NativeFile.CreationDisposition disposition)
		{
			return NativeFile.OpenFile(path, ReadWrite, NativeFile.FileShare.Read, disposition, NativeFile.FileAttributes.Normal);
		}

		[Fact]
		public void OpenFile_FollowsTheCreationDisposition()
		{
			string path = PathOf("a");
			// A missing file fails both modes that need an existing one.
			Assert.Throws<FileNotFoundException>(() => Open(path, NativeFile.CreationDisposition.OpenExisting));
			Assert.Throws<FileNotFoundException>(() => Open(path, NativeFile.CreationDisposition.TruncateExisting));
			Open(path, NativeFile.CreationDisposition.New).Dispose();
			Assert.True(File.Exists(path));
			// New refuses an existing file, failing with FILE_EXISTS.
			AssertFails(ERROR.FILE_EXISTS, () => Open(path, NativeFile.CreationDisposition.New));

			File.WriteAllText(path, "data");
			// OpenAlways keeps the four bytes of "data", while CreateAlways truncates them to
			// zero.
			Open(path, NativeFile.CreationDisposition.OpenAlways).Dispose();
			Assert.Equal(4, new FileInfo(path).Length);
			Open(path, NativeFile.CreationDisposition.CreateAlways).Dispose();
			Assert.Equal(0, new FileInfo(path).Length);
		}

		[Fact]
		public void TryOpenFile_ReturnsNullWithTheReasonInLast()
		{
			Assert.Null(NativeFile.TryOpenFile(PathOf("missing"), ReadWrite, NativeFile.FileShare.None,
				NativeFile.CreationDisposition.OpenExisting, NativeFile.FileAttributes.Normal));
			// The Try form returns null and leaves the reason in HResult.Last instead of throwing.
			Assert.Equal(HResult.FromWin32(ERROR.FILE_NOT_FOUND), HResult.Last);
		}

		[Fact]
		public void OpenDevice_OpensExistingPathsOnly()
		{
			using (var zero = NativeFile.OpenDevice("/dev/zero", NativeFile.DeviceAccess.Read))
			using (var buffer = HGlobal.Alloc(4))
			{
				// Fills the buffer with -1 so that reading zero proves the device wrote the four
				// bytes.
				Marshal.WriteInt32(buffer.Handle, -1);
				Assert.Equal(4, zero.Read(buffer, 4));
				Assert.Equal(0, Marshal.ReadInt32(buffer.Handle));
			}
			using (var device = NativeFile.TryOpenDevice("/dev/zero", NativeFile.DeviceAccess.Read))
			{
				Assert.NotNull(device);
			}
			Assert.Null(NativeFile.TryOpenDevice(PathOf("missing"), NativeFile.DeviceAccess.Read));
			Assert.Throws<FileNotFoundException>(() => NativeFile.OpenDevice(PathOf("missing"), NativeFile.DeviceAccess.Read));
			// The overlapped form also fails for a missing path.
			Assert.Throws<FileNotFoundException>(() => NativeFile.OpenDevice(PathOf("missing"), NativeFile.DeviceAccess.Read, true));
		}

		[Fact]
		public void ReadAndWrite_RoundTripThroughLibraryBuffersAndPointers()
		{
			string path = PathOf("data");
			using (var file = Open(path, NativeFile.CreationDisposition.New))
			using (var hglobal = HGlobal.Alloc(3))
			using (var direct = DirectIOBuffer.Alloc(4096))
			{
				Marshal.Copy(new byte[] { 1, 2, 3 }, 0, hglobal.Handle, 3);
				Marshal.Copy(new byte[] { 4, 5 }, 0, direct.Handle, 2);
				Assert.Equal(3, file.Write(hglobal, 3));
				Assert.Equal(2, file.Write(direct, 2));
				// A raw pointer works as well; hglobal.Handle + 2 writes the third byte, 3, so the
				// file holds 1,2,3,4,5,3.
				Assert.Equal(1, file.Write(hglobal.Handle + 2, 1));
				file.Flush();
				Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 3 }, File.ReadAllBytes(path));

				// Starting at 1, four bytes read 2,3,4,5 and leave the position at 5. Only one
				// byte is left there, so a read of three returns 1, and the next read at the end
				// returns 0.
				file.Position = 1;
				Assert.Equal(4, file.Read(direct, 4));
				Assert.Equal(new byte[] { 2, 3, 4, 5 }, Bytes(direct.Handle, 4));
				Assert.Equal(1, file.Read(hglobal.Handle, 3));
				Assert.Equal(3, Marshal.ReadByte(hglobal.Handle));
				Assert.Equal(0, file.Read(hglobal, 3));
			}
		}

		[Fact]
		public void OverlappedReadAndWrite_TransferAtTheOffset()
		{
			string path = PathOf("overlapped");
			File.WriteAllBytes(path, new byte[8]);
			// Overlapped transfers take their offset from the Overlapped block, not from Position.
			using (var file = NativeFile.OpenDevice(path, DeviceReadWrite, true))
			using (var buffer = HGlobal.Alloc(3))
			{
				Marshal.Copy(new byte[] { 7, 8, 9 }, 0, buffer.Handle, 3);
				using (var overlapped = new Overlapped(5))
				{
					file.Write(buffer, 3, overlapped);
					// InternalHigh holds the number of bytes the completed transfer moved.
					Assert.Equal(3, (int)overlapped.Native.PtrToStructure<NativeOverlapped>(0).InternalHigh);
				}
				// The write started at offset 5, so bytes 5 to 7 hold 7, 8 and 9.
				Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 7, 8, 9 }, File.ReadAllBytes(path));

				using (var overlapped = new Overlapped(4))
				{
					file.Read(buffer.Handle, 3, overlapped);
					Assert.Equal(3, (int)overlapped.Native.PtrToStructure<NativeOverlapped>(0).InternalHigh);
				}
				// Reading three bytes from offset 4 gives 0, 7 and 8.
				Assert.Equal(new byte[] { 0, 7, 8 }, Bytes(buffer.Handle, 3));
			}
		}

		[Fact]
		public void PositionLengthAndSetLength_KeepThePosition()
		{
			string path = PathOf("length");
			File.WriteAllBytes(path, new byte[40]);
			using (var file = Open(path, NativeFile.CreationDisposition.OpenExisting))
			{
				file.Position = 10;
				Assert.Equal(40, file.Length);
				// Growing to 100 and shrinking to 20 both leave the position at 10.
				file.SetLength(100);
				Assert.Equal(100, new FileInfo(path).Length);
				file.SetLength(20);
				Assert.Equal(20, file.Length);
				Assert.Equal(10, file.Position);

				using (var buffer = HGlobal.Alloc(1))
				{
					Marshal.WriteByte(buffer.Handle, 1);
					file.Write(buffer, 1);
					// Writing at 10 inside the 20-byte file does not change its length.
					Assert.Equal(20, file.Length);
					file.Write(buffer, 1);
				}
				Assert.Equal(new byte[] { 1, 1, 0 }, File.ReadAllBytes(path)[10..13]);

				// A negative position fails with NEGATIVE_SEEK and keeps the position at 12, after
				// the two writes.
				AssertFails(ERROR.NEGATIVE_SEEK, () => file.Position = -1);
				Assert.Equal(12, file.Position);
			}
		}

		[Fact]
		public void Touch_MovesTheLastWriteTime()
		{
			string path = PathOf("touch");
			File.WriteAllText(path, "x");
			// An old timestamp makes the change from Touch visible; the check allows a minute
			// either way.
			File.SetLastWriteTimeUtc(path, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
			using (var file = Open(path, NativeFile.CreationDisposition.OpenExisting))
			{
				file.Touch();
			}
			Assert.InRange(File.GetLastWriteTimeUtc(path), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
		}

		[Fact]
		public void DeviceIoControl_AnswersLengthAndAllocatedRanges()
		{
			Assert.Equal(0x7405C, IOCTL_DISK_GET_LENGTH_INFO);
			Assert.Equal(0x940CF, FSCTL_QUERY_ALLOCATED_RANGES);

			string path = PathOf("ioctl");
			File.WriteAllBytes(path, new byte[1234]);
			using (var file = Open(path, NativeFile.CreationDisposition.OpenExisting))
			{
				Assert.Equal(1234, file.DeviceIoControl<long>(IOCTL_DISK_GET_LENGTH_INFO));

				// Asks which parts of the range 100 to 5100 are allocated in a 1234-byte file. The
				// answer starts at 100 and stops at the end of the file, so its length is 1234 -
				// 100 = 1134.
				var range = file.DeviceIoControl<FILE_ALLOCATED_RANGE_BUFFER, FILE_ALLOCATED_RANGE_BUFFER>(
					FSCTL_QUERY_ALLOCATED_RANGES, new FILE_ALLOCATED_RANGE_BUFFER { FileOffset = 100, Length = 5000 });
				Assert.Equal(100, range.FileOffset);
				Assert.Equal(1134, range.Length);
			}
		}

		[Fact]
		public void DeviceIoControl_FailuresLeaveTheReasonOrThrow()
		{
			const int unknownCode = 0x12345;
			string path = PathOf("ioctl");
			File.WriteAllBytes(path, new byte[8]);
			using (var file = Open(path, NativeFile.CreationDisposition.OpenExisting))
			{
				// An unknown code fails with INVALID_FUNCTION.
				Assert.False(file.TryDeviceIoControl(unknownCode));
				Assert.Equal(HResult.FromWin32(ERROR.INVALID_FUNCTION), HResult.Last);

				// An int cannot hold the 8-byte length, so the call fails with INSUFFICIENT_BUFFER
				// and the output stays 0.
				Assert.False(file.TryDeviceIoControl(IOCTL_DISK_GET_LENGTH_INFO, out int tooSmall));
				Assert.True(HResult.Last == HResult.ERROR_INSUFFICIENT_BUFFER);
				Assert.Equal(0, tooSmall);

				// The throwing forms fail with the same codes, carried in the exception's HResult.
				AssertFails(ERROR.INVALID_FUNCTION, () => file.DeviceIoControl(unknownCode));
				AssertFails(ERROR.INSUFFICIENT_BUFFER, () => file.DeviceIoControl<int>(IOCTL_DISK_GET_LENGTH_INFO));
			}
		}

		static void AssertFails(ERROR error, Action action)
		{
			// Accepts any exception type and compares its HResult with the Win32 error converted
			// by FromWin32.
			Assert.Equal(HResult.FromWin32(error).Value, Assert.ThrowsAny<Exception>(action).HResult);
		}

		static byte[] Bytes(nint pointer, int count)
		{
			var bytes = new byte[count];
			Marshal.Copy(pointer, bytes, 0, count);
			return bytes;
		}
	}
}

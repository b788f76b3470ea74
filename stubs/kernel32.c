/*
 * Stand-in for the Windows kernel32 functions that NativeIO calls, for machines without
 * Windows. It does their work with POSIX calls; the .NET runtime loads it for
 * DllImport("kernel32.dll") as kernel32.dll.so from the program's output folder.
 *
 * A handle is the POSIX file descriptor. A failing call sets errno to the Win32 error code,
 * which the runtime reads as the last error after a call declared with SetLastError = true.
 * DeviceIoControl is no driver: it answers two control codes from the open file.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <linux/fs.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NEGATIVE_SEEK 131
#define ERROR_MORE_DATA 234
#define ERROR_IO_PENDING 997

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u
#define FILE_READ_DATA 0x1u
#define FILE_WRITE_DATA 0x2u
#define FILE_APPEND_DATA 0x4u
#define FILE_FLAG_OVERLAPPED 0x40000000u
#define FILE_FLAG_DELETE_ON_CLOSE 0x04000000u

#define IOCTL_DISK_GET_LENGTH_INFO 0x7405C
#define FSCTL_QUERY_ALLOCATED_RANGES 0x940CF

#define MAX_HANDLES 4096

/* The Win32 OVERLAPPED block. */
typedef struct
{
	uintptr_t Internal;
	uintptr_t InternalHigh;
	DWORD Offset;
	DWORD OffsetHigh;
	void *hEvent;
} OVERLAPPED;

/* Handles opened with FILE_FLAG_OVERLAPPED, by descriptor. */
static unsigned char overlapped_handles[MAX_HANDLES];

/* Fails the call with a Win32 error code. */
static BOOL fail(int error)
{
	errno = error;
	return 0;
}

/* The Win32 error code for a POSIX errno. */
static int win32_error(int error)
{
	switch (error)
	{
	case ENOENT:
	case ENOTDIR:
		return ERROR_FILE_NOT_FOUND;
	case EACCES:
	case EPERM:
	case EROFS:
	case EISDIR:
	case EBADF:
		return ERROR_ACCESS_DENIED;
	case EEXIST:
		return ERROR_FILE_EXISTS;
	default:
		return ERROR_INVALID_PARAMETER;
	}
}

/* Fails the call with the Win32 code for the errno that a POSIX call left. */
static BOOL fail_errno(void)
{
	return fail(win32_error(errno));
}

/* Ends a call that did its work: with an OVERLAPPED, the block gets the status and count, and
   a handle opened overlapped answers as Windows does for a queued request. */
static BOOL complete(int fd, ssize_t count, DWORD *transferred, OVERLAPPED *overlapped)
{
	if (overlapped != NULL)
	{
		overlapped->Internal = 0;
		overlapped->InternalHigh = (uintptr_t)count;
		if (fd < MAX_HANDLES && overlapped_handles[fd])
		{
			return fail(ERROR_IO_PENDING);
		}
	}
	if (transferred != NULL)
	{
		*transferred = (DWORD)count;
	}
	return 1;
}

static off_t overlapped_offset(const OVERLAPPED *overlapped)
{
	return (off_t)(((uint64_t)overlapped->OffsetHigh << 32) | overlapped->Offset);
}

intptr_t CreateFile(const uint16_t *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode,
	void *lpSecurityAttributes, DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes,
	void *hTemplateFile)
{
	static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
	char path[4096];
	size_t length = 0;
	int reading = (dwDesiredAccess & (GENERIC_READ | GENERIC_ALL | FILE_READ_DATA)) != 0;
	int writing = (dwDesiredAccess & (GENERIC_WRITE | GENERIC_ALL | FILE_WRITE_DATA | FILE_APPEND_DATA)) != 0;
	int flags = O_CLOEXEC | (writing ? (reading ? O_RDWR : O_WRONLY) : O_RDONLY);
	int fd;

	(void)dwShareMode;
	(void)lpSecurityAttributes;
	(void)hTemplateFile;
	if (dwCreationDisposition < 1 || dwCreationDisposition > 5)
	{
		fail(ERROR_INVALID_PARAMETER);
		return -1;
	}

	/* UTF-16 to UTF-8. */
	for (; *lpFileName != 0 && length < sizeof(path) - 4; lpFileName++)
	{
		uint32_t c = *lpFileName;
		if (c >= 0xD800 && c < 0xDC00 && lpFileName[1] >= 0xDC00 && lpFileName[1] < 0xE000)
		{
			c = 0x10000 + ((c - 0xD800) << 10) + (*++lpFileName - 0xDC00);
		}
		if (c < 0x80)
		{
			path[length++] = (char)c;
		}
		else if (c < 0x800)
		{
			path[length++] = (char)(0xC0 | (c >> 6));
			path[length++] = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			path[length++] = (char)(0xE0 | (c >> 12));
			path[length++] = (char)(0x80 | ((c >> 6) & 0x3F));
			path[length++] = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			path[length++] = (char)(0xF0 | (c >> 18));
			path[length++] = (char)(0x80 | ((c >> 12) & 0x3F));
			path[length++] = (char)(0x80 | ((c >> 6) & 0x3F));
			path[length++] = (char)(0x80 | (c & 0x3F));
		}
	}
	path[length] = 0;

	fd = open(path, flags | dispositions[dwCreationDisposition], 0666);
	if (fd < 0)
	{
		fail_errno();
		return -1;
	}
	if (dwFlagsAndAttributes & FILE_FLAG_DELETE_ON_CLOSE)
	{
		unlink(path);
	}
	if (fd < MAX_HANDLES)
	{
		overlapped_handles[fd] = (dwFlagsAndAttributes & FILE_FLAG_OVERLAPPED) != 0;
	}
	return fd;
}

BOOL ReadFile(intptr_t hFile, void *lpBuffer, DWORD nNumberOfBytesToRead,
	DWORD *lpNumberOfBytesRead, OVERLAPPED *lpOverlapped)
{
	ssize_t count = lpOverlapped != NULL
		? pread((int)hFile, lpBuffer, nNumberOfBytesToRead, overlapped_offset(lpOverlapped))
		: read((int)hFile, lpBuffer, nNumberOfBytesToRead);
	if (count < 0)
	{
		return fail_errno();
	}
	return complete((int)hFile, count, lpNumberOfBytesRead, lpOverlapped);
}

BOOL WriteFile(intptr_t hFile, const void *lpBuffer, DWORD nNumberOfBytesToWrite,
	DWORD *lpNumberOfBytesWritten, OVERLAPPED *lpOverlapped)
{
	ssize_t count = lpOverlapped != NULL
		? pwrite((int)hFile, lpBuffer, nNumberOfBytesToWrite, overlapped_offset(lpOverlapped))
		: write((int)hFile, lpBuffer, nNumberOfBytesToWrite);
	if (count < 0)
	{
		return fail_errno();
	}
	return complete((int)hFile, count, lpNumberOfBytesWritten, lpOverlapped);
}

BOOL SetFilePointerEx(intptr_t hFile, int64_t liDistanceToMove, int64_t *lpNewFilePointer,
	DWORD dwMoveMethod)
{
	int fd = (int)hFile;
	off_t current = lseek(fd, 0, SEEK_CUR);
	off_t base;
	off_t position;

	if (current < 0)
	{
		return fail_errno();
	}
	switch (dwMoveMethod)
	{
	case 0:
		base = 0;
		break;
	case 1:
		base = current;
		break;
	case 2:
		base = lseek(fd, 0, SEEK_END);
		break;
	default:
		return fail(ERROR_INVALID_PARAMETER);
	}
	if (base < 0)
	{
		return fail_errno();
	}
	if (base + liDistanceToMove < 0)
	{
		lseek(fd, current, SEEK_SET);
		return fail(ERROR_NEGATIVE_SEEK);
	}
	position = lseek(fd, base + liDistanceToMove, SEEK_SET);
	if (position < 0)
	{
		return fail_errno();
	}
	if (lpNewFilePointer != NULL)
	{
		*lpNewFilePointer = position;
	}
	return 1;
}

BOOL SetEndOfFile(intptr_t hFile)
{
	off_t position = lseek((int)hFile, 0, SEEK_CUR);
	if (position < 0 || ftruncate((int)hFile, position) != 0)
	{
		return fail_errno();
	}
	return 1;
}

BOOL FlushFileBuffers(intptr_t hFile)
{
	return fsync((int)hFile) == 0 ? 1 : fail_errno();
}

/* A FILETIME counts 100 ns ticks since 1601-01-01 UTC. */
static struct timespec from_filetime(const int64_t *time)
{
	struct timespec result = { 0, UTIME_OMIT };
	if (time != NULL)
	{
		int64_t ticks = *time - 116444736000000000LL;
		result.tv_sec = ticks / 10000000;
		result.tv_nsec = (ticks % 10000000) * 100;
		if (result.tv_nsec < 0)
		{
			result.tv_sec--;
			result.tv_nsec += 1000000000;
		}
	}
	return result;
}

/* POSIX keeps no creation time that can be set, so lpCreationTime is not used. */
BOOL SetFileTime(intptr_t hFile, const int64_t *lpCreationTime, const int64_t *lpLastAccessTime,
	const int64_t *lpLastWriteTime)
{
	struct timespec times[2] = { from_filetime(lpLastAccessTime), from_filetime(lpLastWriteTime) };
	(void)lpCreationTime;
	return futimens((int)hFile, times) == 0 ? 1 : fail_errno();
}

/* The file's size, or a block device's size. */
static BOOL get_length(int fd, int64_t *length)
{
	struct stat status;
	uint64_t size;
	if (fstat(fd, &status) != 0)
	{
		return fail_errno();
	}
	if (S_ISBLK(status.st_mode))
	{
		if (ioctl(fd, BLKGETSIZE64, &size) != 0)
		{
			return fail_errno();
		}
		*length = (int64_t)size;
		return 1;
	}
	*length = status.st_size;
	return 1;
}

/* The ranges of input {offset, length} that hold data, as {offset, length} pairs. Restores the
   file pointer that SEEK_DATA and SEEK_HOLE move. */
static BOOL query_allocated_ranges(int fd, const int64_t *input, int64_t *output, DWORD outputSize,
	DWORD *returned)
{
	off_t saved = lseek(fd, 0, SEEK_CUR);
	off_t position = input[0];
	off_t end = input[0] + input[1];
	DWORD count = 0;
	int error = 0;

	while (position < end)
	{
		off_t data = lseek(fd, position, SEEK_DATA);
		off_t hole;
		if (data < 0)
		{
			/* ENXIO: no data past position. */
			error = errno == ENXIO ? 0 : win32_error(errno);
			break;
		}
		if (data >= end)
		{
			break;
		}
		hole = lseek(fd, data, SEEK_HOLE);
		if (hole < 0)
		{
			error = win32_error(errno);
			break;
		}
		if (hole > end)
		{
			hole = end;
		}
		if ((count + 1) * 2 * sizeof(int64_t) > outputSize)
		{
			error = ERROR_MORE_DATA;
			break;
		}
		output[count * 2] = data;
		output[count * 2 + 1] = hole - data;
		count++;
		position = hole;
	}
	*returned = count * 2 * sizeof(int64_t);
	lseek(fd, saved, SEEK_SET);
	return error != 0 ? fail(error) : 1;
}

BOOL DeviceIoControl(intptr_t hDevice, DWORD dwIoControlCode, void *lpInBuffer, DWORD nInBufferSize,
	void *lpOutBuffer, DWORD nOutBufferSize, DWORD *lpBytesReturned, OVERLAPPED *lpOverlapped)
{
	int fd = (int)hDevice;
	DWORD returned = 0;

	switch (dwIoControlCode)
	{
	case IOCTL_DISK_GET_LENGTH_INFO:
		if (nOutBufferSize < sizeof(int64_t))
		{
			return fail(ERROR_INSUFFICIENT_BUFFER);
		}
		if (!get_length(fd, lpOutBuffer))
		{
			return 0;
		}
		returned = sizeof(int64_t);
		break;
	case FSCTL_QUERY_ALLOCATED_RANGES:
		if (nInBufferSize < 2 * sizeof(int64_t))
		{
			return fail(ERROR_INVALID_PARAMETER);
		}
		if (nOutBufferSize < 2 * sizeof(int64_t))
		{
			return fail(ERROR_INSUFFICIENT_BUFFER);
		}
		if (!query_allocated_ranges(fd, lpInBuffer, lpOutBuffer, nOutBufferSize, &returned))
		{
			if (lpBytesReturned != NULL)
			{
				*lpBytesReturned = returned;
			}
			return 0;
		}
		break;
	default:
		return fail(ERROR_INVALID_FUNCTION);
	}
	return complete(fd, returned, lpBytesReturned, lpOverlapped);
}

/* Page-aligned, zero-filled memory; the type and protection asked for are always commit and
   read-write here. */
void *VirtualAlloc(void *lpAddress, size_t dwSize, DWORD flAllocationType, DWORD flProtect)
{
	void *block;
	(void)lpAddress;
	(void)flAllocationType;
	(void)flProtect;
	if (dwSize == 0 || posix_memalign(&block, (size_t)sysconf(_SC_PAGESIZE), dwSize) != 0)
	{
		fail(ERROR_INVALID_PARAMETER);
		return NULL;
	}
	return memset(block, 0, dwSize);
}

/* Releases the whole block. */
BOOL VirtualFree(void *lpAddress, size_t dwSize, DWORD dwFreeType)
{
	(void)dwSize;
	(void)dwFreeType;
	free(lpAddress);
	return 1;
}

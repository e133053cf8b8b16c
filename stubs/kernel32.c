/*
 * Stand-in for kernel32.dll on a POSIX system: the three calls that WriteThroughFileStream makes,
 * CreateFile, CloseHandle and FlushFileBuffers, done with open(2), close(2) and fsync(2). A handle
 * here is a file descriptor, which is what a .NET SafeFileHandle holds on this system. The build
 * compiles this file into libkernel32.dll.so beside the library.
 */
#include <fcntl.h>
#include <stdint.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

#define CREATE_NEW 1
#define CREATE_ALWAYS 2
#define OPEN_EXISTING 3
#define OPEN_ALWAYS 4
#define TRUNCATE_EXISTING 5

#define FILE_FLAG_WRITE_THROUGH 0x80000000u

/* Returns the file descriptor, or -1 (INVALID_HANDLE_VALUE) with errno set. */
intptr_t CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode,
	uint32_t securityAttributes, uint32_t creationDisposition, uint32_t flagsAndAttributes,
	void *templateFile)
{
	int flags = O_CLOEXEC;

	if ((desiredAccess & GENERIC_READ) && (desiredAccess & GENERIC_WRITE))
		flags |= O_RDWR;
	else if (desiredAccess & GENERIC_WRITE)
		flags |= O_WRONLY;
	else
		flags |= O_RDONLY;

	switch (creationDisposition) {
	case CREATE_NEW:
		flags |= O_CREAT | O_EXCL;
		break;
	case CREATE_ALWAYS:
		flags |= O_CREAT | O_TRUNC;
		break;
	case OPEN_ALWAYS:
		flags |= O_CREAT;
		break;
	case TRUNCATE_EXISTING:
		flags |= O_TRUNC;
		break;
	}

	if (flagsAndAttributes & FILE_FLAG_WRITE_THROUGH)
		flags |= O_SYNC;

	return open(fileName, flags, 0666);
}

/* Both return a BOOL: nonzero on success. */
int CloseHandle(intptr_t handle)
{
	return close((int)handle) == 0;
}

int FlushFileBuffers(intptr_t handle)
{
	return fsync((int)handle) == 0;
}

/*
 * Stand-in for the Windows kernel32.dll functions that EASendMail calls, for Linux.
 * Built by src/EASendMail.csproj with gcc as kernel32.dll and libKernel32.dll.so, the files
 * .NET loads for the library's "kernel32.dll" and "Kernel32.dll" DllImports, and copied
 * beside the assembly of every program that uses the library.
 * A named pipe \\.\pipe\NAME is a Unix-domain stream socket /tmp/NAME (the queue stand-in,
 * stubs/QueueService, listens there); a handle is the socket's file descriptor, and a failure
 * leaves its reason in errno.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define PIPE_PREFIX "\\\\.\\pipe\\"
#define PIPE_FOLDER "/tmp/"
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

/* The host name as UTF-16; size is in characters, without the terminator on success. */
int GetComputerNameW(uint16_t *buffer, uint32_t *size)
{
    char name[256];
    uint32_t i, length;

    if (gethostname(name, sizeof(name)) != 0)
        return 0;
    name[sizeof(name) - 1] = 0;
    length = (uint32_t)strlen(name);
    if (length + 1 > *size)
    {
        *size = length + 1;
        return 0;
    }
    for (i = 0; i <= length; i++)
        buffer[i] = (unsigned char)name[i];
    *size = length;
    return 1;
}

/* connects to the named pipe's socket */
intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, void *template_file)
{
    struct sockaddr_un address;
    int fd;

    if (strncmp(name, PIPE_PREFIX, strlen(PIPE_PREFIX)) != 0
        || strlen(PIPE_FOLDER) + strlen(name + strlen(PIPE_PREFIX)) >= sizeof(address.sun_path))
    {
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    memset(&address, 0, sizeof(address));
    address.sun_family = AF_UNIX;
    strcpy(address.sun_path, PIPE_FOLDER);
    strcat(address.sun_path, name + strlen(PIPE_PREFIX));
    fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0)
        return INVALID_HANDLE_VALUE;
    if (connect(fd, (struct sockaddr *)&address, sizeof(address)) != 0)
    {
        int error = errno;
        close(fd);
        errno = error;
        return INVALID_HANDLE_VALUE;
    }
    return fd;
}

int ReadFile(intptr_t handle, void *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    ssize_t count = recv((int)handle, buffer, size, 0);
    *read = (count > 0) ? (uint32_t)count : 0;
    return count > 0;
}

int WriteFile(intptr_t handle, const void *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    ssize_t count = send((int)handle, buffer, size, MSG_NOSIGNAL);
    *written = (count > 0) ? (uint32_t)count : 0;
    return count >= 0;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

/* a socket has no message mode, and connecting does not wait for a free instance */
int SetNamedPipeHandleState(intptr_t pipe, uint32_t *mode, uint32_t *max_count, uint32_t *timeout)
{
    return 1;
}

int WaitNamedPipeA(const char *name, uint32_t timeout)
{
    return 1;
}

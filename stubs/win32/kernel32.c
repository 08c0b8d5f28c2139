/*
 * Stand-in for the Windows kernel32.dll functions that EASendMail calls, for Linux.
 * Built by src/EASendMail.csproj with gcc as kernel32.dll and libKernel32.dll.so, the files
 * .NET loads for the library's "kernel32.dll" and "Kernel32.dll" DllImports, and copied
 * beside the assembly of every program that uses the library.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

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

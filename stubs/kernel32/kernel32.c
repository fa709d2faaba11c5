/*
 * Stand-in for Windows' Kernel32.dll on Linux: only the exports that Sdk.Loader.NativeMethods
 * imports (LoadLibrary, GetProcAddress, GetLastError, FreeLibrary, RtlZeroMemory), on top of
 * dlopen/dlsym. It leaves out everything else, and the error codes it sets are only the three
 * that the loader tells apart: 126 (module not found), 127 (procedure not found) and 193 (a file
 * that is there but is no library for this machine). The last error lives in errno, the per-thread
 * value that the .NET runtime clears before and saves after each SetLastError import, as it does
 * with Windows' last error.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

void *LoadLibrary(const char *path)
{
    void *library = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (!library)
        errno = access(path, F_OK) == 0 ? 193 : 126;
    return library;
}

void *GetProcAddress(void *library, const char *name)
{
    void *function = dlsym(library, name);
    if (!function)
        errno = 127;
    return function;
}

uint32_t GetLastError(void)
{
    return errno;
}

void FreeLibrary(void *library)
{
    if (library)
        dlclose(library);
}

void RtlZeroMemory(void *destination, size_t length)
{
    memset(destination, 0, length);
}

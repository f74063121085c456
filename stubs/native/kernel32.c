/*
 * Stand-in for the four kernel32 functions that CommonConfigNativeOps
 * (src/CommonConfigNativeOps.cs) P/Invokes, for Mono on Linux only.  Mono maps
 * "kernel32.dll" and "kernel32" to this library through a dllmap in the
 * program's app.config; the functions sit on top of dlopen/dlsym/dlclose.
 *
 * Build: cc -Wall -shared -fPIC -o libkernel32.so kernel32.c -ldl
 */
#include <dlfcn.h>
#include <errno.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_INVALID_HANDLE 6

/* Per thread, like the Windows last-error value.  Mono reads errno after a
 * SetLastError import for Marshal.GetLastWin32Error, so LoadLibrary sets both. */
static __thread unsigned int last_error;

EXPORT void *LoadLibrary(const char *path)
{
    void *module = path ? dlopen(path, RTLD_NOW) : NULL;

    if (!module)
        last_error = errno = ERROR_MOD_NOT_FOUND;
    return module;
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    void *proc = (module && name) ? dlsym(module, name) : NULL;

    if (!proc)
        last_error = ERROR_PROC_NOT_FOUND;
    return proc;
}

EXPORT int FreeLibrary(void *module)
{
    if (!module || dlclose(module) != 0) {
        last_error = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

EXPORT unsigned int GetLastError(void)
{
    return last_error;
}

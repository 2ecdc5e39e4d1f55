/*
 * Stand-in for the Windows kernel32.dll calls of Win32ApiLib.DLLWrapper, built as
 * libkernel32.so: LoadLibrary / GetProcAddress / FreeLibrary over dlopen / dlsym / dlclose.
 * "Name.dll" loads libName.so (from LD_LIBRARY_PATH, else beside this library); the int handles
 * the C# keeps are indexes into a small table.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define MAX_LIBRARIES 64

static void *libraries[MAX_LIBRARIES];

int32_t LoadLibraryA(const char *name)
{
    char file[1024], path[2048], *dot;
    const char *base = name;
    Dl_info self;
    void *handle;
    int i;
    if (name == NULL)
        return 0;
    if (strrchr(base, '\\') != NULL) base = strrchr(base, '\\') + 1;
    if (strrchr(base, '/') != NULL) base = strrchr(base, '/') + 1;
    snprintf(file, sizeof file, "lib%s", base);
    dot = strrchr(file, '.');
    if (dot != NULL && strcasecmp(dot, ".dll") == 0)
        strcpy(dot, ".so");
    handle = dlopen(file, RTLD_NOW);
    if (handle == NULL && dladdr((void *)LoadLibraryA, &self) && strrchr(self.dli_fname, '/') != NULL) {
        snprintf(path, sizeof path, "%.*s/%s", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname, file);
        handle = dlopen(path, RTLD_NOW);
    }
    if (handle == NULL)
        return 0;
    for (i = 1; i < MAX_LIBRARIES; i++)
        if (libraries[i] == NULL || libraries[i] == handle) {
            libraries[i] = handle;
            return i;
        }
    dlclose(handle);
    return 0;
}

void *GetProcAddress(int32_t module, const char *name)
{
    if (module <= 0 || module >= MAX_LIBRARIES || libraries[module] == NULL || name == NULL)
        return NULL;
    return dlsym(libraries[module], name);
}

int32_t FreeLibrary(int32_t module)
{
    if (module <= 0 || module >= MAX_LIBRARIES || libraries[module] == NULL)
        return 0;
    /* The table slot stays: dlopen counts references, and the handle may be loaded again. */
    return dlclose(libraries[module]) == 0;
}

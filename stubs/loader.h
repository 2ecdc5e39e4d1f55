/*
 * Shared by the driver stand-ins' loaders (iTunesMobileDevice.c, AirTrafficHost.c): loading
 * succeeds when the UTF-16 path the C# hands over names an existing file, as a loader would.
 */
#ifndef LOADER_H
#define LOADER_H

#include <stddef.h>
#include <stdint.h>
#include <sys/stat.h>

static int utf16_file_exists(const uint16_t *path)
{
    char narrow[4096];
    size_t i;
    struct stat info;
    if (path == NULL)
        return 0;
    for (i = 0; path[i] != 0 && i < sizeof narrow - 1; i++)
        narrow[i] = path[i] == '\\' ? '/' : (char)path[i];
    narrow[i] = '\0';
    return stat(narrow, &info) == 0 && S_ISREG(info.st_mode);
}

#endif

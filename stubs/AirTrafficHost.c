/*
 * Stand-in for Apple's AirTrafficHost.dll, built as libAirTrafficHost.so: the loader calls the
 * project's C# code makes. Loading succeeds when the file it names exists, as a loader would.
 */
#include <stddef.h>
#include <stdint.h>
#include <sys/stat.h>

int32_t LoadAirTrafficHost(const uint16_t *path, const uint16_t *cf_folder)
{
    char narrow[4096];
    size_t i;
    struct stat info;
    (void)cf_folder;
    if (path == 0)
        return 0;
    for (i = 0; path[i] != 0 && i < sizeof narrow - 1; i++)
        narrow[i] = path[i] == '\\' ? '/' : (char)path[i];
    narrow[i] = '\0';
    return stat(narrow, &info) == 0 && S_ISREG(info.st_mode);
}

void UnLoadAirTrafficHost(void)
{
}

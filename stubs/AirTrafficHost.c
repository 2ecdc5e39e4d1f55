/*
 * Stand-in for Apple's AirTrafficHost.dll, built as libAirTrafficHost.so: the loader calls the
 * project's C# code makes. Loading succeeds when the file it names exists, as a loader would.
 */
#include "loader.h"

int32_t LoadAirTrafficHost(const uint16_t *path, const uint16_t *cf_folder)
{
    (void)cf_folder;
    return utf16_file_exists(path);
}

void UnLoadAirTrafficHost(void)
{
}

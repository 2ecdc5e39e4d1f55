/*
 * Stand-in for the Windows Shell32.dll call of PathConfig.PathProvider, built as libShell32.so:
 * SHGetKnownFolderPath knows the Downloads folder, $HOME/Downloads, handed out as a UTF-16
 * string; any other folder fails with a negative HRESULT.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct guid {
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} guid;

static const guid downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

int32_t SHGetKnownFolderPath(const guid *folder, uint32_t flags, void *token, uint16_t **path)
{
    const char *home = getenv("HOME");
    char narrow[4096];
    size_t i, length;
    (void)flags; (void)token;
    *path = NULL;
    if (folder == NULL || memcmp(folder, &downloads, sizeof downloads) != 0 || home == NULL)
        return (int32_t)0x80070002; /* file not found */
    length = strlen(home) + strlen("/Downloads");
    if (length >= sizeof narrow)
        return (int32_t)0x80070002;
    strcpy(narrow, home);
    strcat(narrow, "/Downloads");
    *path = calloc(length + 1, sizeof **path);
    for (i = 0; i < length; i++)
        (*path)[i] = (unsigned char)narrow[i];
    return 0;
}

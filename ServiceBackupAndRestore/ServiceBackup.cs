/*
 * Declares the enumerations used by the backup and restore code: chunk states for a file transfer,
 * app selectors for backups, the operation to run, and two sets of bit flags for restore,
 * encryption and cloud options.
 */
using System;

namespace ServiceBackupAndRestore
{
    #region Enum
    internal enum device_link_file_status_t
    {
        DEVICE_LINK_FILE_STATUS_NONE = 0,
        DEVICE_LINK_FILE_STATUS_HUNK = 1,
        DEVICE_LINK_FILE_STATUS_LAST_HUNK = 2
    }

    /// <summary>
    /// App values follow 1 &lt;&lt; 2 plus an offset: 4|0 = 4, 4|1 = 5, 4|2 = 6. Viber continues at
    /// 7, and ALL is 0.
    /// </summary>
    public enum BackupTypeEnum
    {
        ALL = 0,
        WhatsApp = 4, // (1 << 2)
        LINE = 5, // (1 << 2 | 1)
        Kik = 6, // (1 << 2 | 2)
        Viber = 7
    };

    public enum ExcuteEnum
    {
        EXCUTE_BACKUP = 1,
        EXCUTE_RESTORE = 2,
        EXCUTE_INFO = 3,
        EXCUTE_LIST = 4,
        EXCUTE_UNBACK = 5,
        EXCUTE_CHANGEPW = 6,
        EXCUTE_LEAVE = 7,
        EXCUTE_CLOUD = 8
    }

    internal enum mobilebackup2_flags_t
    {
        /// <summary>
        /// Each member is a distinct single bit starting at 1 &lt;&lt; 1 = 2, so members can be
        /// combined with OR, e.g. REBOOT | SETTINGS = 4 | 16 = 20.
        /// </summary>
        FLAG_RESTORE_SYSTEM_FILES = 1 << 1,
        FLAG_RESTORE_REBOOT = 1 << 2,
        FLAG_RESTORE_COPY_BACKUP = 1 << 3,
        FLAG_RESTORE_SETTINGS = 1 << 4,
        FLAG_RESTORE_REMOVE_ITEMS = 1 << 5,

        FLAG_ENCRYPTION_ENABLE = 1 << 6,
        FLAG_ENCRYPTION_DISABLE = 1 << 7,
        FLAG_ENCRYPTION_CHANGEPW = 1 << 8,

        FLAG_FORCE_FULL_BACKUP = 1 << 9,
        FLAG_CLOUD_ENABLE = 1 << 10,
        FLAG_CLOUD_DISABLE = 1 << 11
    }

    internal enum mobilebackup_flags_t
    {
        MB_RESTORE_NOTIFY_SPRINGBOARD = (1 << 0),
        MB_RESTORE_PRESERVE_SETTINGS = (1 << 1),
        MB_RESTORE_PRESERVE_CAMERA_ROLL = (1 << 2),
    };
    #endregion
}

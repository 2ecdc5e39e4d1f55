using System;
using System.Runtime.InteropServices;
using PlistLib;

namespace IPhoneConnector
{
    #region Public enums

    /// <summary>
    /// Message delivered by the AMDeviceEventSink callback.
    /// </summary>
    public enum NotificationMessage
    {
        /// <summary>
        /// A device is connected to the system. The value is 1.
        /// </summary>
        Connected = 1,

        /// <summary>
        /// A device has been disconnected from the system. The value is 2.
        /// </summary>
        Disconnected = 2,

        /// <summary>
        /// This message does not appear to be used. The value is 3.
        /// </summary>
        Unknown = 3
    }

    /// <summary>
    /// File opening mode used with the AFCFileRefOpen function.
    /// </summary>
    public enum OpenMode
    {
        /// <summary>
        /// Unknown default mode...
        /// </summary>
        None = 0,

        /// <summary>
        /// The file is opened in read only mode.  The value is 1.
        /// </summary>
        Read = 1,

        /// <summary>
        /// The file is opened in read/write mode.  The value is 2.
        /// </summary>
        ReadWrite = 2,

        /// <summary>
        /// The file is created as a new file in read-write mode. If a
        /// file already exists at the specified path, the existing file
        /// is deleted. The value is 3.
        /// </summary>
        WriteNew = 3
    }

    /// <summary>
    /// File system access option used in the AMDeviceMountImage function.
    /// </summary>
    public enum FileSystemAccess
    {
        /// <summary>
        /// Standard access in /var/mobile only.
        /// </summary>
        All = 0,

        /// <summary>
        /// Standard sandbox access in /var/mobile only.
        /// </summary>
        Standard = 1,

        /// <summary>
        /// Full root file system access if available, or fall back
        /// to sandboxed access.
        /// </summary>
        RootIfAvailable = 2
    }

    /// <summary>
    /// Operations providable by AFCDirectoryOpen.
    /// </summary>
    public enum DirectoryItems
    {
        /// <summary>
        /// Returns all entries except the '.' and '..' entries.
        /// </summary>
        All = 0,

        /// <summary>
        /// Returns all entries except the '.' and '..' entries, and returns only regular files.
        /// </summary>
        Files = 1,

        /// <summary>
        /// Returns all entries except the '.' and '..' entries, and returns only directories.
        /// </summary>
        Folders = 2
    }

    #endregion

    #region Public API

    /// <summary>
    /// Event sink for robust integration and USB device notifications. See
    /// AMDeviceNotificationSubscribe.
    /// </summary>
    /// <param name="callback_info"></param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceNotificationCallback(ref AMDeviceNotificationCallbackInfo callback_info);

    /// <summary>
    /// Cdecl so the native library can call these delegates; a managed caller must keep the
    /// delegate referenced while native code holds it, or it may be collected.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceEventSink(IntPtr str, IntPtr user);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RestorableDeviceRegisterForNotificationCallback(IntPtr callback_Restorable , int eventval, IntPtr refCon);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RestorePerformRestoreCallBack(IntPtr device, int operation, int progress, IntPtr user_info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AMRestoreCallBack(IntPtr device, IntPtr data, IntPtr arg);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void APP_Callback(IntPtr callback_info);

    public enum ApplicationMode
    {
        Install = 0,
        Uninstall = 1,
        Backup = 2
    }

    /// <summary>
    /// Structure holding information about the device we performed a callback on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AMDeviceNotificationCallbackInfo
    {
        /// <summary>
        /// The ptr to the AMDevice that generated the notification
        /// </summary>
        internal IntPtr dev_ptr;

        /// <summary>
        /// The NotificationMessage
        /// </summary>
        public NotificationMessage msg;

    } // AMDeviceNotificationCallbackInfo


    /// <summary>
    /// Notification for AMDeviceNotificationSubscribe
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AMDeviceNotification
    {
        /// <summary>
        /// The offsets in the comments assume 4-byte fields and pointers with Pack = 1, so this
        /// layout only matches a 32-bit process.
        /// </summary>
        uint unknown0; /* 0 */
        uint unknown1; /* 4 */
        uint unknown2; /* 8 */
        /// <summary>
        /// A delegate field is marshalled as a native function pointer.
        /// </summary>
        DeviceNotificationCallback callback; /* 12 */
        uint unknown3; /* 16 */

    } // AMDeviceNotification

    #endregion



    /// <summary>
    /// Structure used to store AFC device information, retrieved by the
    /// AFCDeviceInfoOpen function.
    /// </summary>
    public struct AFCDeviceInfo
    {
        /// <summary>
        /// The model identifier of the device.
        /// </summary>
        public string Model;

        /// <summary>
        /// The total size of the file system.
        /// </summary>
        public Int64 FileSystemTotalBytes;

        /// <summary>
        /// The size of the file system that is free/available.
        /// </summary>
        public Int64 FileSystemFreeBytes;

        /// <summary>
        /// The block size of the file system.
        /// </summary>
        public int FileSystemBlockSize;
    }
}

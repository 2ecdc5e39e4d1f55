using System;
using System.Collections.Generic;

namespace IPhoneConnector
{
    /// <summary>
    /// File information on the device's file system, read over the phone's AFC connection.
    /// </summary>
    public static class IPhoneFile
    {
        /// <summary>
        /// The AFC attributes of path (st_ifmt, st_size, ...), or null when they cannot be read.
        /// </summary>
        public static Dictionary<string, string> GetFileInfo(IPhone phone, string path)
        {
            IntPtr info = IntPtr.Zero;
            if (AppleMobileDeviceAPI.AFCFileInfoOpen(phone.AFCHandle, path, ref info, 0) != 0 || info == IntPtr.Zero)
            {
                return null;
            }
            return AppleMobileDeviceAPI.ReadDictionary(info);
        }
    }
}

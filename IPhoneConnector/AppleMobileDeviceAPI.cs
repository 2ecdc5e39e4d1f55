/*
 * Wraps the device library and CoreFoundation exports so managed code can find, pair and talk to
 * connected devices, reach their file system, and handle devices in recovery or restore states.
 * Many exports come in 32-bit and 64-bit signatures; a public Ex helper picks one by
 * Environment.Is64BitProcess and widens or narrows handles through Int64. Managed strings become
 * CF strings through StringToCFString before native calls. CF results come back through
 * CFStringRefToStringA, through reads at fixed byte offsets, or through CFNumberGetValue. The only
 * shared state is the single notification subscription handle and the lock that serializes
 * AFCFileInfoOpen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IPhoneConnector
{
    /// <summary>
    /// All members are static; the only state is the two static fields further down, so every
    /// caller in the process shares them.
    /// </summary>
    public class AppleMobileDeviceAPI
    {
        /// <summary>
        /// The three-argument loader is used by LoadiTunesMobileDeviceEx only in 32-bit processes,
        /// where no separate CoreFoundation DLL path is passed.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private extern static bool LoadiTunesMobileDevice(string iTunesMobileDevicePath, string CoreFoundationFolder, string logFilePath);

        /// <summary>
        /// Binds the same export with an extra cfDllPath argument; LoadiTunesMobileDeviceEx chooses
        /// this overload in 64-bit processes.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private extern static bool LoadiTunesMobileDevice(string iTunesMobileDevicePath, string cfDllPath, string CoreFoundationFolder, string logFilePath);

        //卸载iTunesMobileDevice.dll
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void UnLoadiTunesMobileDeviec();

        /// <summary>
        /// The constant is returned as a raw pointer so it can be passed straight to
        /// CFDictionarySetValue, which takes void* values.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void* kCFBooleanTrue();

        /// <summary>
        /// The result is meant for the key-callbacks argument of CFDictionaryCreate or
        /// CFDictionaryCreateMutable.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr kCFTypeDictionaryKeyCallBacks();

        /// <summary>
        /// The result is meant for the value-callbacks argument of the same two dictionary
        /// constructors.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr kCFTypeDictionaryValueCallBacks();

        /// <summary>
        /// Returns the interface type as a raw integer; nothing in this class interprets its
        /// values.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMDeviceGetInterfaceType(IntPtr handle);

        /// <summary>
        /// Takes no arguments and returns the native status unchanged.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMSInitialize();
        
        /// <summary>
        /// ReadDictionary calls this in a loop, stopping on the first nonzero status or when either
        /// returned pointer gives no string.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCKeyValueRead(IntPtr dict, out IntPtr key, out IntPtr value);

        /// <summary>
        /// ReadDictionary calls this in its finally block, so the handle is closed even when
        /// reading ends early.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCKeyValueClose(IntPtr dict);

        /// <summary>
        /// The path must already be UTF-8 bytes ending in a zero byte; the string overload further
        /// down builds that array and supplies a 3000 timeout.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCDirectoryOpen(IntPtr conn, byte[] path, ref IntPtr dir, Int32 timeout);

        /// <summary>
        /// Private because the entry comes back as a raw pointer; the public string overload reads
        /// and decodes it.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private extern static int AFCDirectoryRead(IntPtr conn, IntPtr dir, ref IntPtr dirent);

        /// <summary>
        /// Closes a directory handle produced by AFCDirectoryOpen on the same connection.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCDirectoryClose(IntPtr conn, IntPtr dir);

        /// <summary>
        /// The connection comes back through conn; every AFC file and directory call here takes
        /// that pointer as its first argument.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCConnectionOpen(IntPtr handle, uint io_timeout, ref IntPtr conn);

        /// <summary>
        /// Takes the connection handle that AFCConnectionOpen filled in.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCConnectionClose(IntPtr handle);

        /// <summary>
        /// Takes a service handle and an Int32 flag; both are forwarded unchanged.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCConnectionSetSecureContext(IntPtr serviceHandle, Int32 wifi);

        /// <summary>
        /// Private because the internal wrapper of the same name keeps the returned handle in
        /// _notificationPtr to allow only one subscription at a time.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, UInt32 unused1, UInt32 unused2, UInt32 unused3, out IntPtr am_device_notification_ptr);

        /// <summary>
        /// Runs the calling thread's CoreFoundation run loop and returns only once that loop stops,
        /// so the calling thread stays blocked for that time.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static uint CFRunLoopRun();

        /// <summary>
        /// Private; the parameterless wrapper passes the stored _notificationPtr and clears it on
        /// success.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDeviceNotificationUnsubscribe(IntPtr am_device_notification_ptr);

        /// <summary>
        /// Pairs with AMDeviceDisconnect on the same device handle.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceConnect(IntPtr device);

        /// <summary>
        /// Returns a CF object pointer; CFStringRefToStringA can turn a CF string into managed
        /// text.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr AMDeviceCopyDeviceIdentifier(IntPtr device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceDisconnect(IntPtr device);

        /// <summary>
        /// The pairing calls take only the device handle and return native status codes unchanged.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceIsPaired(IntPtr device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDevicePair(IntPtr device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceValidatePairing(IntPtr device);

        /// <summary>
        /// Pairs with AMDeviceStopSession on the same device handle.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceStartSession(IntPtr device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceStopSession(IntPtr device);

        /// <summary>
        /// Private because callers hold service handles as Int64; AMDServiceConnectionInvalidateEx
        /// turns them into an IntPtr.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDServiceConnectionInvalidate(IntPtr serviceconnect);

        /// <summary>
        /// The 32-bit signature, chosen by AMDServiceConnectionSendEx when the process is not
        /// 64-bit.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDServiceConnectionSend(Int32 socket_id, byte[] bytes, Int32 length);
        /// <summary>
        /// The 64-bit signature of the same export, with handle and length both 64 bits wide.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDServiceConnectionSend(Int64 socket_id, byte[] bytes, Int64 length);
        /// <summary>
        /// 64位兼容性发送
        /// </summary>
        /// <param name="socket_id"></param>
        /// <param name="bytes"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Int32 AMDServiceConnectionSendEx(Int64 socket_id, byte[] bytes, Int64 length)
        {
            // Holds the native return value, which is passed back without any interpretation here.
            int Result;
            // In a 32-bit process the handle and length are narrowed with an unchecked cast that
            // keeps the low 32 bits, so 4294967301 (2^32 + 5) would arrive as 5.
            if (!Environment.Is64BitProcess)
            {
                // bytes is pinned for the duration of this call only; the native side must not
                // keep it after returning.
                Result = AppleMobileDeviceAPI.AMDServiceConnectionSend((Int32)socket_id, bytes, (Int32)length);
            }
            else
            {
                // In a 64-bit process both values pass through unchanged.
                Result = AppleMobileDeviceAPI.AMDServiceConnectionSend(socket_id, bytes, length);
            }
            // Nothing checks that length fits inside bytes; the caller must keep length no larger
            // than bytes.Length.
            return Result;
        }

        /// <summary>
        /// The 32-bit receive signature, picked by AMDServiceConnectionReceiveEx.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDServiceConnectionReceive(Int32 socket_id, byte[] bytes, Int32 length);

        /// <summary>
        /// The 64-bit receive signature of the same export.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDServiceConnectionReceive(Int64 socket_id, byte[] bytes, Int64 length);
        /// <summary>
        /// 64兼容接收
        /// </summary>
        /// <param name="socket_id"></param>
        /// <param name="bytes"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Int32 AMDServiceConnectionReceiveEx(Int64 socket_id, byte[] bytes, Int64 length)
        {
            // Holds the native result, returned unchanged.
            int Result;
            // The 32-bit branch narrows the handle and length the same way as the send helper.
            if (!Environment.Is64BitProcess)
            {
                // The native side writes into bytes, so the caller must pass a buffer at least
                // length bytes long.
                Result = AMDServiceConnectionReceive((Int32)socket_id, bytes, (Int32)length);    
            }
            else
            {
                // The 64-bit branch forwards the full-width values.
                Result = AMDServiceConnectionReceive(socket_id, bytes, length);
            }
            // The caller reads the received data from its own bytes array after this returns.
            return Result;
        }

        /// <summary>
        /// Private raw form; the service name arrives as a CF string pointer.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static Int32 AMDeviceStartService(IntPtr device, IntPtr service_name, ref IntPtr handle, IntPtr unknown);
        
        /// <summary>
        /// 32/64位兼容
        /// </summary>
        /// <param name="device"></param>
        /// <param name="service_name"></param>
        /// <param name="serviceHandle"></param>
        /// <param name="unknown"></param>
        /// <returns></returns>
        public static int AMDeviceStartService(IntPtr device, string service_name, ref IntPtr serviceHandle, IntPtr unknown)
        {
            // A null or empty name turns into IntPtr.Zero, and that zero pointer is passed on to
            // the native call unchanged.
            IntPtr ptr = StringToCFString(service_name);
            // serviceHandle is passed by reference, so the native call fills the caller's variable
            // directly.
            return AppleMobileDeviceAPI.AMDeviceStartService(device, ptr, ref serviceHandle, unknown);
        }

        /// <summary>
        /// 32-bit signature whose service handle comes back through a 32-bit out slot.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDeviceSecureStartService(IntPtr device, IntPtr service_name, IntPtr unknown, ref Int32 socketid);

        /// <summary>
        /// 64-bit signature whose handle comes back through a 64-bit slot.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDeviceSecureStartService(IntPtr device, IntPtr service_name, IntPtr unknown, ref Int64 socketid);
        /// <summary>
        /// 64位兼容
        /// </summary>
        /// <param name="device"></param>
        /// <param name="service_name"></param>
        /// <param name="unknown"></param>
        /// <param name="socketid"></param>
        /// <returns></returns>
        public static Int32 AMDeviceSecureStartServiceEx(IntPtr device, string service_name, IntPtr unknown, ref Int64 socketid)
        {
            // Native status, returned unchanged; socketid carries the handle.
            Int32 rev;
            // In a 64-bit process the native call writes straight into the caller's Int64.
            if (Environment.Is64BitProcess)
            {
                // The name is converted to a CF string in each branch; an empty name becomes
                // IntPtr.Zero.
                IntPtr ptr1 = AppleMobileDeviceAPI.StringToCFString(service_name);
                rev = AppleMobileDeviceAPI.AMDeviceSecureStartService(device, ptr1, unknown, ref socketid);
            }
            else
            {
                // A 32-bit process needs a 32-bit slot; it starts at -1, so if the native side
                // leaves it untouched the caller gets -1.
                Int32 socketid_32 = -1;
                IntPtr ptr1 = AppleMobileDeviceAPI.StringToCFString(service_name);
                // The native call writes the 32-bit handle into the local rather than into the
                // caller's 64-bit variable.
                rev = AppleMobileDeviceAPI.AMDeviceSecureStartService(device, ptr1, unknown, ref socketid_32);
                // Widening keeps the sign, so -1 stays -1 and 1234 stays 1234.
                socketid = socketid_32;
            }
            return rev;
        }

        /// <summary>
        /// 32-bit signature used by AMDServiceConnectionGetSocketEx.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static Int32 AMDServiceConnectionGetSocket(Int32 socketid);

        /// <summary>
        /// 64-bit signature of the same export.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 AMDServiceConnectionGetSocket(Int64 socketid);
        /// <summary>
        /// 64
        /// </summary>
        /// <param name="socketid"></param>
        /// <returns></returns>
        public static Int64 AMDServiceConnectionGetSocketEx(Int64 socketid)
        {
            // Holds the result, widened to Int64 in both branches.
            Int64 Result;
            if (!Environment.Is64BitProcess)
            {
                // Narrows the handle for the 32-bit signature, keeping its low 32 bits.
                Result = AMDServiceConnectionGetSocket((Int32)socketid);
            }
            else
            {
                // Forwards the full 64-bit handle.
                Result = AMDServiceConnectionGetSocket(socketid);
            }
            return Result;
        }

        /// <summary>
        /// EntryPoint lets two managed names bind to one export whose return width depends on the
        /// process.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDServiceConnectionCreate", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 AMDServiceConnectionCreate32(IntPtr service, IntPtr unk1, IntPtr unk2);

        /// <summary>
        /// The 64-bit binding of the same export, returning a full 64-bit value.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDServiceConnectionCreate", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 AMDServiceConnectionCreate64(IntPtr service, IntPtr unk1, IntPtr unk2);
        /// <summary>
        /// Returns the native value as Int64 in both cases; a 32-bit result is sign-extended when
        /// widened.
        /// </summary>
        public static Int64 AMDServiceConnectionCreateEx(IntPtr service,IntPtr unk1,IntPtr unk2)
        {
            if (!Environment.Is64BitProcess)
            {
                return AppleMobileDeviceAPI.AMDServiceConnectionCreate32(service, unk1, unk2);
            }
            return AppleMobileDeviceAPI.AMDServiceConnectionCreate64(service, unk1, unk2);
        }

        /// <summary>
        /// Binds the export so its pointer result comes back as a 64-bit integer that can be
        /// offset.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMRestorableDeviceCopySerialNumber", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int64 AMRestorableDeviceCopySerialNumber64(IntPtr device);
        /// <summary>
        /// 32-bit binding of the same export, returning the pointer as an Int32.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMRestorableDeviceCopySerialNumber", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMRestorableDeviceCopySerialNumber32(IntPtr device);
        /// <summary>
        /// Reads ANSI text at a fixed offset past the returned address, the same offsets
        /// CFStringRefToString uses.
        /// </summary>
        public static String GetAMRestorableDeviceCopySerialNumber(IntPtr device)
        {
            // The value stays empty only if neither branch runs, which cannot happen; each branch
            // overwrites it.
            String rev = "";
            if (!Environment.Is64BitProcess)
            {
                // In a 32-bit process the text starts 9 bytes past the returned address, so an
                // address of 0x1000 is read from 0x1009.
                rev = Marshal.PtrToStringAnsi(new IntPtr(AMRestorableDeviceCopySerialNumber32(device)+9));
            }
            else
            {
                // In a 64-bit process the offset is 17, so 0x1000 is read from 0x1011; the read
                // stops at the first zero byte.
                rev = Marshal.PtrToStringAnsi(new IntPtr(AMRestorableDeviceCopySerialNumber64(device)+17));
            }
            return rev;
        }

        /// <summary>
        /// The product string comes back as an untyped pointer; it is not converted anywhere in
        /// this class.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void* AMRestorableDeviceCopyProductString(IntPtr device);
        /// <summary>
        /// 32-bit signature wrapped by AMDServiceConnectionGetSecureIOContextEx.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 AMDServiceConnectionGetSecureIOContext(Int32 socketid);

        /// <summary>
        /// 64-bit signature of the same export.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 AMDServiceConnectionGetSecureIOContext(Int64 socketid);
        /// <summary>
        /// 64/32位兼容
        /// </summary>
        /// <param name="socketid"></param>
        /// <returns></returns>
        public static Int64 AMDServiceConnectionGetSecureIOContextEx(Int64 socketid)
        {
            // The native result, widened to Int64 when it comes from the 32-bit signature.
            Int64 rev;
            // Narrows the handle the same way as the other Ex helpers in 32-bit processes.
            if (!Environment.Is64BitProcess)
            {
                rev = AMDServiceConnectionGetSecureIOContext((Int32)socketid);
            }
            else
            {
                // Forwards the handle unchanged in 64-bit processes.
                rev = AMDServiceConnectionGetSecureIOContext(socketid);
            }
            return rev;
        }

        /// <summary>
        /// 32-bit signature; callback is marshalled as a native function pointer.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 AMDListenForNotifications(Int32 conn, DeviceEventSink callback, IntPtr userdata);

        /// <summary>
        /// 64-bit signature of the same export.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 AMDListenForNotifications(Int64 conn, DeviceEventSink callback, IntPtr userdata);
        /// <summary>
        /// 64/32
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="callback"></param>
        /// <param name="userdata"></param>
        /// <returns></returns>
        public static Int64 AMDListenForNotificationsEx(Int64 conn, DeviceEventSink callback, IntPtr userdata)
        {
            // The native side holds a function pointer for callback, and that pointer only stays
            // valid while the delegate is alive, so the caller must keep its own reference to the
            // delegate for as long as notifications may arrive.
            Int64 rev;
            // The connection handle is narrowed to 32 bits here and sign-extended back on return.
            if (!Environment.Is64BitProcess)
            {
                rev = AMDListenForNotifications((Int32)conn, callback, userdata);
            }
            else
            {
                // 64-bit processes forward the handle and the userdata pointer unchanged.
                rev = AMDListenForNotifications(conn, callback, userdata);   
            }
            // Returned as a plain status with no interpretation here.
            return rev;
        }

        /// <summary>
        /// Binds AMDeviceCopyValue with a uint where the domain pointer would go; this class calls
        /// it with 0 to read a value that is not in any domain.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMDeviceCopyValue", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr AMDeviceCopyValue_Int(IntPtr device, uint unknown, IntPtr cfstring);

        /// <summary>
        /// Private; AMDDeviceSetValueMethod converts both strings before calling it.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static int AMDeviceSetValue(IntPtr device, uint unknown, IntPtr namestring, IntPtr valstring);

        /// <summary>
        /// Both domain and key are CF string pointers; AMDeviceCopyValueIntPtr and getiTunesSetting
        /// pass IntPtr.Zero as the key.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr AMDeviceCopyValue(IntPtr device, IntPtr servicecfstr, IntPtr cfstring);

        /// <summary>
        /// applications is passed by reference so the native call can fill the caller's pointer.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AMDeviceLookupApplications(IntPtr device, IntPtr options, ref IntPtr applications);

        /// <summary>
        /// Raw form; the path must be zero-terminated UTF-8, which the string overload below
        /// prepares.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCFileRefOpen(IntPtr conn, byte[] path, int mode, int unknown, out Int64 handle, int timeout);
        /// <summary>
        /// 路径以UTF8编码传入
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="path">路径以/开头</param>
        /// <param name="mode"></param>
        /// <param name="unknown"></param>
        /// <param name="handle"></param>
        /// <returns></returns>
        public static Int32 AFCFileRefOpen(IntPtr conn, string path, int mode, int unknown, out Int64 handle)
        {
            // The path is sent as UTF-8 bytes ending in a terminating zero, and the timeout is
            // fixed at 3000.
            return AFCFileRefOpen(conn, System.Text.Encoding.UTF8.GetBytes(path + "\0"), mode, unknown, out handle, 3000);
        }

        /// <summary>
        /// Takes the handle that AFCFileRefOpen wrote out, on the same connection.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCFileRefLock(IntPtr conn, Int64 handle);

        /// <summary>
        /// Releases a lock taken by AFCFileRefLock on that handle.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCFileRefUnlock(IntPtr conn, Int64 handle);

        /// <summary>
        /// Raw form taking zero-terminated UTF-8 path bytes; the string overload wraps it under a
        /// lock.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int AFCFileInfoOpen(IntPtr conn, byte[] path, ref IntPtr dir, Int32 timeout);

        /// <summary>
        /// Shared by every thread and every connection, so only one AFCFileInfoOpen string call
        /// runs at a time process-wide; no other AFC call here takes this lock.
        /// </summary>
        private static object lockFileOpen = new object();
        /// <summary>
        /// 获取文件或文件夹信息 path格式/XXX/XXX
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="path"></param>
        /// <param name="dir"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static Int32 AFCFileInfoOpen(IntPtr conn, string path, ref IntPtr dir, Int32 timeout)
        {
            // Starts at -1 and is overwritten by the native result once the lock is held.
            Int32 rev = -1;
            // The lock covers encoding and the native call, so a slow call on one connection makes
            // calls on all others wait.
            lock (lockFileOpen)
            {
                // "/DCIM" becomes the six bytes of "/DCIM" plus a trailing zero; non-ASCII
                // characters become multi-byte UTF-8 sequences.
                rev = AFCFileInfoOpen(conn, System.Text.Encoding.UTF8.GetBytes(path + "\0"), ref dir, timeout);
            }
            return rev;
        }

        /// <summary>
        /// Closes a handle from AFCFileRefOpen; the timeout is passed through.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFileRefClose(IntPtr conn, Int64 handle, int timeout);

        /// <summary>
        /// len is passed by reference, so the native call may change it; callers read it back after
        /// the call instead of assuming the buffer was filled.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFileRefRead(IntPtr conn, Int64 handle, byte[] buffer, ref UInt32 len, int timeout);

        /// <summary>
        /// Writes len bytes from buffer; buffer must hold at least len bytes, as nothing here
        /// checks it.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFileRefWrite(IntPtr conn, Int64 handle, byte[] buffer, UInt32 len, int timeout);

        /// <summary>
        /// Takes the connection and file handle and returns the native status unchanged.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFlushData(IntPtr conn, Int64 handle);

        /// <summary>
        /// position and origin are both passed as Int64 and forwarded unchanged.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFileRefSeek(IntPtr conn, Int64 handle, Int64 position, Int64 origin, int timeout);

        /// <summary>
        /// position is filled in by the native call through the reference.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFileRefTell(IntPtr conn, Int64 handle, ref Int64 position, int timeout);

        /// <summary>
        /// The new size is passed as a 64-bit value.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AFCFileRefSetFileSize(IntPtr conn, Int64 handle, Int64 size, int timeout);

        /// <summary>
        /// All four arguments are pointers; the wrapper below builds them from managed values.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMSChangeBackupPassword(IntPtr uuid, IntPtr oldpassword, IntPtr newpassword, IntPtr arg3);
        /// <summary>
        /// Each string goes through StringToCFString, so an empty password becomes IntPtr.Zero;
        /// callRe is turned into a pointer-sized value, not an address of managed data.
        /// </summary>
        public static Int32 AMChangeBackupPassword(string deviceUUID, string oldPass,string newPass,int callRe)
        {
            return AMSChangeBackupPassword(StringToCFString(deviceUUID), StringToCFString(oldPass), StringToCFString(newPass), new IntPtr(callRe));
        }
        
        /// <summary>
        /// The callback is marshalled as a function pointer, so the delegate must stay referenced
        /// by the caller for as long as it can be called.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern Int32 AMRestorableDeviceRegisterForNotifications(RestorableDeviceRegisterForNotificationCallback callback, void* arg, void* error);

        /// <summary>
        /// Returns the ECID of a device in a restorable state as a 64-bit value;
        /// GetNormalDeviceECID reads it differently for normally connected devices.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 AMRestorableDeviceGetECID(IntPtr am_recovery_device);

        /// <summary>
        /// The state is returned as a raw Int32 and not mapped to names here.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMRestorableDeviceGetState(IntPtr am_recovery_device);

        /// <summary>
        /// Takes a normal device handle, not a restorable-device handle.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMDeviceEnterRecovery(IntPtr deviceHandle);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMRecoveryModeDeviceReboot(IntPtr am_recovery_device);

        /// <summary>
        /// System.Boolean marshals by default as a four-byte Win32 BOOL, so true arrives as 1.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 AMRecoveryModeDeviceSetAutoBoot(IntPtr am_recovery_device, System.Boolean autoBoot);

        /// <summary>
        /// 32-bit binding used by GetRecoveryModeDeviceGetProductCodeEx.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMRestorableDeviceGetProductType", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 AMRestorableDeviceGetProductType32(IntPtr am_recovery_device);

        /// <summary>
        /// 64-bit binding of the same export.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", EntryPoint = "AMRestorableDeviceGetProductType", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 AMRestorableDeviceGetProductType64(IntPtr am_recovery_device);
        /// <summary>
        /// 获取设备的ProductType值
        /// </summary>
        /// <param name="deviceHandle"></param>
        /// <returns></returns>
        public static String GetRecoveryModeDeviceGetProductCodeEx(IntPtr deviceHandle)
        {
            // A zero handle is logged and answered with an empty string, so the native call never
            // sees it.
            if (deviceHandle == IntPtr.Zero)
            {
                LogLib.LogMessager.WriteInfo("Recovery device handle is null, device connection lost.");
                return "";
            }

            // The product type is rendered as lowercase hex with no prefix: 0x1234 yields "1234",
            // and 0 yields "".
            if (Environment.Is64BitProcess)
            {
                var productType = AMRestorableDeviceGetProductType64(deviceHandle);
                if (productType != 0)
                    return Convert.ToString(productType, 16);

            }
            else
            {
                // In 32-bit processes Convert.ToString on a negative Int32 gives its two's
                // complement form, so -1 becomes "ffffffff".
                var productType = AMRestorableDeviceGetProductType32(deviceHandle);
                if (productType != 0)
                    return Convert.ToString(productType, 16);
            }
            // Reached when the product type is 0 in either branch.
            return "";
        }

        /// <summary>
        /// Return types differ among these copy functions: the recovery-mode one gives an IntPtr,
        /// the other two an Int32.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AMRestorableDeviceCopyDFUModeDevice(IntPtr am_recovery_device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AMRestorableDeviceCopyRecoveryModeDevice(IntPtr am_recovery_device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AMRestorableDeviceCopyRestoreModeDevice(IntPtr am_recovery_device);

        /// <summary>
        /// These type-ID functions take no arguments and return raw Int32 identifiers.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AMDFUModeDeviceGetTypeID();

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AMRecoveryModeDeviceGetTypeID();

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AMRestoreModeDeviceGetTypeID();

        /// <summary>
        /// The restore callback is marshalled as a function pointer, so the delegate must stay
        /// alive until the restore is finished reporting; the result is returned as a char.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern char AMRestorableDeviceRestore(IntPtr deviceHandle, void* options, [MarshalAs(UnmanagedType.FunctionPtr)] AMRestoreCallBack amrestoreCallBack, void* unknown);

        /// <summary>
        /// Returns an untyped pointer suited to the options argument of AMRestorableDeviceRestore.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void* AMRestorableDeviceCopyDefaultRestoreOptions();

        /// <summary>
        /// Counterpart of kCFBooleanTrue, also returned as a raw pointer for CFDictionarySetValue.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void* kCFBooleanFalse();

        /// <summary>
        /// Board and chip IDs come back as 64-bit values in both process widths.
        /// </summary>
        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 AMRestorableDeviceGetBoardID(IntPtr device);

        [DllImport("iTunesMobileDevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 AMRestorableDeviceGetChipID(IntPtr device);

        #region private Extend methods

        /// <summary>
        /// Loads the AirTrafficHost library from filePath together with the CoreFoundation folder;
        /// paths marshal as UTF-16.
        /// </summary>
        [DllImport("AirTrafficHost.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public extern static bool LoadAirTrafficHost(string filePath, string CoreFoundationFolder);

        /// <summary>
        /// Pairs with LoadAirTrafficHost.
        /// </summary>
        [DllImport("AirTrafficHost.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void UnLoadAirTrafficHost();

        /// <summary>
        /// Takes zero-terminated bytes; StringToCFString is its only caller here, and none of its
        /// results are passed to CFReleaseEx in this class.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr __CFStringMakeConstantString(byte[] s);

        /// <summary>
        /// CFDataCreate copies the bytes into the new object, so the managed array may change or
        /// move afterwards.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, UInt32 length);

        /// <summary>
        /// The error argument is a managed char array the native call may write into.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFPropertyListCreateWithData(IntPtr allocator, IntPtr cfdata, Int32 flags, IntPtr listformat, char[] buffer);

        /// <summary>
        /// Converts a property list into a CFData in the given format; GetXmlFileData uses it.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFPropertyListCreateData(IntPtr allocator, IntPtr cfdata, Int32 format, Int32 flags, char[] buffer);

        /// <summary>
        /// Length counts UTF-16 units, which is what CFStringRefToStringA loops over.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int CFStringGetLength(System.IntPtr cfstring);

        /// <summary>
        /// Called once per index by CFStringRefToStringA.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static char CFStringGetCharacterAtIndex(System.IntPtr cfstring, int pos);

        /// <summary>
        /// key and val are single variables passed by reference, so each describes one element; num
        /// must not exceed 1 with this signature.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFDictionaryCreate(IntPtr allocator, ref IntPtr key, ref IntPtr val, int num, IntPtr keyCallBacks, IntPtr valueCallBacks);

        /// <summary>
        /// Unlike CFDictionaryCreate, the keys come as a whole managed array, so numValues may be
        /// up to its length.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFArrayCreate(IntPtr allocator, IntPtr[] keys, int numValues, IntPtr callbacks);

        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFPropertyListCreateXMLData(IntPtr allocator, IntPtr propertyList);

        /// <summary>
        /// The flag and error buffer are passed through as given.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr CFPropertyListCreateFromXMLData(IntPtr allocator, IntPtr xmlData, int flag, char[] error);

        /// <summary>
        /// GetXmlFileData uses this length to size its output array.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static int CFDataGetLength(System.IntPtr data);

        /// <summary>
        /// The returned pointer points into the CFData itself and stays usable only until that
        /// object is released.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static System.IntPtr CFDataGetBytePtr(System.IntPtr data);

        /// <summary>
        /// 32-bit signature; CFReleaseEx picks between the two.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static void CFRelease(Int32 lpObj);

        /// <summary>
        /// 64-bit signature.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        private extern static void CFRelease(Int64 lpObj);

        /// <summary>
        /// The value is written as 64 bits into returnvalue, so the type requested must be no wider
        /// than 8 bytes; callers here use kCFNumberLongLongType.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static bool CFNumberGetValue(IntPtr cfstring, CFNumberType theType, ref Int64 returnvalue);

        /// <summary>
        /// The first two arguments are passed as Int32 values; the callback pointers come from the
        /// two callback exports above.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void* CFDictionaryCreateMutable(Int32 unk1, Int32 unk2, IntPtr kCFTypeDictionaryKeyCallBacks, IntPtr kCFTypeDictionaryValueCallBacks);

        /// <summary>
        /// Both key and value are raw pointers, such as those from kCFBooleanTrue or
        /// kCFBooleanFalse.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void* CFDictionarySetValue(void* dictionary, void* keyObj, void* valueObj);
        
        /// <summary>
        /// No copy is made, so the returned data refers to the bytes of the passed array rather
        /// than owning its own copy.
        /// </summary>
        [DllImport("CoreFoundation.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CFDataCreateWithBytesNoCopy(IntPtr allocator, byte[] bytes, UInt32 length, Int32 kCFAllocatorNull);

        /// <summary>
        /// 64位兼容性加载库
        /// </summary>
        /// <param name="iTunesMobileDevicePath"></param>
        /// <param name="cfDllPath"></param>
        /// <param name="coreFoundationFolder"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public static bool LoadiTunesMobileDeviceEx(string iTunesMobileDevicePath, string cfDllPath, string coreFoundationFolder, string logFilePath)
        {
            // A 32-bit process ignores cfDllPath and uses the three-argument loader.
            if (!Environment.Is64BitProcess) 
            {
                return AppleMobileDeviceAPI.LoadiTunesMobileDevice(iTunesMobileDevicePath, coreFoundationFolder, logFilePath); 
            }
            // A 64-bit process passes all four paths.
            return AppleMobileDeviceAPI.LoadiTunesMobileDevice(iTunesMobileDevicePath, cfDllPath, coreFoundationFolder, logFilePath);
        }

        /// <summary>
        /// 路径必须是UTF8
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="path"></param>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static Int32 AFCDirectoryOpen(IntPtr conn, string path, ref IntPtr dir)
        {
            // The path becomes zero-terminated UTF-8 and the timeout is fixed at 3000.
            return AFCDirectoryOpen(conn, System.Text.Encoding.UTF8.GetBytes(path + "\0"), ref dir, 3000);
        }

        /// <summary>
        /// 使服务连接失效 64/32位兼容
        /// </summary>
        /// <param name="socket_fd"></param>
        /// <returns></returns>
        public static int AMDServiceConnectionInvalidateEx(Int64 socket_fd)
        {
            // Takes the handle in the Int64 form the other Ex helpers return; 32-bit processes
            // narrow it before wrapping it in an IntPtr.
            if (!Environment.Is64BitProcess)
            {
                return AMDServiceConnectionInvalidate(new IntPtr((Int32)socket_fd));
            }
            // In 64-bit processes the full value becomes the pointer.
            return AMDServiceConnectionInvalidate(new IntPtr(socket_fd));
        }

        /// <summary>
        /// 读取目录64/32
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="dir"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static Int32 AFCDirectoryRead(IntPtr conn, IntPtr dir, ref string buffer)
        {
            // The native call replaces this with the address of the entry name.
            IntPtr p = IntPtr.Zero;
            // Calls the private pointer overload, not this one, because the argument is a ref
            // IntPtr.
            int rev = AFCDirectoryRead(conn, dir, ref p);
            // Both a zero status and a non-zero pointer are needed before anything is read.
            if (rev == 0 && p != IntPtr.Zero)
            {
                // Bytes are collected raw and decoded once at the end, so multi-byte UTF-8
                // characters are not split.
                ArrayList arr = new ArrayList();
                int offset = 0;
                while (true)
                {
                    // Reads one byte at a time until the zero terminator; there is no length
                    // limit, so the entry must be zero-terminated.
                    byte b = Marshal.ReadByte(p, offset);
                    if (b == 0) { break; }
                    arr.Add(b);
                    offset = offset + 1;
                }
                // An entry made of the bytes C3 A9 decodes to the single character é.
                buffer = UTF8Encoding.UTF8.GetString((byte[])arr.ToArray(typeof(byte)));
                
            }
            else
            {
                // A null buffer marks that no entry was returned for this call, whether from a
                // nonzero status or a zero pointer.
                buffer = null;
            }
            // The native status is returned in both cases.
            return rev;

        }

        #region Subscribe For Notification

        /// <summary>
        /// Handle of the one active device notification subscription; zero means none is active.
        /// </summary>
        static IntPtr _notificationPtr = IntPtr.Zero;
        /// <summary>
        /// A second subscribe while one is active returns 0 without calling native code, so its
        /// callback is not registered.
        /// </summary>
        internal static Int32 AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, UInt32 unused1, UInt32 unused2, UInt32 unused3, ref AMDeviceNotification notification)
        {
            if (_notificationPtr != IntPtr.Zero)
                return 0;

            IntPtr p = IntPtr.Zero;
            // The handle comes back through p rather than through the notification parameter.
            Int32 res = AMDeviceNotificationSubscribe(callback, unused1, unused2, unused3, out p);
            // p is stored whatever res is; if it is zero, the next call may subscribe again.
            _notificationPtr = p;
            return res;
        }

        /// <summary>
        /// Only a successful unsubscribe clears the handle, so a failed call can be tried again.
        /// </summary>
        internal static Int32 AMDeviceNotificationUnsubscribe()
        {
            if (_notificationPtr != IntPtr.Zero)
            {
                int res = AMDeviceNotificationUnsubscribe(_notificationPtr);
                if (res == 0)
                {
                    _notificationPtr = IntPtr.Zero;
                }
                return res;
            }
            // With no active subscription there is nothing to release, and 0 is returned.
            return 0;
        }
        #endregion

        /// <summary>
        /// 获取设备ECID默认接口
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static long GetNormalDeviceECID(IntPtr device)
        {
            // Stays 0 whenever the key cannot be made, the value is missing, or a call throws.
            long ecid = 0;
            // Builds the key once; it is a constant-string CF pointer.
            IntPtr ptrkey = StringToCFString("UniqueChipID");
            try
            {
                // A zero key skips the lookup and leaves ecid at 0.
                if (ptrkey != IntPtr.Zero)
                {
                    // Uses the no-domain variant with 0 as the second argument.
                    IntPtr uniqueChipId = AppleMobileDeviceAPI.AMDeviceCopyValue_Int(device, 0u, ptrkey);
                    // A zero result is turned into an exception so it ends up in the same error
                    // log as any other failure.
                    if (uniqueChipId != IntPtr.Zero)
                    {
                        // Reads the number as a 64-bit integer straight into ecid.
                        AppleMobileDeviceAPI.CFNumberGetValue(uniqueChipId, CFNumberType.kCFNumberLongLongType, ref ecid);
                    }else
                        throw new Exception("UniqueChipID result is IntPtr.Zero");
                }
            }
            catch (Exception ex)
            {
                // Logs the message only; the caller sees the 0 default.
                LogLib.LogMessager.WriteError("Get Normal device UniqueChipID failed:"+ex.Message);
            }
            return ecid;
        }
       



        #endregion


        #region private method

        /// <summary>
        /// 释放CF对象
        /// </summary>
        /// <param name="lpObj"></param>
        public static void CFReleaseEx(Int64 lpObj)
        {
            // 64-bit processes pass the full handle.
            if (System.Environment.Is64BitProcess)
            {
                AppleMobileDeviceAPI.CFRelease(lpObj);
                return;
            }
            // 32-bit processes narrow it to the low 32 bits first.
            AppleMobileDeviceAPI.CFRelease((Int32)lpObj);
        }
        /// <summary>
        /// 这里转换是以前写错的位置统一调用
        /// </summary>
        /// <param name="stringRef"></param>
        /// <returns></returns>
        public static System.String CFStringRefToString(System.IntPtr stringRef)
        {
            // Reads ANSI text at a fixed offset past the CF pointer, the same offsets as
            // GetAMRestorableDeviceCopySerialNumber.
            System.String str = "";
            try
            {
                if (System.Environment.Is64BitProcess)
                {
                    // The 64-bit offset is 17: a CF pointer 0x2000 is read from 0x2011 up to the
                    // first zero byte.
                    str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new System.IntPtr(stringRef.ToInt64() + 17));
                }
                else
                {
                    // The 32-bit offset is 9.
                    str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new System.IntPtr(stringRef.ToInt64() + 9));
                }
            }
            catch (Exception)
            {
                // A failure while reading gives an empty string instead of an exception.
                str = "";
            }
            return str;
        }

        /// <summary>
        /// Builds the text through CoreFoundation's own length and character calls, so it does not
        /// depend on fixed offsets.
        /// </summary>
        public static string CFStringRefToStringA(IntPtr stringRef)
        {
            var sb = new System.Text.StringBuilder();
            // A CF string "abc" reports 3, and the loop makes three character calls.
            int length = CFStringGetLength(stringRef);
            for (int i = 0; i < length; i++)
            {
                sb.Append(CFStringGetCharacterAtIndex(stringRef, i));
            }
            return sb.ToString();
        }
        
#region Other method

        /// <summary>
        /// Collects key/value pairs as ANSI strings until the read fails or a pointer gives no
        /// string.
        /// </summary>
        internal static Dictionary<string, string> ReadDictionary(IntPtr dictPtr)
        {
            var ret = new Dictionary<string, string>();
            try
            {
                IntPtr key; IntPtr val;
                // A nonzero status ends the loop normally.
                while (AppleMobileDeviceAPI.AFCKeyValueRead(dictPtr, out key, out val) == 0)
                {
                    string keyString = Marshal.PtrToStringAnsi(key);
                    // PtrToStringAnsi returns null for a zero pointer, so a zero key ends the
                    // read.
                    if (keyString == null)
                    {
                        break;
                    }
                    // A zero value pointer ends the read the same way, dropping that key.
                    string valString = Marshal.PtrToStringAnsi(val);
                    if (valString == null)
                    {
                        break;
                    }
                    // Dictionary.Add throws ArgumentException on a repeated key; that is not
                    // caught here, so it reaches the caller after the finally block closes the
                    // handle.
                    ret.Add(keyString, valString);
                }
            }
            catch (AccessViolationException e)
            {
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            finally
            {
                // Closing always runs, and its own failures are logged so they do not hide the
                // result.
                try
                {
                    AppleMobileDeviceAPI.AFCKeyValueClose(dictPtr);
                }
                catch (Exception e)
                {
                    LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
                }
            }
            // Pairs read before an early stop are still returned.
            return ret;
        }

        /// <summary>
        /// Parses a property-list file through CoreFoundation and re-serializes it, returning the
        /// new bytes or null.
        /// </summary>
        public static byte[] GetXmlFileData(String filePath)
        {
            // A null, empty or absent path returns null before any native call.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return null;
            var dataBytes = File.ReadAllBytes(filePath);
            // CFDataCreate copies the bytes, so the native data never points into the managed
            // array, which the collector may move once the call returns.
            var xmlData = AppleMobileDeviceAPI.CFDataCreate(IntPtr.Zero, dataBytes, (uint)dataBytes.Length);
            // Buffer for any error text the native parser writes.
            var error = new char[1000];
            // Parses with flag 0; the result is null when the file is not a valid property list.
            var cfProperty = AppleMobileDeviceAPI.CFPropertyListCreateFromXMLData(IntPtr.Zero, xmlData, 0, error);
            // A fresh buffer keeps the first call's error text out of the second call.
            error = new char[1000];
            // Format 200 and flags 0 are passed as given.
            var cfData = AppleMobileDeviceAPI.CFPropertyListCreateData(IntPtr.Zero, cfProperty, 200, 0, error);
            byte[] buffer = null;
            // A failed conversion leaves buffer null.
            if (cfData != IntPtr.Zero)
            {
                var length = AppleMobileDeviceAPI.CFDataGetLength(cfData);
                // A zero length also leaves buffer null.
                if (length > 0)
                {
                    var cfDataBytePtr = AppleMobileDeviceAPI.CFDataGetBytePtr(cfData);
                    // The array is allocated before the pointer check, so a zero byte pointer
                    // yields an all-zero array of that length.
                    buffer = new byte[length];
                    if (cfDataBytePtr != IntPtr.Zero)
                    {
                        // Copies byte by byte because the data must be moved out of native memory
                        // before cfData is released below.
                        for (int i = 0; i < length; ++i)
                        {
                            buffer[i] = Marshal.ReadByte(cfDataBytePtr, i);
                        }
                    }
                }
            }
            // The data, the property list and the output data were created here: released here.
            foreach (var cf in new[] { cfData, cfProperty, xmlData })
                if (cf != IntPtr.Zero)
                    AppleMobileDeviceAPI.CFReleaseEx(cf.ToInt64());
            // Null signals any failure; otherwise the array is a managed copy independent of the
            // released CF objects.
            return buffer;
        }

        /// <summary>
        /// 获取指定域的设备信息，例如 com.apple.disk_usage
        /// </summary>
        /// <param name="device"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static IntPtr AMDeviceCopyValueIntPtr(IntPtr device, string service)
        {
            // Stays zero when the conversion or the native call throws.
            IntPtr rev = IntPtr.Zero;
            try
            {
                // An empty domain becomes IntPtr.Zero and is passed on as such.
                IntPtr cfDomain = AppleMobileDeviceAPI.StringToCFString(service);
                rev = AppleMobileDeviceAPI.AMDeviceCopyValue(device, cfDomain, IntPtr.Zero);
            }
            catch (Exception e)
            {
                // Failures are logged at debug level here, unlike getiTunesSetting, which logs
                // them as errors.
                LogLib.LogMessager.WriteDebug(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message));
            }
            return rev;
        }

        /// <summary>
        /// 设置设备的相关信息
        /// </summary>
        /// <param name="device"></param>
        /// <param name="unknown"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int AMDDeviceSetValueMethod(IntPtr device, uint unknown, string name, string value)
        {
            // Returned as 0 when the native call is skipped or throws.
            int rev = 0;
            try
            {
                IntPtr namePtr = AppleMobileDeviceAPI.StringToCFString(name);
                IntPtr valuePtr = AppleMobileDeviceAPI.StringToCFString(value);
                // Both CF strings must be non-zero, so an empty name or value skips the native
                // call entirely.
                if (namePtr != IntPtr.Zero && valuePtr != IntPtr.Zero)
                    rev = AppleMobileDeviceAPI.AMDeviceSetValue(device, 0u, namePtr, valuePtr);
            }
            catch (Exception e)
            {
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            return rev;
        }
        /// <summary>
        /// Reads a value's text from fixed 32-bit offsets in the returned object rather than
        /// through CoreFoundation calls.
        /// </summary>
        static string AMDeviceCopyValue32(IntPtr device, uint unknown, string name)
        {
            // Stays zero when the key cannot be built, which leads to string.Empty below.
            IntPtr ptr = IntPtr.Zero;
            IntPtr namePtr = AppleMobileDeviceAPI.StringToCFString(name);
            try
            {
                // An empty name gives a zero key and skips the lookup.
                if (namePtr != IntPtr.Zero)
                {
                    ptr = AppleMobileDeviceAPI.AMDeviceCopyValue_Int(device, unknown, namePtr);
                }
                if (ptr != IntPtr.Zero)
                {
                    // The byte at offset 8 is taken as the length, so at most 255 characters are
                    // read.
                    byte valueLength = Marshal.ReadByte(ptr, 8);
                    byte dangerousnessValue1 = Marshal.ReadByte(ptr, 10);
                    // When the bytes at offsets 10 and 11 are both zero, the text is read from
                    // offset 12; otherwise from offset 9.
                    byte dangerousnessValue2 = Marshal.ReadByte(ptr, 11);//判断是否是乱码
                    string str;
                    if (valueLength > 0 && dangerousnessValue1 == 0 && dangerousnessValue2 == 0)
                    {
                        // PtrToStringAuto reads UTF-16 on Windows, so a length of 5 reads 10 bytes
                        // from ptr+12, then trims white space.
                        str = Marshal.PtrToStringAuto(new IntPtr(ptr.ToInt64() + 12), valueLength).Trim();
                    }
                    else if (valueLength > 0)
                    {
                        // The other form reads the length in ANSI bytes: a length of 5 reads 5
                        // bytes from ptr+9, untrimmed.
                        str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new System.IntPtr(ptr.ToInt64() + 9), valueLength);
                    }
                    else
                    {
                        // A length byte of 0 gives an empty string in either layout.
                        str = "";
                    }
                    return str;
                }
            }
            catch (Exception e)
            {
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            // Reached on a zero key, a zero result or a logged exception.
            return string.Empty;

        }
        /// <summary>
        /// Same logic as the 32-bit reader, with offsets 16 for the length, 17 and 18 for the
        /// check, and 24 or 17 for the text.
        /// </summary>
        static string AMDeviceCopyValue64(IntPtr device, uint unknown, string name)
        {
            // Stays zero when the key cannot be built, which leads to string.Empty below.
            IntPtr ptr = IntPtr.Zero;
            IntPtr namePtr = AppleMobileDeviceAPI.StringToCFString(name);
            try
            {
                // An empty name gives a zero key and skips the lookup.
                if (namePtr != IntPtr.Zero)
                {
                    ptr = AppleMobileDeviceAPI.AMDeviceCopyValue_Int(device, unknown, namePtr);
                }
                if (ptr != IntPtr.Zero)
                {
                    // The length is again one byte, capping the read at 255 characters.
                    byte valueLength = Marshal.ReadByte(ptr, 16);
                    byte dangerousnessValue1 = Marshal.ReadByte(ptr, 17);
                    byte dangerousnessValue2 = Marshal.ReadByte(ptr, 18);//判断是否是乱码
                    string str;
                    if (valueLength > 0 && dangerousnessValue1 == 0 && dangerousnessValue2 == 0)
                    {
                        // UTF-16 text from ptr+24, trimmed.
                        str = Marshal.PtrToStringAuto(new IntPtr(ptr.ToInt64() + 24), valueLength).Trim();
                    }
                    else if (valueLength > 0)
                    {
                        // ANSI text from ptr+17, untrimmed.
                        str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new System.IntPtr(ptr.ToInt64() + 17), valueLength);
                    }
                    else
                    {
                        // A length of 0 gives an empty string.
                        str = "";
                    }
                    return str;
                }
            }
            catch (Exception e)
            {
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            // Reached on a zero key, a zero result or a logged exception.
            return string.Empty;

        }

        /// <summary>
        /// 获取设备的相关信息 64/32位兼容
        /// </summary>
        /// <param name="device"></param>
        /// <param name="unknown"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string AMDeviceCopyValue(IntPtr device, uint unknown, string name)
        {
            // Dispatches by process width because the two readers use different fixed offsets.
            if (System.Environment.Is64BitProcess)
            {
                return AMDeviceCopyValue64(device, unknown, name);
            }
            return AMDeviceCopyValue32(device, unknown, name);
        }
        /// <summary>
        /// 获取设备的相关信息 主要功能：支持64/32位兼容性输入字符串，返回字符串
        /// </summary>
        /// <param name="device"></param>
        /// <param name="service"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string AMDeviceCopyValue(IntPtr device, string service, string name)
        {
            // Reads a numeric value and returns it as decimal text.
            IntPtr ptr;
            // Stays 0, so a missing value or any failure returns "0".
            Int64 result = 0;
            try
            {
                // Both strings are converted before the branch; an empty service gives a zero
                // domain pointer.
                IntPtr domain = AppleMobileDeviceAPI.StringToCFString(service);
                IntPtr namePtr = AppleMobileDeviceAPI.StringToCFString(name);
                // A null service throws NullReferenceException here, which is caught below, so the
                // result is "0".
                if (service.Equals(""))
                {
                    // An empty service uses the no-domain variant with 0 as the second argument.
                    ptr = AppleMobileDeviceAPI.AMDeviceCopyValue_Int(device, 0, namePtr);
                }
                else
                {
                    ptr = AppleMobileDeviceAPI.AMDeviceCopyValue(device, domain, namePtr);
                }
                if (ptr != IntPtr.Zero)
                {
                    // A stored 12345 becomes the string "12345".
                    AppleMobileDeviceAPI.CFNumberGetValue(ptr, CFNumberType.kCFNumberLongLongType, ref result);
                }
            }
            catch (Exception e)
            {
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            // The number is always returned as text, including the "0" default.
            return result.ToString();
        }
        /// <summary>
        /// 获取设备的相关信息 主要功能：支持64/32位兼容性输入字符串，返回字符串
        /// </summary>
        /// <param name="device"></param>
        /// <param name="service"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string AMDeviceCopyValueStr(IntPtr device, string service, string name)
        {
            // Stays zero when the lookup is skipped, which gives an empty string.
            IntPtr ptr = IntPtr.Zero;
            string rst = "";
            try
            {
                // Both names become CF strings; empty ones become IntPtr.Zero.
                IntPtr domain = AppleMobileDeviceAPI.StringToCFString(service);
                IntPtr ptrkey = AppleMobileDeviceAPI.StringToCFString(name);
                // The lookup needs a key, plus either a domain or an empty service; a null service
                // fails both tests and returns "" without throwing.
                if (ptrkey != IntPtr.Zero && (domain != IntPtr.Zero || service == ""))
                {
                    // An empty service uses the no-domain variant.
                    if (service.Equals(""))
                    {
                        ptr = AppleMobileDeviceAPI.AMDeviceCopyValue_Int(device, 0, ptrkey);
                    }
                    else
                        ptr = AppleMobileDeviceAPI.AMDeviceCopyValue(device, domain, ptrkey);
                }
                if (ptr != IntPtr.Zero)
                {
                    // Goes through CFStringRefToStringA, so no fixed offsets are involved.
                    rst = CFStringRefToStringA(ptr);
                }
            }
            catch (Exception e)
            {
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            // Empty when nothing was found or a call threw.
            return rst;
        }

        /// <summary>
        /// Same lookup as AMDeviceCopyValueIntPtr, but failures are logged as errors.
        /// </summary>
        public static IntPtr getiTunesSetting(IntPtr device, string service)
        {
            // Stays zero when the conversion or native call throws.
            IntPtr rev = IntPtr.Zero;
            try
            {
                // An empty service becomes IntPtr.Zero and is passed on unchanged.
                IntPtr domain = AppleMobileDeviceAPI.StringToCFString(service);
                rev = AppleMobileDeviceAPI.AMDeviceCopyValue(device, domain, IntPtr.Zero);
            }
            catch (Exception e)
            {
                // Logs the stack trace and message at error level.
                LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", e.StackTrace, e.Message), LogLib.LogMessager.LogMessageType.Error);
            }
            return rev;
        }

        /// <summary>
        /// Builds a zero-terminated ASCII copy of the string and turns it into a constant CF
        /// string.
        /// </summary>
        public static IntPtr StringToCFString(string value)
        {
            byte[] bytes = null;
            // Null or empty input leaves bytes null and leads to IntPtr.Zero.
            if (!string.IsNullOrEmpty(value))
            {
                // One extra byte stays 0 as the terminator: "abc" becomes 61 62 63 00.
                bytes = new byte[value.Length + 1];
                // Encoding.ASCII replaces each character outside ASCII with '?', so such text does
                // not survive the conversion.
                System.Text.Encoding.ASCII.GetBytes(value, 0, value.Length, bytes, 0);
            }
            if (bytes != null && bytes.Length != 0)
            {
                return AppleMobileDeviceAPI.__CFStringMakeConstantString(bytes);
            }
            // Callers check for this zero value before most native calls.
            return IntPtr.Zero;
        }
#endregion

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using LogLib;

namespace IPhoneConnector
{
    /// <summary>
    /// Starts the device side: loads the Apple driver, subscribes for device notifications,
    /// creates and connects an IPhone for each device that comes, and disconnects it when it goes;
    /// registers for restorable (recovery mode) devices and hands each one that comes on.
    /// </summary>
    public class DeviceManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<IntPtr, IPhone> _phones = new Dictionary<IntPtr, IPhone>();
        private readonly FileSystemAccess _access;
        private readonly bool _supportWifi;
        // Kept referenced while the driver holds it.
        private DeviceNotificationCallback _callback;
        // The driver has no unregister call for restorable devices, so the latest registration is
        // kept referenced for the whole process.
        private static RestorableDeviceRegisterForNotificationCallback _restorableCallback;

        public DeviceManager(FileSystemAccess access = FileSystemAccess.Standard, bool supportWifi = false)
        {
            _access = access;
            _supportWifi = supportWifi;
        }

        /// <summary>A phone connected.</summary>
        public event Action<IPhone> PhoneConnected;

        /// <summary>A connected phone went.</summary>
        public event Action<IPhone> PhoneDisconnected;

        /// <summary>A device came but could not be connected (for example it asks for trust).</summary>
        public event Action<IPhone, Exception> PhoneConnectFailed;

        /// <summary>A device in recovery mode came: its handle, as RestoreIPSWCore takes it.</summary>
        public event Action<IntPtr> RestorableDeviceConnected;

        public IList<IPhone> Phones
        {
            get { lock (_lock) { return _phones.Values.ToList(); } }
        }

        /// <summary>
        /// Loads the driver from the given paths, subscribes and registers for restorable devices;
        /// false when the driver does not load or the subscription fails.
        /// </summary>
        public bool Start(string mobileDevicePath, string cfDllPath, string coreFoundationFolder, string logFilePath)
        {
            if (!AppleMobileDeviceAPI.LoadiTunesMobileDeviceEx(mobileDevicePath, cfDllPath, coreFoundationFolder, logFilePath))
            {
                LogMessager.WriteInfo("Load iTunesMobileDevice failed: " + mobileDevicePath);
                return false;
            }
            _callback = OnNotification;
            AMDeviceNotification notification = new AMDeviceNotification();
            if (AppleMobileDeviceAPI.AMDeviceNotificationSubscribe(_callback, 0, 0, 0, ref notification) != AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                return false;
            }
            // Event 0: the device came (1: it went).
            _restorableCallback = (device, eventValue, context) =>
            {
                if (eventValue == 0)
                {
                    RestorableDeviceConnected?.Invoke(device);
                }
            };
            unsafe
            {
                AppleMobileDeviceAPI.AMRestorableDeviceRegisterForNotifications(_restorableCallback, null, null);
            }
            return true;
        }

        public void Stop()
        {
            AppleMobileDeviceAPI.AMDeviceNotificationUnsubscribe();
            foreach (IPhone phone in Phones)
            {
                Remove(phone.DeviceHandle);
            }
        }

        private void OnNotification(ref AMDeviceNotificationCallbackInfo info)
        {
            if (info.msg == NotificationMessage.Connected)
            {
                Connect(info.dev_ptr);
            }
            else if (info.msg == NotificationMessage.Disconnected)
            {
                Remove(info.dev_ptr);
            }
        }

        private void Connect(IntPtr device)
        {
            IPhone phone = new IPhone(device, _access, _supportWifi);
            try
            {
                phone.InitDeviceConnect();
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("Connect device failed: " + ex.Message);
                PhoneConnectFailed?.Invoke(phone, ex);
                return;
            }
            if (!phone.IsConnected)
            {
                PhoneConnectFailed?.Invoke(phone, null);
                return;
            }
            lock (_lock)
            {
                _phones[device] = phone;
            }
            PhoneConnected?.Invoke(phone);
        }

        private void Remove(IntPtr device)
        {
            IPhone phone;
            lock (_lock)
            {
                if (!_phones.TryGetValue(device, out phone))
                {
                    return;
                }
                _phones.Remove(device);
            }
            phone.OnDisconnect();
            PhoneDisconnected?.Invoke(phone);
        }
    }
}

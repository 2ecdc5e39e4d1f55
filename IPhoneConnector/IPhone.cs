/*
 * Drives one connected iOS device through the native AppleMobileDeviceAPI: it connects, checks
 * pairing, starts a session, reads device values into the shared string dictionary _dic, and opens
 * an AFC file-service connection whose handle is kept in _afcHandle. InitDeviceConnect runs
 * ConnectToDevice, which tests the interface type and then hands off to WiredConn or WirelessConn;
 * those read the base values, start the notification proxy and open AFC, then set IsConnected and
 * ConnectResult. The flags _isAMDeviceConnect and _isAMDeviceStartSession record the current
 * connection and session. This lets the query helpers call AMDeviceConnectOrCheck and then
 * AMDeviceStartSession repeatedly without reconnecting, while DeviceDisconnect and
 * DeviceStopSession clear the flags. The file also holds helpers that convert plists and CFData
 * into byte arrays and that normalise device paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using IPhoneConnector.Exceptions;
using LogLib;

namespace IPhoneConnector
{
    /// <summary>
    /// One instance wraps one native device handle together with the connection, session and AFC
    /// state opened on it; the instance methods share that state through the fields below.
    /// </summary>
    public class IPhone
    {
        /// <summary>
        /// Category string passed to Trace.WriteLine when StartSecureAFCService logs the service
        /// connection id.
        /// </summary>
        internal const string TraceCategory = "IPhoneConnector";

        #region Fields

        /// <summary>
        /// Service connection id filled by StartSecureAFCService on the wireless path; its socket
        /// and secure IO context are read from it before AFCConnectionOpen.
        /// </summary>
        private long afc_soketid = 0;
        private IntPtr _originhandle;
        private string _directory;
        /// <summary>
        /// Chooses the AFC service: Standard opens "com.apple.afc" and RootIfAvailable opens
        /// "com.apple.afc2", in both OpenAfcStartService and StartSecureAFCService.
        /// </summary>
        private FileSystemAccess _access;
        private string _firmwareVersion;
        private string _productVersion;
        private string _serialNumber;
        private string _uuid;
        internal bool _supportWifi;
        internal bool _airSync = false;
        internal bool _wifiState = false;
        /// <summary>
        /// Interface type returned by AMDeviceGetInterfaceType in ConnectToDevice; a value equal to
        /// ConnType.Wireless sends the connect down the wireless path.
        /// </summary>
        internal int _connectType;
        /// <summary>
        /// Last connect status. WiredConn sets 10000 on success and 0 when reading base data or
        /// opening AFC fails; other failure paths store the native reply that stopped them.
        /// </summary>
        public int ConnectResult;
        /// <summary>
        /// Service connection id used by OpenAFCServiceSetSecureContext; the secure IO context read
        /// from it is applied to the AFC handle.
        /// </summary>
        private long soketid;
        public bool isSkip;
        /// <summary>
        /// Assigned by OpenNotificationProxy each time the proxy starts, so the newest sink
        /// replaces the earlier one.
        /// </summary>
        private DeviceEventSink DeviceHandleEventSink;
        private IPhone _jailbreakIPhone;
        private bool _isAppAFCHandle;
        private bool _isInputPass;
        /// <summary>
        /// Set only after AMDeviceConnect succeeds and cleared only when DeviceDisconnect succeeds;
        /// while it is true, AMDeviceConnectOrCheck returns 0 without calling the device.
        /// </summary>
        private bool _isAMDeviceConnect;
        /// <summary>
        /// True once a session started; DeviceStopSession clears it whatever the stop reply, and
        /// AMDeviceStartSession also resets it when its SerialNumber probe comes back empty.
        /// </summary>
        private bool _isAMDeviceStartSession;
        private Enum.IPodFamily deviceFamily;
        /// <summary>
        /// WaitForAFCRestart keeps polling only while this is non-null and its Flag is 0, so
        /// setting Flag to a nonzero value ends the loop.
        /// </summary>
        public AsyncWaitData asyncWait;

        #endregion

        #region Delegates

        public delegate void FileCopyProgressHandler(long fileLength, long bytesCopied, int byteCopy);

        /// <summary>
        /// Set to true when the "com.apple.afc2" service starts, in either OpenAfcStartService or
        /// StartSecureAFCService; nothing in this class sets it back to false.
        /// </summary>
        internal bool connectJailbreakedStatus = false;
        public delegate void WaitForAFCDelegate();

        #endregion

        #region Properties

        public bool IsConnected { get; set; }
        public bool IsConnecting { get; set; }
        /// <summary>
        /// 备份是否加密
        /// </summary>
        public bool isBackupEncrypt { get; set; }
        /// <summary>
        /// Native device reference from the constructor; every native call in the class passes it,
        /// and OnDisconnect and RefreshBatteryCurrentCapacity skip their device calls when it is
        /// IntPtr.Zero.
        /// </summary>
        public IntPtr DeviceHandle { get; private set; }

        /// <summary>
        /// 当前设备是否支持WIFI
        /// </summary>
        internal bool IsSupportWifi = false;

        public Enum.IPodFamily DeviceFamily
        {
            get { return deviceFamily; }
            set { deviceFamily = value; }
        }

        #endregion

        #region Events

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler SyncCancelled;
        public event FileCopyProgressHandler FileCopyProgress;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores its arguments and makes no native calls; the device stays unconnected until
        /// InitDeviceConnect runs.
        /// </summary>
        internal IPhone(IntPtr device, FileSystemAccess access, bool supportWifi)
        {
            _directory = "/";
            _access = access;
            DeviceHandle = device;
            IsSupportWifi = supportWifi;
        }

        public delegate void AppProxyProgreeHandler(byte[] plistdata);

        #endregion
        public int OpertingResult = 0;
        #region Methods
        /// <summary>
        /// 初始化设备连接
        /// </summary>
        public void InitDeviceConnect()
        {
            // Connected is raised only when the connection succeeds. IsConnecting is cleared on
            // both outcomes, and when the connect throws.
            try
            {
                // Exceptions thrown while pairing or starting the session, such as
                // IPhoneNeedInputPasscodeException or MobileDriverVersionTooLowException, reach
                // the caller after the finally block has cleared IsConnecting.
                if (ConnectToDevice() && Connected != null)
                {
                    Connected(this, null);
                }
            }
            finally
            {
                IsConnecting = false;
            }
        }

        /// <summary>
        /// 检测手机备份加密通知
        /// </summary>
        public bool CheckDeviceBackupIsEncrypted()
        {
            bool retValue = false;
            // Calls AMDeviceConnect and AMDeviceDisconnect directly instead of using the cached
            // helpers. _isAMDeviceConnect and _isAMDeviceStartSession therefore keep their old
            // values even though this method disconnects the device at the end.
            int ret = AppleMobileDeviceAPI.AMDeviceConnect(DeviceHandle);
            if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                ret = AppleMobileDeviceAPI.AMDeviceStartSession(DeviceHandle);
                #region 检查是否"是信任的电脑"
                // When the session fails with this code, the method disconnects, connects again
                // and retries the session once, as AMDeviceStartSession does.
                if (ret == -402653155)
                {
                    AppleMobileDeviceAPI.AMDeviceDisconnect(DeviceHandle);
                    ret = AppleMobileDeviceAPI.AMDeviceConnect(DeviceHandle);
                    if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
                        ret = AppleMobileDeviceAPI.AMDeviceStartSession(DeviceHandle);
                }
                #endregion


                if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
                {
                    // WillEncrypt is compared as text: only "1" gives true, and a null, empty or
                    // other value leaves the result false.
                    string plistStr = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle,
                    "com.apple.mobile.backup", "WillEncrypt");
                    if (!string.IsNullOrEmpty(plistStr))
                    {
                        if (plistStr == "1")
                        {
                            retValue = true;
                        }
                    }
                    ret = AppleMobileDeviceAPI.AMDeviceStopSession(DeviceHandle);
                }
                // Runs whenever the first connect succeeded, so the device is disconnected even
                // when the session could not be started.
                ret = AppleMobileDeviceAPI.AMDeviceDisconnect(DeviceHandle);
            }
            // Caches the answer in isBackupEncrypt as well as returning it; if the connect fails,
            // false is stored.
            isBackupEncrypt = retValue;
            return retValue;
        }

        public bool ItemExists(string path)
        {
            // Returns false for null or empty input before any device call is made.
            if (string.IsNullOrEmpty(path)) return false;
            // Backslashes become slashes, and FullPath then resolves the result from the root. For
            // example "DCIM\..\Books" becomes "DCIM/../Books", then "/Books".
            path = StandardPathToIPhonePath(path);
            path = FullPath("/", path);
            bool retValue = false;
            // The item exists when IPhoneFile.GetFileInfo returns any non-null info for the
            // normalised path.
            if (IPhoneFile.GetFileInfo(this, path) != null)
            {
                retValue = true;
            }
            return retValue;
        }

        /// <summary>
        /// Check or establish an AMDeviceConnect call.
        /// </summary>
        public int AMDeviceConnectOrCheck()
        {
            int cmdReply = 0;

            // The flag is trusted without probing the device, so an unplugged device still returns
            // 0 here until DeviceDisconnect succeeds or the flag is cleared through
            // IsAMDeviceConnect.
            if (!_isAMDeviceConnect)
            {
                cmdReply = AppleMobileDeviceAPI.AMDeviceConnect(DeviceHandle);
                if (cmdReply == AppleMobileDeviceConstantV9.kAMDSuccess)
                {
                    _isAMDeviceConnect = true;
                }
            }

            return cmdReply;
        }

        /// <summary>
        /// Start a session of AMDeviceStartSession, return 0 pass
        /// </summary>
        public int AMDeviceStartSession()
        {
            int cmdReply = 0;

            //如果开启了_IsAMDeviceStartSession，但是设备已经断开，导致SerialNumber为空。
            if (_isAMDeviceStartSession)
            {
                // A cached session is checked by reading SerialNumber. An IntPtr.Zero reply makes
                // the method disconnect, stop the session (which clears the flag) and connect
                // again, so the block below then opens a new session.
                var serialNumber = AppleMobileDeviceAPI.AMDeviceCopyValue_Int(DeviceHandle, 0, AppleMobileDeviceAPI.StringToCFString("SerialNumber"));
                if (serialNumber == IntPtr.Zero)
                {
                    DeviceDisconnect();
                    DeviceStopSession();
                    AMDeviceConnectOrCheck();
                }
            }
            if (!_isAMDeviceStartSession)
            {
                cmdReply = AppleMobileDeviceAPI.AMDeviceStartSession(DeviceHandle);

                //出错时断开并重新连接一次，再开启会话
                if (cmdReply == -402653155)
                {
                    DeviceDisconnect();
                    cmdReply = AMDeviceConnectOrCheck();
                    if (cmdReply == AppleMobileDeviceConstantV9.kAMDSuccess)
                    {
                        cmdReply = AppleMobileDeviceAPI.AMDeviceStartSession(DeviceHandle);
                    }
                }
                // Only a successful start sets the flag; any failure code goes back to the caller,
                // and the next call tries again.
                if (cmdReply == AppleMobileDeviceConstantV9.kAMDSuccess)
                {
                    _isAMDeviceStartSession = true;
                }
            }
            return cmdReply;
        }

        /// <summary>
        /// Disconnect with AMDeviceStopSession, return 0 pass.
        /// </summary>
        public int DeviceStopSession()
        {
            int cmdReply = AppleMobileDeviceAPI.AMDeviceStopSession(DeviceHandle);

            // This reply is only logged. The flag below is cleared for every reply, so the next
            // AMDeviceStartSession always makes a new native start.
            if (cmdReply == -402653154)
            {
                LogMessager.WriteInfo("Session is inactive error!");
            }
            _isAMDeviceStartSession = false;
            return cmdReply;
        }

        /// <summary>
        /// Disconnect with AMDeviceDisconnect, return 0 pass.
        /// </summary>
        public int DeviceDisconnect()
        {
            int cmdReply = AppleMobileDeviceAPI.AMDeviceDisconnect(DeviceHandle);
            // If the disconnect fails, the flag stays true, and AMDeviceConnectOrCheck keeps
            // reporting success without reconnecting.
            if (cmdReply == AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                _isAMDeviceConnect = false;
            }
            return cmdReply;
        }

        /// <summary>
        /// 连接到设备
        /// </summary>
        private bool ConnectToDevice()
        {
            // The steps run in order: connect, confirm pairing, start the session, read the
            // interface type, then do the wired or wireless setup that reads values and opens AFC.
            bool retValue = false;
            IsConnecting = true;
            int cmdReply = AMDeviceConnectOrCheck();
            // When pairing is not confirmed, the session step here is skipped and the flow still
            // goes on to the interface check. On the wired path GetDeviceBaseData then starts the
            // session itself.
            if (DevicePaired())
            {
                cmdReply = AMDeviceStartSession();
                LogMessager.WriteDebug(string.Format("AMDeviceStartSession: {0}", cmdReply));
                if (!cmdReply.Equals(AppleMobileDeviceConstantV9.kAMDSuccess))
                {
                    // A failed session closes the session and the connection before returning
                    // false; ConnectResult is not set on this path.
                    cmdReply = DeviceStopSession();
                    cmdReply = DeviceDisconnect();
                    return false;
                }
            }
            _connectType = AppleMobileDeviceAPI.AMDeviceGetInterfaceType(DeviceHandle);
            LogMessager.WriteInfo(string.Format("Connect Type is {0}", _connectType));
            if (_connectType == (int)ConnType.Wireless)
            {
                if (IsSupportWifi)
                {
                    retValue = WirelessConn();
                }
                else
                {
                    // A wireless interface on a device without wifi support is closed here, and
                    // retValue stays false.
                    cmdReply = DeviceStopSession();
                    cmdReply = DeviceDisconnect();
                }
            }
            else
            {
                retValue = WiredConn(1);
            }
            LogMessager.WriteDebug(string.Format("Connect result is {0}", retValue));
            return retValue;
        }

        /// <summary>
        /// 验证是否已配对
        /// </summary>
        private bool DevicePaired()
        {
            // When AMDeviceIsPaired returns kAMDSuccess, AMDevicePair is called and its reply
            // decides the outcome: two groups of codes throw, any other nonzero code is stored in
            // ConnectResult, and the method returns false.
            int cmdReply = AppleMobileDeviceAPI.AMDeviceIsPaired(DeviceHandle);
            if (cmdReply == AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                cmdReply = AppleMobileDeviceAPI.AMDevicePair(DeviceHandle);
                LogMessager.WriteInfo(string.Format("AMDevicePair: {0}", cmdReply));
                if (cmdReply == -402653158)//未配对：未在手机上信任这台电脑. MacOS will show "A trust dialog should appear on your device. Click Trust to continue."
                {
                    // Clears IsInputPass and disconnects before throwing, so the caller receives
                    // the exception with the connection already closed.
                    IsInputPass = false;
                    //设置未信任后无法备份的状态
                    DeviceDisconnect();
                    ////客户要求：当设备启用锁密码时，启用苹果设备管理器要求用户连接设备时让用户输入密码解锁后正常连接
                    LogMessager.WriteInfo("Need Input Passcode.");
                    throw new IPhoneNeedInputPasscodeException();
                }
                else if (cmdReply == -402653174 || cmdReply == -402653147)
                {
                    IsInputPass = false;
                    DeviceDisconnect();
                    LogMessager.WriteInfo("iTunes Version not compatible ");
                    throw new DownloadNewtestiTunesException();
                }
                // Any other nonzero pairing reply returns false without disconnecting;
                // ConnectToDevice then skips the session and goes on to the interface check.
                if (cmdReply != AppleMobileDeviceConstantV9.kAMDSuccess)
                {
                    ConnectResult = cmdReply;
                    return false;
                }
            }

            // Validation runs whether or not AMDevicePair was called above, and its success is the
            // only path that returns true.
            cmdReply = AppleMobileDeviceAPI.AMDeviceValidatePairing(DeviceHandle);
            if (cmdReply != AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                // Unlike the other throwing branches, this passcode case leaves IsInputPass
                // unchanged before it disconnects and throws.
                if (cmdReply == -402653156)//锁密码
                {
                    //设置未信任后无法备份的状态
                    DeviceDisconnect();
                    ////客户要求：当设备启用锁密码时，启用苹果设备管理器要求用户连接设备时让用户输入密码解锁后正常连接
                    LogMessager.WriteInfo("Need Input Passcode.");
                    throw new IPhoneNeedInputPasscodeException();
                }
                else if (cmdReply == -402653174 || cmdReply == -402653147)
                {
                    IsInputPass = false;
                    DeviceDisconnect();
                    LogMessager.WriteInfo("iTunes Version not compatible ");
                    throw new DownloadNewtestiTunesException();
                }
                else
                {
                    // Any other validation code is only logged and makes the method return false,
                    // and the connection stays open.
                    LogMessager.WriteInfo(string.Format("AMDeviceValidatePairing Is Failed, AMDeviceValidatePairing: {0}", cmdReply));
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        public void RefreshBatteryCurrentCapacity()
        {
            // Opens no connection or session of its own; it reads the value through whatever
            // session is already active and overwrites the BatteryCurrentCapacity entry.
            if (DeviceHandle != IntPtr.Zero)
            {
                string batteryCapacity = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle,
                    "com.apple.mobile.battery", "BatteryCurrentCapacity");
                FillDictionary("BatteryCurrentCapacity", batteryCapacity);
            }
        }

        /// <summary>
        /// 获取设备的基础信息
        /// </summary>
        private void GetDeviceBaseInfo()
        {
            // Called from GetDeviceBaseData after its session starts and from WirelessConn. Each
            // value read here is upserted into _dic through FillDictionary.
            string deviceName = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "DeviceName");
            if (!string.IsNullOrEmpty(deviceName))
            {
                // Embedded NUL characters are stripped from the text values before they are
                // stored.
                deviceName = deviceName.Replace("\0", "");
            }
            FillDictionary("DeviceName", deviceName);

            // An empty serial number is logged and still stored, so the SerialNumber entry can
            // hold null or "".
            _serialNumber = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "SerialNumber");
            if (string.IsNullOrEmpty(_serialNumber))
            {
                LogMessager.WriteInfo("Get DeviceBase Info Error. SerialNumber:" + _serialNumber);
            }
            else
            {
                _serialNumber = _serialNumber.Replace("\0", "");
            }
            FillDictionary("SerialNumber", _serialNumber);


            string deviceClass = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "DeviceClass");
            if (!string.IsNullOrEmpty(deviceClass))
            {
                deviceClass = deviceClass.Replace("\0", "");
            }
            FillDictionary("DeviceClass", deviceClass);

            string productVersion = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "ProductVersion");
            FillDictionary("ProductVersion", productVersion);
            // Device_VERSION is parsed from this ProductVersion text; WiredConn compares it to
            // pick the probe method and the AFC method.
            Device_VERSION = GetDeviceVersion(productVersion);
            // The identifier from AMDeviceCopyDeviceIdentifier is used first; when it converts to
            // null or empty, the UniqueDeviceID value is read instead.
            var uuid = AppleMobileDeviceAPI.AMDeviceCopyDeviceIdentifier(DeviceHandle);
            _uuid = AppleMobileDeviceAPI.CFStringRefToString(uuid);
            if (string.IsNullOrEmpty(_uuid))
            {
                _uuid = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "UniqueDeviceID");
            }
            LogMessager.WriteInfo("Device UUID:" + _uuid);
            _firmwareVersion = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "FirmwareVersion");
            _productVersion = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "ProductVersion");

            string batteryCapacity = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle,
                "com.apple.mobile.battery", "BatteryCurrentCapacity");
            FillDictionary("BatteryCurrentCapacity", batteryCapacity);

            string totalDataAvailable = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle,
                "com.apple.disk_usage", "TotalDataAvailable");
            FillDictionary("TotalDataAvailable", totalDataAvailable);

            string totalDiskCapacity = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle,
                "com.apple.disk_usage", "TotalDiskCapacity");
            FillDictionary("TotalDiskCapacity", totalDiskCapacity);

            // A device that returns no ProductType (it went away during the reads) gives null.
            string productType = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "ProductType")?.Replace("\0", "");
            FillDictionary("ProductType", productType);
            string storefront = AppleMobileDeviceAPI.AMDeviceCopyValueStr(DeviceHandle,
                "com.apple.mobile.iTunes.store", "Storefront");

            // The family is set last. Its default branch looks for HardwareModel in _dic, a key
            // this method never writes, so that entry must already be in the dictionary.
            GetDeviceFamily(productType);
        }

        /// <summary>
        /// 设置设备类型枚举
        /// </summary>
        /// <param name="_productType">设备型号</param>
        private void GetDeviceFamily(string _productType)
        {
            // The switch matches exact ProductType strings. A null productType matches no case and
            // falls to the default branch, as an unlisted model does.
            switch (_productType)
            {
                case "iPod1,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_1;
                    break;
                case "iPod2,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_2;
                    break;
                case "iPod3,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_3;
                    break;
                case "iPod4,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_4;
                    break;
                case "iPod5,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_5;
                    break;
                case "iPod7,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_6;
                    break;
                case "iPod9,1":
                    DeviceFamily = Enum.IPodFamily.iPod_Touch_7;
                    break;
                case "iPhone1,1":
                    DeviceFamily = Enum.IPodFamily.iPhone;
                    break;
                case "iPhone1,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_3G;
                    break;
                case "iPhone2,1":
                    DeviceFamily = Enum.IPodFamily.iPhone_3GS;
                    break;
                case "iPhone3,1":
                case "iPhone3,2":
                case "iPhone3,3":
                    DeviceFamily = Enum.IPodFamily.iPhone_4;
                    break;
                case "iPhone4,1":
                    DeviceFamily = Enum.IPodFamily.iPhone_4S;
                    break;
                case "iPhone5,1":
                case "iPhone5,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_5;
                    break;
                case "iPhone5,3":
                case "iPhone5,4":
                    DeviceFamily = Enum.IPodFamily.iPhone_5C;
                    break;
                case "iPhone6,1":
                case "iPhone6,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_5S;
                    break;
                case "iPhone7,1":
                    DeviceFamily = Enum.IPodFamily.iPhone_6_Plus;
                    break;
                case "iPhone7,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_6;
                    break;
                case "iPhone8,1":
                    DeviceFamily = Enum.IPodFamily.iPhone_6S;
                    break;
                case "iPhone8,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_6S_Plus;
                    break;
                case "iPhone8,4":
                    DeviceFamily = Enum.IPodFamily.iPhone_SE;
                    break;
                case "iPhone9,1":
                case "iPhone9,3":
                    DeviceFamily = Enum.IPodFamily.iPhone_7;
                    break;
                case "iPhone9,2":
                case "iPhone9,4":
                    DeviceFamily = Enum.IPodFamily.iPhone_7_Plus;
                    break;
                case "iPhone10,1":
                case "iPhone10,4":
                    DeviceFamily = Enum.IPodFamily.iPhone_8;
                    break;
                case "iPhone10,2":
                case "iPhone10,5":
                    DeviceFamily = Enum.IPodFamily.iPhone_8_Plus;
                    break;
                case "iPhone10,3":
                case "iPhone10,6":
                    DeviceFamily = Enum.IPodFamily.iPhone_X;
                    break;
                case "iPhone11,8":
                    DeviceFamily = Enum.IPodFamily.iPhone_XR;
                    break;
                case "iPhone11,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_XS;
                    break;
                case "iPhone11,4":
                case "iPhone11,6":
                    DeviceFamily = Enum.IPodFamily.iPhone_XS_Max;
                    break;
                case "iPhone12,1":
                    DeviceFamily = Enum.IPodFamily.iPhone_11;
                    break;
                case "iPhone12,3":
                    DeviceFamily = Enum.IPodFamily.iPhone_11_Pro;
                    break;
                case "iPhone12,5":
                    DeviceFamily = Enum.IPodFamily.iPhone_11_Pro_Max;
                    break;
                case "iPhone12,8":
                    DeviceFamily = Enum.IPodFamily.iPhone_SE_GEN2;
                    break;
                case "iPhone13,1":
                    DeviceFamily = Enum.IPodFamily.iPhone_12_Mini;
                    break;
                case "iPhone13,2":
                    DeviceFamily = Enum.IPodFamily.iPhone_12;
                    break;
                case "iPhone13,3":
                    DeviceFamily = Enum.IPodFamily.iPhone_12_Pro;
                    break;
                case "iPhone13,4":
                    DeviceFamily = Enum.IPodFamily.iPhone_12_Pro_Max;
                    break;
                case "iPad1,1":
                    DeviceFamily = Enum.IPodFamily.iPad_1;
                    break;
                case "iPad2,1":
                case "iPad2,2":
                case "iPad2,3":
                case "iPad2,4":
                    DeviceFamily = Enum.IPodFamily.iPad_2;
                    break;
                case "iPad3,1":
                case "iPad3,2":
                case "iPad3,3":
                    DeviceFamily = Enum.IPodFamily.The_New_iPad;
                    break;
                case "iPad3,4":
                    DeviceFamily = Enum.IPodFamily.iPad_4;
                    break;
                case "iPad4,1":
                case "iPad4,2":
                    DeviceFamily = Enum.IPodFamily.iPad_Air;
                    break;
                case "iPad5,3":
                case "iPad5,4":
                    DeviceFamily = Enum.IPodFamily.iPad_Air2;
                    break;
                case "iPad6,11":
                case "iPad6,12":
                    DeviceFamily = Enum.IPodFamily.iPad_5;
                    break;
                case "iPad2,5":
                case "iPad2,6":
                case "iPad2,7":
                    DeviceFamily = Enum.IPodFamily.iPad_mini;
                    break;
                case "iPad4,4":
                case "iPad4,5":
                    DeviceFamily = Enum.IPodFamily.iPad_mini_2;
                    break;
                case "iPad4,7":
                case "iPad4,8":
                case "iPad4,9":
                    DeviceFamily = Enum.IPodFamily.iPad_mini_3;
                    break;
                case "iPad5,1":
                case "iPad5,2":
                    DeviceFamily = Enum.IPodFamily.iPad_mini_4;
                    break;
                case "iPad6,3":
                case "iPad6,4":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_9_7_GEN1;
                    break;
                case "iPad6,7":
                case "iPad6,8":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_12_9_GEN1;
                    break;
                case "iPad7,1":
                case "iPad7,2":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_12_9_GEN2;
                    break;
                case "iPad7,3":
                case "iPad7,4":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_10_5_GEN2;
                    break;
                case "iPad8,1":
                case "iPad8,2":
                case "iPad8,3":
                case "iPad8,4":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_11_GEN3;
                    break;
                case "iPad8,5":
                case "iPad8,6":
                case "iPad8,7":
                case "iPad8,8":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_12_9_GEN3;
                    break;
                case "iPad8,9":
                case "iPad8,10":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_11_GEN2;
                    break;
                case "iPad8,11":
                case "iPad8,12":
                    DeviceFamily = Enum.IPodFamily.iPad_Pro_12_9_GEN4;
                    break;

                case "iPad11,1":
                case "iPad11,2":
                    DeviceFamily = Enum.IPodFamily.iPad_mini_5;
                    break;

                case "iPad11,3":
                case "iPad11,4":
                    DeviceFamily = Enum.IPodFamily.iPad_Air3;
                    break;

                case "iPad13,1":
                case "iPad13,2":
                    DeviceFamily = Enum.IPodFamily.iPad_Air4;
                    break;

                case "iPad7,5":
                case "iPad7,6":
                    DeviceFamily = Enum.IPodFamily.iPad_6;
                    break;

                case "iPad7,11":
                case "iPad7,12":
                    DeviceFamily = Enum.IPodFamily.iPad_7;
                    break;
                case "iPad11,6":
                case "iPad11,7":
                    DeviceFamily = Enum.IPodFamily.iPad_8;
                    break;
                // Used for any model string not listed. Only the HardwareModel values "n61ap" and
                // "n56ap" map to a family here; anything else, or a missing key, gives Unknown.
                default:
                    if (_dic != null && _dic.ContainsKey("HardwareModel"))
                    {
                        // A null HardwareModel value is treated as empty and so ends as Unknown.
                        string hardwareModel = _dic["HardwareModel"] != null ? _dic["HardwareModel"] : string.Empty;
                        if (hardwareModel == "n61ap")
                        {
                            DeviceFamily = Enum.IPodFamily.iPhone_6;
                        }
                        else if (hardwareModel == "n56ap")
                        {
                            DeviceFamily = Enum.IPodFamily.iPhone_6_Plus;
                        }
                        else
                        {
                            DeviceFamily = Enum.IPodFamily.Unknown;
                        }
                    }
                    else
                    {
                        DeviceFamily = Enum.IPodFamily.Unknown;
                    }
                    break;
            }
        }

        /// <summary>
        /// 获取设备备份是否加密
        /// </summary>
        public bool GetDeviceBackUpEncryption()
        {
            // Uses the cached connect and session helpers and leaves both open. Unlike
            // CheckDeviceBackupIsEncrypted it does not update isBackupEncrypt.
            bool retValue = false;
            if (AMDeviceConnectOrCheck() == 0)
            {
                if (AMDeviceStartSession() == 0)
                {
                    string plistStr = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle,
                                       "com.apple.mobile.backup", "WillEncrypt");
                    if (!string.IsNullOrEmpty(plistStr))
                    {
                        if (plistStr == "1")
                        {
                            retValue = true;
                        }
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// 再次获取设备属性
        /// </summary>
        public Dictionary<string, string> OnceAgainDeviceProperty()
        {
            // Opens no session of its own. The result always holds the four keys BuildVersion,
            // ICCID, IMEI and TargetIdentifier, because each read has its own try block and a
            // failed read stores "".
            Dictionary<string, string> dic = new Dictionary<string, string>();
            //BuildVersion
            string buildVersion = "";
            try
            {
                buildVersion = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "BuildVersion");
            }
            catch
            {
                LogMessager.WriteInfo("Read device buildversion is error.");
                buildVersion = "";
            }

            dic.Add("BuildVersion", buildVersion);

            //获取当前设备中是否安装sim卡
            string iccid = "";
            try
            {
                //获取ICCID值
                iccid = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "IntegratedCircuitCardIdentity");
            }
            catch
            {
                LogMessager.WriteInfo("Read device ICCID is error.");
                iccid = "";
            }

            dic.Add("ICCID", iccid);

            //获取设备IMEI
            string imei = "";
            try
            {
                imei = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "InternationalMobileEquipmentIdentity");
            }
            catch
            {
                LogMessager.WriteInfo("Read device IMEI is error.");
                imei = "";
            }

            dic.Add("IMEI", imei);

            string udid = "";
            try
            {
                udid = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "UniqueDeviceID");
            }
            catch
            {
                LogMessager.WriteInfo("Read device uniqueID is error.");
                udid = "";
            }
            // The UniqueDeviceID value is stored under the key "TargetIdentifier", not under its
            // own name.
            dic.Add("TargetIdentifier", udid);

            return dic;
        }

        public bool IsOpenFindMyDevice()
        {
            bool retValue = false;
            if (AMDeviceConnectOrCheck() == 0)
            {
                if (AMDeviceStartSession() == 0)
                {
                    // Reads IsAssociated from the "com.apple.fmip" domain; a null or empty value
                    // leaves the result false.
                    string findMyStatus = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, "com.apple.fmip", "IsAssociated");
                    if (!string.IsNullOrEmpty(findMyStatus))
                    {
                        bool isNumeric = false;
                        char[] vals = findMyStatus.ToCharArray();
                        if (vals != null && vals.Count() > 0)
                        {
                            // Each character overwrites the flag, so the check ends with the
                            // result for the last character. "1" passes and converts to 1, giving
                            // true; "0" gives false; "true" ends in a letter and leaves the result
                            // false.
                            foreach (char i in vals)
                            {
                                if (Char.IsNumber(i))
                                {
                                    isNumeric = true;
                                }
                                else
                                {
                                    isNumeric = false;
                                }
                            }
                        }
                        if (isNumeric)
                        {
                            // Any nonzero integer converts to true through Convert.ToBoolean.
                            if (Convert.ToBoolean(Convert.ToInt32(findMyStatus)))
                            {
                                retValue = true;
                            }
                            else
                            {
                                retValue = false;
                            }
                        }
                    }
                }
            }
            return retValue;
        }

        public Dictionary<string, object> GetiTunesSettings()
        {
            // Returns null when the connect or the session fails, or when the parsed plist is not
            // a Dictionary<string, object>.
            Dictionary<string, object> dic = null;
            if (AMDeviceConnectOrCheck() == 0)
            {
                if (AMDeviceStartSession() == 0)
                {
                    IntPtr iTunesSettings = AppleMobileDeviceAPI.getiTunesSetting(DeviceHandle, "com.apple.iTunes");
                    // The settings object is serialised to XML plist data so that the managed
                    // PListReadWrite reader can parse it.
                    IntPtr data = AppleMobileDeviceAPI.CFPropertyListCreateXMLData(IntPtr.Zero, iTunesSettings);
                    int xmlLength = 0;
                    IntPtr xmlDataPtr = IntPtr.Zero;
                    if (data != IntPtr.Zero)
                    {
                        xmlLength = AppleMobileDeviceAPI.CFDataGetLength(data);
                        xmlDataPtr = AppleMobileDeviceAPI.CFDataGetBytePtr(data);
                    }
                    // When no XML data came back, the array has length 0 and that empty array is
                    // still passed to readPlist.
                    byte[] bytes = new byte[xmlLength];
                    if (xmlDataPtr != IntPtr.Zero)
                    {
                        // The native bytes are copied one at a time with Marshal.ReadByte into the
                        // managed array.
                        for (int i = 0; i < xmlLength; i++)
                        {
                            bytes[i] = Marshal.ReadByte(xmlDataPtr, i);
                        }
                    }
                    object plist = PlistLib.PListReadWrite.readPlist(bytes);
                    if (plist != null)
                    {
                        dic = plist as Dictionary<string, object>;
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// 构建Data格式数据
        /// </summary>
        public byte[] CreateCFData(byte[] databyte)
        {
            byte[] newbyte = null;
            // databyte must be non-null because its Length is read. The bytes pass through a
            // native CFData and are copied back, and the method returns null when CFDataCreate
            // gives IntPtr.Zero.
            var cfData = AppleMobileDeviceAPI.CFDataCreate(IntPtr.Zero, databyte, (uint)databyte.Length);
            if (cfData != IntPtr.Zero)
            {
                IntPtr dataPtr = AppleMobileDeviceAPI.CFDataGetBytePtr(cfData);
                int dataLength = AppleMobileDeviceAPI.CFDataGetLength(cfData);
                newbyte = new byte[dataLength];
                if (dataPtr != IntPtr.Zero)
                {
                    for (int i = 0; i < dataLength; i++)
                    {
                        newbyte[i] = Marshal.ReadByte(dataPtr, i);
                    }
                }
            }
            return newbyte;
        }

        public byte[] FormatPlistToXMLData(byte[] databyte)
        {
            byte[] newbyte = null;
            // Null or empty input returns null without calling any native code.
            if (databyte != null)
            {
                if (databyte.Length > 0)
                {
                    var cfData = AppleMobileDeviceAPI.CFDataCreate(IntPtr.Zero, databyte, (uint)databyte.Length);
                    if (cfData != IntPtr.Zero)
                    {

                        char[] errs = new char[1000];
                        // CFPropertyListCreateWithData parses the bytes in any plist format; the
                        // 1000-character buffer receives error output.
                        var propertyList = AppleMobileDeviceAPI.CFPropertyListCreateWithData(IntPtr.Zero, cfData, 0, IntPtr.Zero, errs);

                        // The parsed property list is written out again as XML plist data, so the
                        // returned bytes are the XML form of the input. If
                        // CFPropertyListCreateXMLData gives IntPtr.Zero, the method returns null.
                        IntPtr data = AppleMobileDeviceAPI.CFPropertyListCreateXMLData(IntPtr.Zero, propertyList);
                        if (data != IntPtr.Zero)
                        {
                            int xmlLength = AppleMobileDeviceAPI.CFDataGetLength(data);
                            IntPtr xmlDataPtr = AppleMobileDeviceAPI.CFDataGetBytePtr(data);
                            newbyte = new byte[xmlLength];
                            if (xmlDataPtr != IntPtr.Zero)
                            {
                                for (int i = 0; i < xmlLength; i++)
                                {
                                    newbyte[i] = Marshal.ReadByte(xmlDataPtr, i);
                                }
                            }
                        }
                    }
                }
            }
            return newbyte;
        }


        /// <summary>
        /// 添加数据（如果Key已存在则直接替换，不存在则添加）
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        private void FillDictionary(string key, string value)
        {
            // Upserts the pair: an existing key is overwritten, a new key is added. _dic must be
            // non-null, which the IPhoneProperty setter does not enforce.
            if (_dic.ContainsKey(key))
            {
                _dic[key] = value;
            }
            else
            {
                _dic.Add(key, value);
            }
        }

        private void OnDeviceNotification(IntPtr str, IntPtr user)
        {
            // Native callback from the notification listener. Only the sync-cancel notification
            // raises SyncCancelled, and every other notification is ignored.
            string notificationString = AppleMobileDeviceAPI.CFStringRefToStringA(str);

            if (notificationString == "com.apple.itunes-client.syncCancelRequest")
            {
                if (SyncCancelled != null)
                {
                    SyncCancelled(this, null);
                }
            }
        }

        #region "推送工作相关API"

        /// <summary>
        /// 检测设备是否需要输入密码
        /// </summary>
        public bool IsCheckInputPass()
        {
            bool flag = false;

            // Starts at 1, a nonzero value, so a connect that throws counts as a failed connect
            // and skips the session check.
            int conn = 1;
            try
            {
                conn = AMDeviceConnectOrCheck();
            }
            catch (Exception ex)
            {
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Debug);
            }
            if (conn == AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                try
                {
                    int number = AMDeviceStartSession();
                    if (number == AppleMobileDeviceConstantV9.kAMDSuccess)
                    {
                        // Reads PasswordProtected with an empty domain string; a null or empty
                        // reply leaves the result false.
                        string state = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, "", "PasswordProtected");
                        if (!string.IsNullOrEmpty(state))
                        {
                            try
                            {
                                //state = 1 为需要输入密码，state = 0 为无需输入密码
                                if (state == "1")
                                {
                                    flag = true;
                                }
                                else
                                {
                                    flag = false;
                                }
                            }
                            catch (Exception)
                            {
                                flag = false;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Debug);
                }
            }
            return flag;
        }

        #region "OpenAFCService" 使用afc2 or afc

        public bool IsInputPass
        {
            get { return _isInputPass; }
            set { _isInputPass = value; }
        }

        public bool IsAMDeviceConnect
        {
            get { return _isAMDeviceConnect; }
            set { _isAMDeviceConnect = value; }
        }

        public bool IsAMDeviceStartSession
        {
            get { return _isAMDeviceStartSession; }
            set { _isAMDeviceStartSession = value; }
        }

        private bool WiredConn(int AfcStartService)
        {
            // GetDeviceBaseData starts the session and fills _dic and the version. If it fails,
            // the connect ends here with ConnectResult 0.
            bool success = GetDeviceBaseData();

            if (!success)
            {
                ConnectResult = 0;
                IsConnected = false;
                IsConnecting = false;
                return success;
            }

            try
            {
                int ret = 0;
                long soketid = 0;
                IntPtr service = IntPtr.Zero;
                // Only the major numbers are compared. For example "12.4.1" has major 12, which is
                // below 13, so it uses the plain StartService probe; 13.x and newer use the secure
                // start.
                if (Device_VERSION.Major < new Version("13.0.0").Major)
                {
                    // "com.apple.mobilesync" is started only as a probe. The connection made here
                    // is invalidated and released just below, and only ret is used afterwards.
                    ret = AppleMobileDeviceAPI.AMDeviceStartService(DeviceHandle, "com.apple.mobilesync", ref service, IntPtr.Zero);
                    if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
                    {
                        soketid = AppleMobileDeviceAPI.AMDServiceConnectionCreateEx(service, IntPtr.Zero, IntPtr.Zero);
                    }
                }
                else
                {
                    ret = AppleMobileDeviceAPI.AMDeviceSecureStartServiceEx(DeviceHandle, "com.apple.mobilesync", IntPtr.Zero, ref soketid);
                    if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
                    {
                        AppleMobileDeviceAPI.AMDServiceConnectionGetSecureIOContextEx(soketid);
                    }
                }

                LogMessager.WriteInfo("The device is not initialized? Result: " + ret);
                // Invalidates the probe connection and releases it only when the invalidate
                // returns 0.
                if (soketid > 0)
                {
                    int result;
                    if (Environment.Is64BitProcess)
                        result = AppleMobileDeviceAPI.AMDServiceConnectionInvalidateEx(soketid);
                    else
                        result = AppleMobileDeviceAPI.AMDServiceConnectionInvalidateEx(soketid);
                    if (result == 0&&soketid>0)
                        AppleMobileDeviceAPI.CFReleaseEx(soketid);
                }

                // Only these two probe codes stop the connect, storing the code in ConnectResult.
                // Other probe failures and any exception are logged, and the connect goes on.
                if (ret == -402653139 ||
                ret == -402653091)
                {
                    success = false;
                    ConnectResult = ret;
                    return success;
                }
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("Check device initialized state error: " + ex.Message);
            }

            // The notification proxy's return value is not checked, so a failure to start it does
            // not stop the wired connect.
            OpenNotificationProxy();
            // The full version is compared here. For example 12.3.1 is below 12.4 and opens AFC
            // through OpenAfcStartService; 12.4 and newer use the secure context path.
            if (Device_VERSION < new Version("12.4"))
            {
                success = OpenAfcStartService() == 0;
            }
            else
            {
                success = OpenAFCServiceSetSecureContext();
            }
            //若果服务为com.apple.afc2，则必须为越狱的设备 

            if (!success)
            {
                ConnectResult = 0;
                IsConnected = false;
                IsConnecting = false;
                return success;
            }

            // 10000 marks a completed wired connect; the failure paths above set 0 or a native
            // code.
            ConnectResult = 10000;
            IsConnected = true;
            IsConnecting = false;
            return true;
        }

        private Version GetDeviceVersion(string version)
        {
            // Version.TryParse overwrites this starting value and sets it to null when parsing
            // fails. 1.0.0 is returned only if the dictionary lookup above throws before the parse
            // runs.
            Version Device_VERSION = new Version("1.0.0");
            try
            {
                var productverson = _dic["ProductVersion"];
                Version.TryParse(version, out Device_VERSION);
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("Get device version is exception:" + ex.Message);
            }
            return Device_VERSION;
        }

        public Version Device_VERSION;


        public bool GetDeviceBaseData()
        {
            // Starts (or reuses) the session before reading values. On failure the session and the
            // connection are closed, and one driver-version code throws
            // MobileDriverVersionTooLowException instead of returning false.
            int ret = AMDeviceStartSession();
            if (ret != 0)
            {
                ConnectResult = ret;
                LogMessager.WriteInfo(string.Format("AMDeviceStartSession Is Failed, AMDeviceStartSession: {0}", ret));
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                if (ConnectResult == -402653165)
                {
                    throw new MobileDriverVersionTooLowException();
                }
                return false;
            }
            // Values are read only after the session is confirmed; this call fills _dic, the
            // identifier fields and Device_VERSION.
            GetDeviceBaseInfo();
            if (ret != 0)
            {
                ConnectResult = ret;
                LogMessager.WriteInfo("AMDeviceStopSession is error. ret:" + ret);
                return false;
            }
            return true;
        }

        private bool OpenAFCService(ref long afc_socket_port, ref long soketid, ref int secureContext)
        {
            // Uses the same session failure handling as GetDeviceBaseData: it stores the code,
            // closes the session and connection, and throws for the driver-version code.
            int ret = AMDeviceStartSession();

            if (ret != 0)
            {
                ConnectResult = ret;
                LogMessager.WriteInfo(string.Format("[{0}] [{1}] Failed, {1}: {2}", "OpenAFCService", "AMDeviceStartSession", ret));
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                if (ConnectResult == -402653165)
                {
                    throw new MobileDriverVersionTooLowException();
                }
                return false;
            }

            // Starts "com.apple.afc" or "com.apple.afc2" according to _access, writing the service
            // connection id into the caller's soketid.
            ret = StartSecureAFCService(ref soketid);

            if (ret != 0)
            {
                LogMessager.WriteInfo(string.Format("OpenAfcStartService ret: {0}", ret));
                // For this code IsInputPass is set to true, the opposite of the pairing path. The
                // session and connection are then closed before IPhoneNeedInputPasscodeException
                // is thrown.
                if (ret == -402653158)
                {
                    IsInputPass = true;
                    LogMessager.WriteInfo("Need Input Passcode.");
                    ret = DeviceStopSession();
                    ret = DeviceDisconnect();
                    throw new IPhoneNeedInputPasscodeException();
                }
                else
                {
                    LogMessager.WriteInfo("Open afc service is error.");
                    ret = DeviceStopSession();
                    ret = DeviceDisconnect();
                    ConnectResult = ret;
                    return false;
                }
            }

            // The socket for the AFC connection comes from the service connection; a socket of 0
            // closes the session and connection and returns false.
            afc_socket_port = AppleMobileDeviceAPI.AMDServiceConnectionGetSocketEx(soketid);
            if (afc_socket_port == 0)
            {
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 打开手机端App通知
        /// </summary>
        private bool OpenNotificationProxy()
        {
            // Uses the same session-start handling as the other openers, including the
            // driver-version exception.
            int ret = AMDeviceStartSession();

            if (ret != 0)
            {
                ConnectResult = ret;
                LogMessager.WriteInfo(string.Format("AMDeviceStartSession Is Failed, AMDeviceStartSession: {0}", ret));
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                if (ConnectResult == -402653165)
                {
                    throw new MobileDriverVersionTooLowException();
                }
                return false;
            }

            long soketid = 0;
            // The notification proxy is started with the secure service call, and its secure IO
            // context is requested whatever the start reply was.
            ret = AppleMobileDeviceAPI.AMDeviceSecureStartServiceEx(DeviceHandle, "com.apple.mobile.notification_proxy", IntPtr.Zero, ref soketid);
            LogMessager.WriteDebug(string.Format("StartService (Notifications): {0}", ret));
            AppleMobileDeviceAPI.AMDServiceConnectionGetSecureIOContextEx(soketid);
            if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                // The listener runs only when the proxy started; a failed listen is only logged.
                DeviceHandleEventSink = new DeviceEventSink(OnDeviceNotification);
                if (AppleMobileDeviceAPI.AMDListenForNotificationsEx(soketid, DeviceHandleEventSink, IntPtr.Zero) != 0)
                {
                    LogMessager.WriteDebug(string.Format("AMDListenForNotifications is error. AMDListenForNotifications: {0}", ret));
                }
            }
            else
            {
                LogMessager.WriteDebug(string.Format("AMDObserveNotification is error. AMDObserveNotification: {0}", ret));
            }
            // Returns true whenever the session started, whether or not the proxy or the listener
            // came up.
            return true;
        }

        private bool OpenAFCServiceSetSecureContext()
        {
            long afc_socket_port = 0;
            int secureContext = 0;
            // The service connection id is written into the soketid field and read again below for
            // the secure IO context.
            bool success = OpenAFCService(ref afc_socket_port, ref soketid, ref secureContext);
            if (!success)
            {
                return success;
            }

            // The socket number is wrapped in an IntPtr for AFCConnectionOpen, which writes the
            // resulting AFC connection into _afcHandle.
            int result = AppleMobileDeviceAPI.AFCConnectionOpen(new IntPtr(afc_socket_port), 0, ref _afcHandle);
            _originhandle = _afcHandle;
            LogMessager.WriteDebug(string.Format("AMDeviceStartSecureService AFCConnectionOpen: {0}", result));
            if (result != 0)
            {
                result = DeviceStopSession();
                result = DeviceDisconnect();
                return false;
            }

            secureContext = (int)AppleMobileDeviceAPI.AMDServiceConnectionGetSecureIOContextEx(soketid);

            // This failure path, like the AFCConnectionOpen failure above, closes the session and
            // the connection.
            if (secureContext < 0)
            {
                result = DeviceStopSession();
                result = DeviceDisconnect();
                return false;
            }

            // Applies the secure context to the open AFC handle; the method returns true whatever
            // this call replies.
            result = AppleMobileDeviceAPI.AFCConnectionSetSecureContext(_afcHandle, secureContext);

            return true;
        }

        private int OpenAfcStartService()
        {
            // Returns an int, where 0 means success, instead of a bool; WiredConn compares the
            // result with 0.
            int ret = AMDeviceStartSession();

            if (ret != 0)
            {
                ConnectResult = ret;
                LogMessager.WriteInfo(string.Format("AMDeviceStartSession Is Failed, AMDeviceStartSession: {0}", ret));
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                if (ConnectResult == -402653165)
                {
                    throw new MobileDriverVersionTooLowException();
                }
                return ConnectResult;
            }

            // Standard starts plain AFC and RootIfAvailable starts "com.apple.afc2". A failed afc2
            // start is logged and does not fall back to plain AFC here.
            if (_access == FileSystemAccess.Standard)
            {
                #region 适配非越狱机
                // The service handle is written into _afcHandle. AFCConnectionOpen below reads it
                // and then replaces it with the AFC connection handle.
                ret = AppleMobileDeviceAPI.AMDeviceStartService(DeviceHandle, "com.apple.afc", ref _afcHandle, IntPtr.Zero);
                if (ret != 0)
                {
                    // This code throws IPhoneNeedInputPasscodeException after clearing IsInputPass
                    // and closing the session and connection. Other codes are logged and returned
                    // through ConnectResult below.
                    if (ret == -402653158)
                    {
                        IsInputPass = false;
                        DeviceStopSession();
                        DeviceDisconnect();
                        LogMessager.WriteInfo("Need Input Passcode.");
                        throw new IPhoneNeedInputPasscodeException();
                    }
                    LogMessager.WriteDebug(string.Format("com.apple.afc AMDeviceStartService ret: {0}", ret));
                }
                #endregion
            }
            else if (_access == FileSystemAccess.RootIfAvailable)
            {
                #region 适配越狱机
                ret = AppleMobileDeviceAPI.AMDeviceStartService(DeviceHandle, "com.apple.afc2", ref _afcHandle, IntPtr.Zero);
                if (ret == AppleMobileDeviceConstantV9.kAMDSuccess)
                {
                    connectJailbreakedStatus = true;
                }
                else
                {
                    LogMessager.WriteDebug(string.Format("com.apple.afc2 AMDeviceStartService ret: {0}", ret));
                }
                #endregion
            }
            // Any failed service start returns its code through ConnectResult without trying to
            // open AFC.
            if (ret != AppleMobileDeviceConstantV9.kAMDSuccess)
            {
                ConnectResult = ret;
                return ret;
            }

            ret = AppleMobileDeviceAPI.AFCConnectionOpen(_afcHandle, 0, ref _afcHandle);
            _originhandle = _afcHandle;
            LogMessager.WriteDebug(string.Format("AMDeviceStartService AFCConnectionOpen: {0}", ret));
            return ret;
        }

        #endregion

        public void WaitForAFCRestart()
        {
            // Each round waits 4 seconds, probes the connect, session and AFC start, waits 2 more
            // seconds, and then calls itself again while Flag is still 0. This adds one stack
            // frame per round until the flag changes outside this method.
            Thread.Sleep(4000);
            if (asyncWait != null && asyncWait.Flag == 0)
            {
                int conn = this.AMDeviceConnectOrCheck();
                if (conn == 0)
                {
                    int number = this.AMDeviceStartSession();
                    if (number == 0)
                    {
                        long afcSocketId = 0;
                        // The AFC service connection started here is not kept: it is invalidated
                        // and released at once. The call only checks whether AFC can be started again.
                        this.StartSecureAFCService(ref afcSocketId);
                        if (afcSocketId > 0 && AppleMobileDeviceAPI.AMDServiceConnectionInvalidateEx(afcSocketId) == 0)
                            AppleMobileDeviceAPI.CFReleaseEx(afcSocketId);
                    }
                }
                System.Threading.Thread.Sleep(2000);
                if (asyncWait != null && asyncWait.Flag == 0)
                    this.WaitForAFCRestart();
            }
        }

        #endregion

        #region "wireless connect"

        private bool WirelessConn()
        {
            int ret = 0;
            // Reads the base values without starting a session here. It relies on the session that
            // ConnectToDevice started after the pairing check succeeded.
            GetDeviceBaseInfo();

            long afc_socket_port = 0;
            int secureContext = 0;
            // The secure AFC service connection is kept in the afc_soketid field, which the socket
            // and secure context reads below use.
            if (StartSecureAFCService(ref afc_soketid) != 0)
            {
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                return false;
            }

            afc_socket_port = AppleMobileDeviceAPI.AMDServiceConnectionGetSocketEx(afc_soketid);
            if (afc_socket_port == 0)
            {
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                return false;
            }

            // A negative secure context closes the session and connection and fails the wireless
            // connect.
            secureContext = (int)AppleMobileDeviceAPI.AMDServiceConnectionGetSecureIOContextEx(afc_soketid);
            if (secureContext < 0)
            {
                ret = DeviceStopSession();
                ret = DeviceDisconnect();
                return false;
            }

            // As on the wired secure path, the socket is wrapped in an IntPtr and _afcHandle
            // receives the AFC connection.
            int result = AppleMobileDeviceAPI.AFCConnectionOpen(new IntPtr(afc_socket_port), 0, ref _afcHandle);
            _originhandle = _afcHandle;
            LogMessager.WriteDebug(string.Format("AFCConnectionOpen: {0}", ret));

            if (result != 0)
            {
                return false;
            }

            // A failed secure-context call returns false with the AFC handle already open.
            ret = AppleMobileDeviceAPI.AFCConnectionSetSecureContext(_afcHandle, secureContext);
            if (ret != 0)
            {
                return false;
            }

            // The notification proxy stores the sink in the field so the delegate stays reachable
            // from managed code for as long as native code may call it.
            OpenNotificationProxy();
            if (ret != 0)
            {
                return false;
            }
            else
            {
                // Only this branch marks the device connected; ConnectResult is not set on the
                // wireless path.
                IsConnected = true;
                IsConnecting = false;
                return true;
            }

        }

        private int StartSecureAFCService(ref long soketid)
        {
            // RootIfAvailable tries only "com.apple.afc2" and returns its reply without trying
            // plain AFC; Standard uses "com.apple.afc".
            if (_access == FileSystemAccess.RootIfAvailable)
            {
                #region 适配越狱机
                int ret = AppleMobileDeviceAPI.AMDeviceSecureStartServiceEx(DeviceHandle, "com.apple.afc2", IntPtr.Zero, ref soketid);
                System.Diagnostics.Trace.WriteLine(string.Format("AMDeviceSecureStartService (AFC2): {0}", soketid), TraceCategory);
                if (ret == 0)
                {
                    connectJailbreakedStatus = true;
                }
                return ret;
                #endregion
            }
            else if (_access == FileSystemAccess.Standard || _access == FileSystemAccess.RootIfAvailable)
            {
                #region 适配非越狱机
                int ret = AppleMobileDeviceAPI.AMDeviceSecureStartServiceEx(DeviceHandle, "com.apple.afc", IntPtr.Zero, ref soketid);
                System.Diagnostics.Trace.WriteLine(string.Format("AMDeviceSecureStartService (AFC): {0}", soketid), TraceCategory);
                return ret;
                #endregion

            }
            else
            {
                // Any other access value returns 1, which callers treat as a failed start because
                // it is nonzero.
                return 1;
            }
        }

        public string GetDeviceUUID()
        {
            // Uses the cached connect and session and leaves them open. Any failure gives ""
            // instead of null.
            string retStr = "";
            if (this.AMDeviceConnectOrCheck() == 0)
            {
                if (AMDeviceStartSession() == 0)
                {
                    // A null value from the device gives "", as a failed connection or session does.
                    retStr = AppleMobileDeviceAPI.AMDeviceCopyValue(DeviceHandle, 0, "UniqueDeviceID") ?? "";
                }
            }
            return retStr;
        }

        internal void OnDisconnect()
        {
            // Marks the device disconnected before the native cleanup, then closes AFC,
            // disconnects the device and finally raises Disconnected.
            IsConnected = false;
            //设备断开时就会产生_afcHandle失效，可能会重复关闭
            if (_afcHandle != IntPtr.Zero)
            {
                AppleMobileDeviceAPI.AFCConnectionClose(_afcHandle);
                // Setting the handle to zero makes a second OnDisconnect skip the close.
                _afcHandle = IntPtr.Zero;
            }
            // DeviceDisconnect clears only the connect flag. _isAMDeviceStartSession stays set,
            // and a later AMDeviceStartSession resets it only when its SerialNumber probe comes
            // back empty.
            if (DeviceHandle != IntPtr.Zero)
            {
                DeviceDisconnect();
            }
            if (Disconnected != null)
            {
                Disconnected(this, null);
            }
        }

        #endregion

        #region 设备文件路径格式化操作

        /// <summary>
        /// Returns and replaces the same dictionary object held in _dic; setting it to null makes
        /// later FillDictionary calls throw.
        /// </summary>
        public Dictionary<string, string> IPhoneProperty
        {
            get { return _dic; }
            set { _dic = value; }
        }
        public IPhone JailbreakIPhone
        {
            get { return _jailbreakIPhone; }
            set { _jailbreakIPhone = value; }
        }
        /// <summary>
        /// Callers may swap the AFC handle. OnDisconnect closes whatever handle is stored here at
        /// that time.
        /// </summary>
        public IntPtr AFCHandle
        {
            get { return _afcHandle; }
            set { _afcHandle = value; }
        }
        public IntPtr AppAFCHandle
        {
            get { return _appafcHandle; }
            set { _appafcHandle = value; }
        }
        public bool IsAppAFCHandle
        {
            get { return _isAppAFCHandle; }
            set { _isAppAFCHandle = value; }
        }
        private IntPtr _afcHandle = IntPtr.Zero;
        private IntPtr _appafcHandle = IntPtr.Zero;
        private IntPtr _afcHandle2 = IntPtr.Zero;
        private IntPtr _notificationsHandle = IntPtr.Zero;
        public string ProductVersion { get { return _productVersion; } }
        public string DeviceId { get { return _uuid; } }
        public string SerialNumber { get { return _serialNumber; } }
        /// <summary>
        /// The property store filled by GetDeviceBaseInfo and RefreshBatteryCurrentCapacity and
        /// read by GetDeviceFamily and GetDeviceVersion.
        /// </summary>
        public Dictionary<string, string> _dic = new Dictionary<string, string>();

        /// <summary>
        /// 路径操作分割符
        /// </summary>
        private char[] path_separators = new char[] { '/' };

        public string FullPath(string path1, string path2)
        {
            // A null or empty part is treated as "/", so FullPath(null, null) returns "/".
            if (path1 == null || path1 == string.Empty) path1 = "/";
            if (path2 == null || path2 == string.Empty) path2 = "/";

            string[] arr;
            // An absolute path2 ignores path1. Otherwise the two parts are joined and a leading
            // slash is added when path1 has none.
            if (path2[0] == '/')
                arr = path2.Split(path_separators);
            else if (path1[0] == '/')
                arr = (path1 + "/" + path2).Split(path_separators);
            else
                arr = ("/" + path1 + "/" + path2).Split(path_separators);

            var des_arr = new string[arr.Length];

            int j = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                // ".." drops the last kept segment and does nothing at the root, so FullPath("/",
                // "../a") gives "/a"; "." and empty segments are skipped.
                if (arr[i] == "..")
                {
                    if (j > 0)
                        j--;
                }
                else if (arr[i] != "." && arr[i] != "")
                    des_arr[j++] = arr[i];
            }
            // Only the first j kept segments are joined. For example FullPath("var/mobile",
            // "./Media/../Books") splits into var, mobile, ., Media, .., Books and returns
            // "/var/mobile/Books".
            return "/" + String.Join("/", des_arr, 0, j);
        }

        internal static string StandardPathToIPhonePath(string path)
        {
            // Only swaps backslashes for slashes, and path must be non-null; ItemExists checks
            // this before calling it.
            return path.Replace("\\", "/");
        }
        /// <summary>
        /// 修改备份密码请求
        /// </summary>
        public int ChangeBackupPassword(string uuid, string oldP, string newP)
        {
            // AMSInitialize runs before every password change request, and the native result code
            // is returned after logging.
            AppleMobileDeviceAPI.AMSInitialize();
            LogLib.LogMessager.WriteInfo("ChangeBackupPassword method,uuid:" + uuid);
            int unicode = 0;
            int resultFrameWork = AppleMobileDeviceAPI.AMChangeBackupPassword(uuid, oldP, newP, unicode);
            LogLib.LogMessager.WriteInfo("ChangeBackupPassword result:" + resultFrameWork);
            if (resultFrameWork == 3 && unicode == -1)
            {
                resultFrameWork = 0;
            }
            return resultFrameWork;
        }

        public byte[] GetApplicationContent(bool IsAppData)
        {
            // Returns null when IsConnected is false, or when the cached connect or the session
            // fails; both failure paths close what they opened.
            if (!IsConnected)
            {
                return null;
            }
            if (AMDeviceConnectOrCheck() != 0)
            {
                DeviceDisconnect();
                return null;
            }
            if (AMDeviceStartSession() != 0)
            {
                DeviceStopSession();
                DeviceDisconnect();
                return null;
            }
            IntPtr options = IntPtr.Zero;
            // IsAppData asks for System applications using a one-entry dictionary. Otherwise it
            // asks for User applications with a ReturnAttributes list that limits which keys come
            // back.
            if (IsAppData)
            {
                IntPtr applicationkeyptr = AppleMobileDeviceAPI.StringToCFString("ApplicationType");
                IntPtr typekeyptr = AppleMobileDeviceAPI.StringToCFString("System");
                options = AppleMobileDeviceAPI.CFDictionaryCreate(IntPtr.Zero, ref applicationkeyptr, ref typekeyptr, 1, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                IntPtr applicationkeyptr = AppleMobileDeviceAPI.StringToCFString("ApplicationType");
                IntPtr applicationkeytype = AppleMobileDeviceAPI.StringToCFString("User");

                // CoreFoundation.dll is loaded so that the addresses of its exported dictionary
                // callback structures can be passed to CFDictionaryCreateMutable.
                int library = Win32ApiLib.DLLWrapper.LoadLibrary("CoreFoundation.dll");
                IntPtr ptrkCFTypeDictionaryKeyCallBacks = Win32ApiLib.DLLWrapper.GetFunctionAddress(library, "kCFTypeDictionaryKeyCallBacks");
                IntPtr ptrkCFTypeDictionaryValueCallBacks = Win32ApiLib.DLLWrapper.GetFunctionAddress(library, "kCFTypeDictionaryValueCallBacks");
                IntPtr ptrkCFBooleanTrue = Win32ApiLib.DLLWrapper.GetFunctionAddress(library, "kCFBooleanTrue");
                unsafe
                {
                    void* mutableDictRef = AppleMobileDeviceAPI.CFDictionaryCreateMutable(0, 0, ptrkCFTypeDictionaryKeyCallBacks, ptrkCFTypeDictionaryValueCallBacks);
                    AppleMobileDeviceAPI.CFDictionarySetValue(mutableDictRef, (void*)applicationkeyptr, (void*)applicationkeytype);
                    IntPtr[] fileKeysPtrs = new IntPtr[]
                        {
                            AppleMobileDeviceAPI.StringToCFString("CFBundleIdentifier"),
                            AppleMobileDeviceAPI.StringToCFString("CFBundleDisplayName"),
                            AppleMobileDeviceAPI.StringToCFString("CFBundleVersion"),
                            AppleMobileDeviceAPI.StringToCFString("CFBundleShortVersionString"),
                            AppleMobileDeviceAPI.StringToCFString("iTunesMetadata"),
                            AppleMobileDeviceAPI.StringToCFString("StaticDiskUsage"),
                            AppleMobileDeviceAPI.StringToCFString("CFBundleName"),
                            AppleMobileDeviceAPI.StringToCFString("MinimumOSVersion"),
                            AppleMobileDeviceAPI.StringToCFString("UIFileSharingEnabled"),
                            AppleMobileDeviceAPI.StringToCFString("DynamicDiskUsage"),
                            AppleMobileDeviceAPI.StringToCFString("StaticDiskUsage"),
                            AppleMobileDeviceAPI.StringToCFString("Entitlements"),
                            AppleMobileDeviceAPI.StringToCFString("SignerIdentity"),
                            AppleMobileDeviceAPI.StringToCFString("CFBundleDocumentTypes")
                        };
                    IntPtr valuesArr = IntPtr.Zero;
                    // The attribute names are wrapped in a CFArray and stored under
                    // "ReturnAttributes" in the options dictionary.
                    valuesArr = AppleMobileDeviceAPI.CFArrayCreate(IntPtr.Zero, fileKeysPtrs, fileKeysPtrs.Length, valuesArr);
                    AppleMobileDeviceAPI.CFDictionarySetValue(mutableDictRef, (void*)AppleMobileDeviceAPI.StringToCFString("ReturnAttributes"), (void*)valuesArr);

                    options = new IntPtr(mutableDictRef);

                }
            }
            IntPtr result = IntPtr.Zero;
            AppleMobileDeviceAPI.AMDeviceLookupApplications(DeviceHandle, options, ref result);
            // The lookup result is serialised as XML plist data; when no data comes back, an empty
            // array is returned.
            IntPtr data = AppleMobileDeviceAPI.CFPropertyListCreateXMLData(IntPtr.Zero, result);
            int xmlLength = 0;
            IntPtr xmlDataPtr = IntPtr.Zero;
            if (data != IntPtr.Zero)
            {
                xmlLength = AppleMobileDeviceAPI.CFDataGetLength(data);
                xmlDataPtr = AppleMobileDeviceAPI.CFDataGetBytePtr(data);
            }
            byte[] bytes = new byte[xmlLength];
            if (xmlDataPtr != IntPtr.Zero)
            {
                byte value;
                for (int i = 0; i < xmlLength; i++)
                {
                    value = Marshal.ReadByte(xmlDataPtr, i);
                    // Every NUL byte in the copied XML is replaced with a space (0x20), so the
                    // returned text holds no embedded NUL characters.
                    bytes[i] = value != 0x00 ? value : (byte)0x20;
                }
                GC.Collect();
            }

            return bytes;
        }


        /// <summary>
        /// Raised through OnEventFileOrDirectoryOpenFailed with the device and the native result
        /// code of the failed open; nothing happens when there are no subscribers.
        /// </summary>
        public event Action<IPhone, long> EventFileOrDirectoryOpenFailed;

        public void OnEventFileOrDirectoryOpenFailed(long resultCode)
        {
            if (EventFileOrDirectoryOpenFailed != null)
            {
                EventFileOrDirectoryOpenFailed(this, resultCode);
            }
        }

        public event Func<Stream, Stream> EventConvertFile;

        #endregion

        #endregion
    }
}

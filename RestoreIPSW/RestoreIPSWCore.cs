/*
 * Drives a firmware restore of a restorable device through native calls and turns the native
 * callback's property-list payloads into progress events. AMRestoreIPSWToDevice builds an options
 * dictionary, records the device, bundle path and erase flag in static fields, and starts the
 * native restore with AMRestoreCallBackHandler as its callback. Each callback converts its
 * CFDictionary to a managed dictionary via XML, records an "Operation:Progress" entry and raises
 * RestoreIPSWProgressEvent. A payload that cannot be converted marks the end of an attempt, and
 * the recorded entries then decide between Complete, Error or one more restore attempt. The
 * remaining static wrappers pass handles straight to the native API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using IPhoneConnector;
using PlistLib;
using LogLib;
using Win32ApiLib;

namespace RestoreIPSW
{
    /// <summary>
    /// 恢复固件功能类
    /// </summary>
    public class RestoreIPSWCore
    {
        #region   委托函数

        /// <summary>
        /// Receives the Status, Progress and Operation values of each callback as strings, empty
        /// when a key is missing; the terminal Complete and Error events pass "-1" for both
        /// Progress and Operation.
        /// </summary>
        public delegate void RestoreIPSWProgressHandler(string Status, string Progress, string Operation);
        /// <summary>
        /// Static, so subscribers stay attached across restores and hear the events of every
        /// attempt, retries included.
        /// </summary>
        public static event RestoreIPSWProgressHandler RestoreIPSWProgressEvent;

        #endregion

        #region   变量

        /// <summary>
        /// 恢复过程回掉函数
        /// </summary>
        private static RestorePerformRestoreCallBack _restorePerformRestoreDelegate = null;

        /// <summary>
        /// Holds "Operation:Progress" entries in arrival order, e.g. "18:100"; it is emptied only
        /// when Complete or Error is raised, and its last entry decides how an attempt ended.
        /// </summary>
        private static List<string> operationList = new List<string>();
        /// <summary>
        /// These three fields keep the last restore's arguments so the callback can start the same
        /// restore again without them passing through the native layer.
        /// </summary>
        private static string ipswPath;
        private static bool isErase;
        private static IntPtr devicePtr = IntPtr.Zero;
        #endregion

        #region   方法

        /// <summary>
        /// 获取设备ECID号码
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static long GetRestorableDeviceGetECID(IntPtr deviceHandle)
        {
            // A zero handle yields 0, so callers cannot tell it from an ECID of 0 without checking
            // the handle themselves.
            if (deviceHandle == IntPtr.Zero)
            {
                LogMessager.WriteInfo("Recovery device handle is null, device connection lost.");
                return 0;
            }
            return AppleMobileDeviceAPI.AMRestorableDeviceGetECID(deviceHandle);
        }

        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static int GetRestorableDeviceGetState(IntPtr deviceHandle)
        {
            // As with the ECID, a zero handle yields state 0 and a log line instead of a native
            // call.
            if (deviceHandle == IntPtr.Zero)
            {
                LogMessager.WriteInfo("Recovery device handle is null, device connection lost.");
                return 0;
            }
            return AppleMobileDeviceAPI.AMRestorableDeviceGetState(deviceHandle);
        }

        /// <summary>
        ///  Returns the DFU mode device that corresponds to the given restorable device.
        /// </summary>
        /// <param name="device">AMRestorableDeviceRef</param>
        /// <returns>NULL if it does not exist.</returns>
        public static int GetRestorableDeviceCopyDFUModeDevice(IntPtr device)
        {
            return AppleMobileDeviceAPI.AMRestorableDeviceCopyDFUModeDevice(device);
        }

        /// <summary>
        ///  Returns the recovery mode device that corresponds to the given restorable device.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static IntPtr GetRestorableDeviceCopyRecoveryModeDevice(IntPtr device)
        {
            return AppleMobileDeviceAPI.AMRestorableDeviceCopyRecoveryModeDevice(device);
        }

        /// <summary>
        /// Returns the restore mode device that corresponds to the given restorable device.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static int GetRestorableDeviceCopyRestoreModeDevice(IntPtr device)
        {
            return AppleMobileDeviceAPI.AMRestorableDeviceCopyRestoreModeDevice(device);
        }

        /// <summary>
        /// Get the CFTypeID for the DFU mode device.
        /// </summary>
        /// <returns></returns>
        public static int GetDFUModeDeviceGetTypeID()
        {
            return AppleMobileDeviceAPI.AMDFUModeDeviceGetTypeID();
        }

        /// <summary>
        /// Get the CFTypeID for the recovery mode device.
        /// </summary>
        /// <returns></returns>
        public static int GetRecoveryModeDeviceGetTypeID()
        {
            return AppleMobileDeviceAPI.AMRecoveryModeDeviceGetTypeID();
        }

        /// <summary>
        /// Get the CFTypeID for the restore mode device.
        /// </summary>
        /// <returns></returns>
        public static int GetRestoreModeDeviceGetTypeID()
        {
            return AppleMobileDeviceAPI.AMRestoreModeDeviceGetTypeID();
        }


        private static void RestorePerformRestoreCallBackHandler(IntPtr device, int operation, int progress, IntPtr user_info)
        {
        }

        /// <summary>
        /// Enters the restore loop on device in normal mode after waiting for it to reboot.
        /// </summary>
        /// <param name="phone"></param>
        /// <returns></returns>
        public static int DeviceEnterRecovery(IPhone phone)
        {
            // -1 marks a missing phone; any other nonzero value comes from the native call.
            if (phone == null)
                return -1;
            int result = AppleMobileDeviceAPI.AMDeviceEnterRecovery(phone.DeviceHandle);
            // A failure triggers one reconnect and one more try; the second result is returned as
            // is, even if it also failed.
            if (result != 0)
            {//运行后出错这时需要检查设备是否链接
                phone.DeviceDisconnect();
                phone.AMDeviceConnectOrCheck();
                result = AppleMobileDeviceAPI.AMDeviceEnterRecovery(phone.DeviceHandle);
            }
            return result;
        }

        /// <summary>
        /// 把CFDivitonary 转换成C# 的 Dictionary
        /// </summary>
        /// <param name="lpDict"></param>
        private static object ConvertCFDictonary(IntPtr lpdict)
        {
            // Serializes the dictionary to XML CFData so the managed plist reader can parse it; a
            // zero result leaves len at 0, giving an empty array and a null return below.
            IntPtr pbuffer = AppleMobileDeviceAPI.CFPropertyListCreateXMLData(IntPtr.Zero, lpdict);
            int len = 0;
            IntPtr pBytePtr = IntPtr.Zero;

            if (pbuffer != IntPtr.Zero)
            {
                len = AppleMobileDeviceAPI.CFDataGetLength(pbuffer);
                pBytePtr = AppleMobileDeviceAPI.CFDataGetBytePtr(pbuffer);
            }

            byte[] aArray = new byte[len];
            if (pBytePtr != IntPtr.Zero)
            {
                byte c = 0;
                // Copies byte by byte and turns each zero byte into a space (32), e.g. 3C 00 3E
                // becomes 3C 20 3E, so the text handed to the parser has no embedded nulls.
                for (int i = 0; i < len; i++)
                {
                    c = Marshal.ReadByte(pBytePtr, i);
                    if (c != 0)
                        aArray[i] = c;
                    else
                        aArray[i] = 32;//出现空格说明读取不正确
                }
            }
            // The XML data was created here: released once its bytes are copied.
            if (pbuffer != IntPtr.Zero)
                AppleMobileDeviceAPI.CFReleaseEx(pbuffer.ToInt64());
            if (aArray == null || aArray.Length == 0)
                return null;
            object oDict = null;
            try
            {
                // Parse failures become null rather than an exception; to the restore callback a
                // null result means the attempt has ended.
                oDict = PListReadWrite.readPlist(aArray);
            }
            catch
            {
                oDict = null;
            }
            return oDict;
        }

        /// <summary>
        /// 把CFDivitonary 转换成C# 的 Dictionary
        /// </summary>
        /// <param name="lpDict"></param>
        private static object ConvertCFDictonary(IntPtr device, IntPtr lpdict)
        {
            // Same conversion as the single-argument overload, step for step; this is the overload
            // the restore callback calls.
            IntPtr pbuffer = AppleMobileDeviceAPI.CFPropertyListCreateXMLData(IntPtr.Zero, lpdict);
            int len = 0;
            IntPtr pBytePtr = IntPtr.Zero;

            if (pbuffer != IntPtr.Zero)
            {
                len = AppleMobileDeviceAPI.CFDataGetLength(pbuffer);
                pBytePtr = AppleMobileDeviceAPI.CFDataGetBytePtr(pbuffer);
            }

            byte[] aArray = new byte[len];
            if (pBytePtr != IntPtr.Zero)
            {
                byte c = 0;
                for (int i = 0; i < len; i++)
                {
                    c = Marshal.ReadByte(pBytePtr, i);
                    if (c != 0)
                        aArray[i] = c;
                    else
                        aArray[i] = 32;//出现空格说明读取不正确
                }
            }
            // The XML data was created here: released once its bytes are copied.
            if (pbuffer != IntPtr.Zero)
                AppleMobileDeviceAPI.CFReleaseEx(pbuffer.ToInt64());
            if (aArray == null || aArray.Length == 0)
                return null;
            object oDict = null;
            try
            {
                oDict = PListReadWrite.readPlist(aArray);
            }
            catch
            {
                oDict = null;
            }
            return oDict;
        }

        /// <summary>
        /// 恢复固件
        /// </summary>
        /// <param name="device"></param>
        /// <param name="IPSWPath"></param>
        /// <param name="isErase"></param>
        /// <returns></returns>
        unsafe public static int AMRestoreIPSWToDevice(IntPtr device, string IPSWPath, bool _isErase, bool isRetry = false)
        {
            // Returns -1 before touching any state when no bundle path is given.
            if (string.IsNullOrEmpty(IPSWPath))
                return -1;

            // Stored before the native call because the callback reads them to start a retry with
            // the same device, path and erase flag.
            devicePtr = device;
            ipswPath = IPSWPath;
            isErase = _isErase;
            // A retry keeps the counter, so callbacks from both attempts add to it; a fresh call
            // resets it to 0.
            if (!isRetry)
            {
                restoreCallBackCount = 0;
            }

            // The copied default options belong to this method and are released after the restore
            // call.
            void* opts = AppleMobileDeviceAPI.AMRestorableDeviceCopyDefaultRestoreOptions();
            LogMessager.WriteInfo("Erase Model erase:" + _isErase);
            // The erase flag selects "Erase", otherwise "Update" is used, as the value of the
            // AuthInstallRestoreBehavior key.
            if (_isErase)
            {
                AppleMobileDeviceAPI.CFDictionarySetValue(opts, (void*)AppleMobileDeviceAPI.StringToCFString("AuthInstallRestoreBehavior"), (void*)AppleMobileDeviceAPI.StringToCFString("Erase"));
            }
            else
            {
                AppleMobileDeviceAPI.CFDictionarySetValue(opts, (void*)AppleMobileDeviceAPI.StringToCFString("AuthInstallRestoreBehavior"), (void*)AppleMobileDeviceAPI.StringToCFString("Update"));
            }

            AppleMobileDeviceAPI.CFDictionarySetValue(opts, (void*)AppleMobileDeviceAPI.StringToCFString("RestoreBundlePath"), (void*)AppleMobileDeviceAPI.StringToCFString(IPSWPath));
            AppleMobileDeviceAPI.CFDictionarySetValue(opts, (void*)AppleMobileDeviceAPI.StringToCFString("UserLocale"), (void*)AppleMobileDeviceAPI.StringToCFString("en_US"));

            // kCFBooleanFalse is an exported variable holding a pointer, so its address is read as
            // a pointer-sized value: four bytes in a 32-bit process, eight in a 64-bit one.
            if (!Environment.Is64BitProcess)
            {
                // The 32-bit path looks the export up by name in CoreFoundation.dll and
                // dereferences it as an int before unloading the module.
                int hModule = DLLWrapper.LoadLibrary("CoreFoundation.dll");
                string strFunc = "kCFBooleanFalse";
                IntPtr pFun = DLLWrapper.GetFunctionAddress(hModule, strFunc);
                AppleMobileDeviceAPI.CFDictionarySetValue(opts, (void*)AppleMobileDeviceAPI.StringToCFString("WaitForDeviceConnectionToFinishStateMachine"), (void*)(*(int*)(void*)pFun));
                DLLWrapper.FreeLibrary(hModule);
            }
            else
            {
                void* kCFBooleanFalse = (void*)(*(Int64*)AppleMobileDeviceAPI.kCFBooleanFalse());

                AppleMobileDeviceAPI.CFDictionarySetValue(opts, (void*)AppleMobileDeviceAPI.StringToCFString("WaitForDeviceConnectionToFinishStateMachine"), kCFBooleanFalse);
            }
            // The delegate is kept in a static field so the garbage collector does not reclaim it
            // while native code can still call it.
            _amRestoreCallBack = new AMRestoreCallBack(AMRestoreCallBackHandler);
            // The native result is returned: 0 when the restore started, whose success or failure
            // then reaches the caller through RestoreIPSWProgressEvent. The copied options are
            // released; the strings are constant ones.
            int resultValue = AppleMobileDeviceAPI.AMRestorableDeviceRestore(device, opts, _amRestoreCallBack, null);
            Console.WriteLine("Device restore ipsw result:" + resultValue);
            AppleMobileDeviceAPI.CFReleaseEx((long)opts);
            return resultValue;
        }

        /// <summary>
        /// Counts callbacks that carried a dictionary; with the retry flag it spans both attempts,
        /// and a value above 1 at an attempt's end stops further retries and raises Error unless
        /// the Complete conditions hold.
        /// </summary>
        private static AMRestoreCallBack _amRestoreCallBack = null;
        private static int restoreCallBackCount = 0;
        private static void AMRestoreCallBackHandler(IntPtr device, IntPtr data, IntPtr arg)
        {
            object payload = null;
            try
            {
                // Conversion happens first; only a null payload with recorded entries is treated
                // as the end of an attempt.
                payload = ConvertCFDictonary(device, data);
                //trigger for restore complete
                if (payload == null && operationList.Count > 0)
                {
                    string lastOperation = operationList.Last();
                    // Besides a qualifying last code, the "18:100" entry must be present somewhere
                    // in the list before Complete is raised.
                    string operationEraseUpdate = operationList.Find(o => { return o == "18:100"; });
                    bool isComplete = false;
                    // The attempt counts as finished only when the operation of the last recorded
                    // "Operation:Progress" entry is one of these.
                    string lastOperationCode = lastOperation.Split(':')[0];
                    if (lastOperationCode == "29" || lastOperationCode == "51" || lastOperationCode == "25" || lastOperationCode == "209")
                    {
                        isComplete = true;
                    }
                    else
                    {
                        LogMessager.WriteInfo("Restore failed:" + lastOperation);
                        isComplete = false;
                        // Restarts the restore only while the counter is 0 or 1; the retry call
                        // passes true so the counter is kept.
                        if (restoreCallBackCount <= 1)
                        {
                            AMRestoreIPSWToDevice(devicePtr, ipswPath, isErase, true);
                        }
                    }

                    // Example: entries "18:100" then "29:50" give last code 29 and the required
                    // entry, so the list is cleared and Complete is raised. With a qualifying last
                    // code but no "18:100" and a counter of 1, neither event is raised.
                    if (isComplete && !string.IsNullOrEmpty(operationEraseUpdate))
                    {
                        operationList.Clear();
                        RestoreIPSWProgressEvent?.Invoke("Complete", "-1", "-1");
                    }
                    else if (restoreCallBackCount > 1)
                    {
                        LogMessager.WriteInfo("Restore failed:" + lastOperation);
                        operationList.Clear();
                        RestoreIPSWProgressEvent?.Invoke("Error", "-1", "-1");
                    }
                }
            }
            catch(Exception ex)
            {
                LogMessager.WriteInfo("AMRestoreCallBack ConvertCFDictonary Exception:" + ex.Message);
            }
          
            // A null payload, including the one that just ended an attempt, falls to the else
            // branch and is logged as unresolvable.
            if (payload != null && payload is Dictionary<string, object>)
            {
                // Incremented for every dictionary payload, even one without an Operation key.
                restoreCallBackCount++;
                string status = "";
                string progress = "";
                string operation = "";
                Dictionary<string, object> dict = payload as Dictionary<string, object>;
                Console.WriteLine("***********Restore result*****************");
                // Dumps the payload to the console, printing nested dictionaries one level deep
                // with indented entries.
                foreach (var item in dict)
                {
                    var dict2 = item.Value as Dictionary<string, object>;
                    if (dict2 != null)
                    {
                        Console.WriteLine(item.Key + ":");
                        foreach (var item2 in dict2)
                        {
                            Console.WriteLine("   " + item2.Key + "--" + item2.Value);
                        }
                        continue;
                    }
                    Console.WriteLine(item.Key + "--" + item.Value);
                }
                if (dict.ContainsKey("Status"))
                {
                    status = dict["Status"] != null ? dict["Status"].ToString() : "";//Status
                }
                if (dict.ContainsKey("Progress"))
                {
                    progress = dict["Progress"] != null ? dict["Progress"].ToString() : "";//Progress
                }
                // An entry is recorded only when Operation is present; a missing Progress yields
                // keys like "18:".
                if (dict.ContainsKey("Operation"))
                {
                    operation = dict["Operation"] != null ? dict["Operation"].ToString() : "";//Operation
                    var operationList_key = operation + ":" + progress;
                    
                    operationList.Add(operationList_key);
                }
                dict = null;
                // Raised for every dictionary payload, so subscribers see the raw status, progress
                // and operation strings as they arrive.
                RestoreIPSWProgressEvent?.Invoke(status, progress, operation);
            }
            else
            {
                Console.WriteLine("callback data is unable to resolve.");
            }
        }

        #endregion
    }
}

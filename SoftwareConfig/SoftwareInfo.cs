/*
 * Derives a per-machine identifier string from Windows hardware and system data, and holds static
 * version and language settings. GetComputerCpuID is the entry point. Its new way reads WMI
 * processor, baseboard, BIOS and disk values through the static identifier helper, hashes them
 * with GetStringMD5 or GetHashCode, and falls back to the product UUID from GetSystemId. Its old
 * way uses the C: volume serial number, then the registry product ID. Results are cached in static
 * fields, one per way, so later calls skip the queries.
 */
using LogLib;
using Microsoft.Win32;
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SoftwareConfig
{
    public class SoftwareInfo
    {
        public static readonly string RunIncName = "calriVio";

        public static string VersionNumber
        {
            get;
            set;
        }

        public static string ProductDetailName
        {
            get;
            set;
        }

        public static string VersionGANumber
        {
            get;
            set;
        }

        public static object CurrentLang
        {
            get;
            set;
        }

        /// <summary>
        /// Last identifier computed by either way of GetComputerCpuID. Both ways read and write it,
        /// so a value left by one way stays in place when the other way's sources produce nothing.
        /// </summary>
        private static string ProcessID = null;

        /// <summary>
        /// Cache for the new way: once it is non-empty, GetComputerCpuID returns it at once,
        /// whatever isUseNewHash is passed.
        /// </summary>
        private static string newComputerID = "";

        /// <summary>
        /// Cache for the old way, returned at once when it is non-empty.
        /// </summary>
        private static string oldComputerID = "";

        /// <summary>
        /// MD5 of the combined CPU, board and BIOS values, computed only once per process on the
        /// hashing path.
        /// </summary>
        private static string newWayComputerID = "";

        /// <summary> 
        /// 获取cpu号
        /// </summary> 
        public static string GetComputerCpuID(bool isUseNewWay = false, bool isUseNewHash = false)
        {
            //未改过方式时，采用逻辑盘硬盘序列号作为唯一值;CPU数量比较少，只有几种厂商，那么靠尾数生成的唯一值Hash重复的几率较大。
            if (isUseNewWay)
            {
                if (!string.IsNullOrEmpty(newComputerID))
                {
                    return newComputerID;
                }

                //使用ManagementClass枚举类型来获取计算机硬件信息。
                //1、获取CPU序列号
                //2、获取主板编号

                try
                {
                    // Each lookup yields the first instance value that could be read, or an empty
                    // string. A WMI failure here jumps to the catch below, leaving ProcessID as it
                    // was.
                    var cpuID = identifier("Win32_Processor", "ProcessorId");
                    var motherBoardSeqNo = identifier("Win32_BaseBoard", "SerialNumber");
                    var biosSeqNo = identifier("Win32_BIOS", "SerialNumber");
                    var diskSeqNo = identifier("Win32_DiskDrive", "SerialNumber");

                    Console.WriteLine("CPU ID:" + cpuID);
                    Console.WriteLine("主板 ID:" + motherBoardSeqNo);
                    Console.WriteLine("BIOS ID:" + biosSeqNo);
                    Console.WriteLine("Disk ID:" + diskSeqNo);


                    // The hashing path leaves out the disk serial. For example, the values "A",
                    // "B" and "" combine to "AB", which GetStringMD5 turns into a 32-character
                    // uppercase hex string.
                    string combined =
                           cpuID + motherBoardSeqNo + biosSeqNo;

                    if (isUseNewHash)
                    {
                        // If all three values are empty, ProcessID keeps its earlier value, and if
                        // that is empty the UUID fallback below supplies it.
                        if (!string.IsNullOrEmpty(combined))
                        {
                            if (string.IsNullOrEmpty(newWayComputerID))
                            {
                                ProcessID = GetStringMD5(combined);
                                newWayComputerID = ProcessID;
                            }
                            else
                            {
                                ProcessID = newWayComputerID;
                            }
                        }
                    }
                    else
                    {
                        var combined2 = cpuID + motherBoardSeqNo + biosSeqNo + diskSeqNo;
                        // String.GetHashCode gives a signed 32-bit number, so this identifier is
                        // its decimal text and may start with a minus sign.
                        ProcessID = combined2.GetHashCode().ToString();
                    }
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("GetComputerCpuID Exception:" + e.Message);
                }

                // Covers both an exception above and empty hardware values. GetSystemId may itself
                // return null; null is then cached, and the IsNullOrEmpty check at the top lets a
                // later call try again.
                if (string.IsNullOrEmpty(ProcessID))
                {

                    ProcessID = GetSystemId();
                }
                newComputerID = ProcessID;
            }
            else
            {
                if (!string.IsNullOrEmpty(oldComputerID))
                {
                    return oldComputerID;
                }
                // The C: volume serial is read only when no earlier call left a value in
                // ProcessID.
                if (string.IsNullOrEmpty(ProcessID))
                {
                    try
                    {
                        ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
                        ProcessID = disk.Properties["VolumeSerialNumber"].Value.ToString().Trim();
                    }
                    catch (Exception ex)
                    {
                        LogMessager.WriteInfo("Get computer id failed, message:" + ex.Message);
                    }
                }
                // Registry.GetValue returns the given empty default when the value is missing and
                // null when the key is missing, so ProcessID can still end up empty.
                if (string.IsNullOrEmpty(ProcessID))
                {
                    try
                    {
                        //Read the Windows product ID from the registry.

                        ProcessID = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId", "");
                    }
                    catch (Exception ex)
                    {
                        LogMessager.WriteInfo(string.Format("GetComputerCpuID method,Registry.GetValue Message:{0},Stack:{1}", ex.Message, ex.StackTrace));
                    }
                }

                // Caches even an empty result; because the check above uses IsNullOrEmpty, an
                // empty cache makes the next call query again.
                oldComputerID = ProcessID;
            }
            return ProcessID;
        }

        /// <summary>
        /// Returns the property of the first instance whose value converts to text. An instance
        /// with a null value throws inside ToString, the empty catch skips it, and the loop moves
        /// on. Returns an empty string when no instance has a value.
        /// </summary>
        private static string identifier(string wmiClass, string wmiProperty)
        {
            //Return a hardware identifier
            string result = "";
            ManagementClass mc = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if (result == "")
                {
                    try
                    {
                        result = mo[wmiProperty].ToString();
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Hashes the UTF-8 bytes of str and writes each byte as two uppercase hex digits, giving
        /// 32 characters; for example, byte 0x0A prints as "A" and is padded to "0A".
        /// </summary>
        public static string GetStringMD5(string str)
        {
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(str));
            MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
            byte[] bytes = md5Provider.ComputeHash(stream);
            md5Provider.Clear();
            string hex = string.Empty;
            foreach (byte b in bytes)
            {
                hex += b.ToString("X").PadLeft(2, '0');
            }
            return hex;
        }

        //Return a hardware identifier
        private string identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
        {
            string result = "";
            ManagementClass mc = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Only instances whose wmiMustBeTrue property converts to the text True are
                // considered; this read sits outside the try below.
                if (mo[wmiMustBeTrue].ToString() == "True")
                {
                    //Only get the first one
                    if (result == "")
                    {
                        try
                        {
                            result = mo[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Returns the UUID text of the Win32_ComputerSystemProduct instances, or null when the
        /// query fails or returns nothing. With several instances, the last one read wins, because
        /// each pass overwrites result.
        /// </summary>
        private static string GetSystemId()
        {
            string result = null;

            try
            {
                using (var searcher = new ManagementObjectSearcher(new SelectQuery("select * from Win32_ComputerSystemProduct")))
                {
                    foreach (var share in searcher.Get())
                    {
                        // Disposes each returned management object after its UUID is read.
                        using (share)
                        {
                            result = share["UUID"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("GetSystemId Exception:" + ex.Message);
            }
            return result;
        }
    }
}

/*
 * Tests values read from and written to a connected phone: properties and flags, battery refresh,
 * AFC lookups, backup password changes, GetiTunesSettings, app lists and plist conversions. Each
 * test writes what the device should report into its properties file or device folder, either
 * through extra lines or by editing files after connecting. It then checks what IPhone, IPhoneFile
 * and AppleMobileDeviceAPI return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IPhoneConnector;
using PlistLib;
using Xunit;

namespace Tests
{
    public class DeviceValueTests : DeviceTest
    {
        /// <summary>
        /// PasswordProtected=1 and com.apple.fmip/IsAssociated=1 are what separate
        /// ValuesComeFromTheDevice, where both flags read true, from UnsetFlagsReadFalse.
        /// </summary>
        private const string Values = "BuildVersion=18B92\nIntegratedCircuitCardIdentity=8901260000000000001\n" +
            "InternationalMobileEquipmentIdentity=356000000000001\nPasswordProtected=1\ncom.apple.fmip/IsAssociated=1";

        [Fact]
        public void ValuesComeFromTheDevice()
        {
            IPhone phone = Connect("VAL1", extra: Values);

            // The long keys come back under short names: IntegratedCircuitCardIdentity as ICCID
            // and InternationalMobileEquipmentIdentity as IMEI.
            Dictionary<string, string> again = phone.OnceAgainDeviceProperty();
            Assert.Equal("18B92", again["BuildVersion"]);
            Assert.Equal("8901260000000000001", again["ICCID"]);
            Assert.Equal("356000000000001", again["IMEI"]);
            // TargetIdentifier is the UDID udid-<prefix>VAL1, hence EndsWith; GetDeviceUUID and
            // DeviceId must match it.
            Assert.EndsWith("VAL1", again["TargetIdentifier"]);
            Assert.True(phone.IsOpenFindMyDevice());
            Assert.True(phone.IsCheckInputPass());
            Assert.Equal(again["TargetIdentifier"], phone.GetDeviceUUID());
            Assert.Equal(again["TargetIdentifier"], phone.DeviceId);
            // The ECID is the UniqueChipID written by MakeDevice, read as a long.
            Assert.Equal(1234567890123L, AppleMobileDeviceAPI.GetNormalDeviceECID(phone.DeviceHandle));
        }

        [Fact]
        public void UnsetFlagsReadFalse()
        {
            IPhone phone = Connect("VAL2");

            Assert.False(phone.IsOpenFindMyDevice());
            Assert.False(phone.IsCheckInputPass());
            // With no backup password set, both encryption checks and the cached isBackupEncrypt
            // read false.
            Assert.False(phone.GetDeviceBackUpEncryption());
            Assert.False(phone.CheckDeviceBackupIsEncrypted());
            Assert.False(phone.isBackupEncrypt);
        }

        [Fact]
        public void BatteryRefreshAndSetValueReadBack()
        {
            IPhone phone = Connect("VAL3");
            string properties = Path.Combine(DeviceFolder(phone), "properties");
            // The appended line comes after the original 64, and the refresh is expected to pick
            // up the later value, 12.
            File.AppendAllText(properties, "com.apple.mobile.battery/BatteryCurrentCapacity=12\n");

            // The refresh updates the cached IPhoneProperty entry.
            phone.RefreshBatteryCurrentCapacity();
            Assert.Equal("12", phone.IPhoneProperty["BatteryCurrentCapacity"]);

            // A write goes through to the properties file, so the API reads it back and the file
            // gains the line.
            Assert.Equal(0, AppleMobileDeviceAPI.AMDDeviceSetValueMethod(phone.DeviceHandle, 0, "DeviceName", "Renamed"));
            Assert.Equal("Renamed", AppleMobileDeviceAPI.AMDeviceCopyValue(phone.DeviceHandle, 0, "DeviceName"));
            Assert.Contains("DeviceName=Renamed", File.ReadAllLines(properties));
        }

        [Fact]
        public void ItemExistsForAFileAFolderAndNotAMissingPath()
        {
            IPhone phone = Connect("AFC1");
            string afc = Path.Combine(DeviceFolder(phone), "afc");
            // The afc folder is the device's file root; the paths below are checked against it.
            Directory.CreateDirectory(Path.Combine(afc, "DCIM", "100APPLE"));
            File.WriteAllText(Path.Combine(afc, "DCIM", "100APPLE", "IMG_0001.JPG"), "jpeg");
            // "/Med/abc" and "/DCIM/100APPLE/12" are 8 and 16 bytes long: no padding follows them.
            Directory.CreateDirectory(Path.Combine(afc, "Med", "abc"));
            File.WriteAllText(Path.Combine(afc, "DCIM", "100APPLE", "12"), "x");

            // A backslash path is expected to work as well as forward slashes.
            Assert.True(phone.ItemExists(@"\DCIM\100APPLE\IMG_0001.JPG"));
            Assert.True(phone.ItemExists("/DCIM/100APPLE"));
            Assert.True(phone.ItemExists("/Med/abc"));
            Assert.True(phone.ItemExists("/DCIM/100APPLE/12"));
            Assert.False(phone.ItemExists("/DCIM/none.JPG"));
            // An empty path is not an item.
            Assert.False(phone.ItemExists(""));

            // Fields come back as strings; st_size is 4, the length of "jpeg".
            Dictionary<string, string> info = IPhoneFile.GetFileInfo(phone, "/DCIM/100APPLE/IMG_0001.JPG");
            Assert.Equal("S_IFREG", info["st_ifmt"]);
            Assert.Equal("4", info["st_size"]);
            Assert.Equal("S_IFDIR", IPhoneFile.GetFileInfo(phone, "/DCIM")["st_ifmt"]);
        }

        [Fact]
        public void ChangeBackupPasswordNeedsTheRightOldPassword()
        {
            IPhone phone = Connect("PWD1");
            string udid = phone.DeviceId;

            // A first password needs an empty old one. 0 means success, and WillEncrypt in the
            // com.apple.mobile.backup domain becomes "1".
            Assert.Equal(0, phone.ChangeBackupPassword(udid, "", "first"));
            Assert.True(phone.CheckDeviceBackupIsEncrypted());
            Assert.Equal("1", AppleMobileDeviceAPI.AMDeviceCopyValue(phone.DeviceHandle, "com.apple.mobile.backup", "WillEncrypt"));
            // A wrong old password gives a non-zero result and leaves "first" in place, which is
            // why the next change succeeds.
            Assert.NotEqual(0, phone.ChangeBackupPassword(udid, "wrong", "second"));
            Assert.Equal(0, phone.ChangeBackupPassword(udid, "first", "second"));
            // backup_password in the device folder holds the current password.
            Assert.Equal("second", File.ReadAllText(Path.Combine(DeviceFolder(phone), "backup_password")));
        }

        [Fact]
        public void SettingsApplicationsAndPropertyListData()
        {
            // Lines under the com.apple.iTunes domain; AutoSync=false must come back as a boolean
            // and LibraryID as a string.
            IPhone phone = Connect("APP1", extra: "com.apple.iTunes/AutoSync=false\ncom.apple.iTunes/LibraryID=ABC123");
            var apps = new Dictionary<string, object>
            {
                { "com.example.user", new Dictionary<string, object> { { "ApplicationType", "User" }, { "CFBundleDisplayName", "Example" } } },
                { "com.apple.system", new Dictionary<string, object> { { "ApplicationType", "System" } } },
            };
            // apps.plist lists apps by bundle ID, and ApplicationType splits them into User and
            // System.
            File.WriteAllText(Path.Combine(DeviceFolder(phone), "apps.plist"), PListReadWrite.writeXml(apps));

            Dictionary<string, object> settings = phone.GetiTunesSettings();
            Assert.Equal(false, settings["AutoSync"]);
            Assert.Equal("ABC123", settings["LibraryID"]);

            // false selects only User apps and true only System apps, each returned as plist data.
            var user = (Dictionary<string, object>)PListReadWrite.readPlist(phone.GetApplicationContent(false));
            Assert.Equal(new[] { "com.example.user" }, user.Keys);
            var system = (Dictionary<string, object>)PListReadWrite.readPlist(phone.GetApplicationContent(true));
            Assert.Equal(new[] { "com.apple.system" }, system.Keys);

            // CreateCFData hands the bytes back unchanged.
            Assert.Equal(new byte[] { 1, 2, 3 }, phone.CreateCFData(new byte[] { 1, 2, 3 }));
            byte[] binary = PListReadWrite.writeBinary(new Dictionary<string, object> { { "Key", "Value" } });
            // Binary plist in, XML bytes out; null in gives null.
            string xml = Encoding.UTF8.GetString(phone.FormatPlistToXMLData(binary));
            Assert.Contains("<key>Key</key>", xml);
            Assert.Null(phone.FormatPlistToXMLData(null));

            string file = Path.Combine(Root, "list.plist");
            File.WriteAllText(file, xml);
            // Reads an XML plist file and returns it as a binary plist; a missing file gives null.
            byte[] data = AppleMobileDeviceAPI.GetXmlFileData(file);
            Assert.Equal("bplist", Encoding.ASCII.GetString(data, 0, 6));
            Assert.Equal("Value", ((Dictionary<string, object>)PListReadWrite.readPlist(data))["Key"]);
            Assert.Null(AppleMobileDeviceAPI.GetXmlFileData(Path.Combine(Root, "missing.plist")));
        }

        [Fact]
        public void PhoneWithoutiTunesSettingsGivesNoSettings()
        {
            // With no com.apple.iTunes lines, the settings are null rather than an empty
            // dictionary.
            Assert.Null(Connect("NOIT").GetiTunesSettings());
        }
    }
}

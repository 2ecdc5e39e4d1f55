/*
 * Tests how DeviceManager turns device folders made by MakeDevice into connected IPhone objects or
 * connect errors. Each test makes its devices and starts a manager. It then polls Phones or
 * ConnectErrors, because results arrive after Start returns.
 */
using System;
using System.IO;
using System.Linq;
using IPhoneConnector;
using IPhoneConnector.Enum;
using IPhoneConnector.Exceptions;
using Xunit;

namespace Tests
{
    public class DeviceConnectTests : DeviceTest
    {
        [Fact]
        public void WiredTrustedDevicesConnectWithPropertiesAndFamily()
        {
            MakeDevice("AAA1", "iPhone12,1");
            MakeDevice("AAA2", "iPad7,5");
            // A product type with no family mapping, so it is expected to come out as Unknown.
            MakeDevice("AAA3", "iPhone99,9");
            DeviceManager manager = Start();

            IPhone phone = Phone(manager, "AAA1");
            Assert.NotNull(phone);
            Assert.True(phone.IsConnected);
            Assert.Equal(10000, phone.ConnectResult);
            // Values come from the device's properties file; the battery value comes from the line
            // under the com.apple.mobile.battery domain.
            Assert.Equal("Phone AAA1", phone.IPhoneProperty["DeviceName"]);
            Assert.Equal("14.2", phone.IPhoneProperty["ProductVersion"]);
            Assert.Equal("64", phone.IPhoneProperty["BatteryCurrentCapacity"]);
            Assert.Equal(IPodFamily.iPhone_11, phone.DeviceFamily);
            Assert.Equal(IPodFamily.iPad_6, Phone(manager, "AAA2").DeviceFamily);
            Assert.Equal(IPodFamily.Unknown, Phone(manager, "AAA3").DeviceFamily);
            // All three devices are counted, including the unknown model.
            Assert.Equal(3, manager.Phones.Count);
        }

        [Fact]
        public void UntrustedDeviceThrowsNeedInputPasscode()
        {
            // The empty "untrusted" flag file makes the connection fail, which is expected to
            // reach PhoneConnectFailed rather than the phone list.
            MakeDevice("BBB1", flags: "untrusted");
            DeviceManager manager = Start();

            // The error is raised after Start returns, so it is polled for up to five seconds.
            Assert.True(WaitUntil(() => ConnectErrors.Count > 0));
            Assert.IsType<IPhoneNeedInputPasscodeException>(ConnectErrors.Single());
            Assert.Empty(manager.Phones);
        }

        [Fact]
        public void WirelessDeviceConnectsOnlyWithWifiSupport()
        {
            MakeDevice("CCC1", flags: "wireless");
            DeviceManager without = Start(supportWifi: false);
            Assert.True(WaitUntil(() => ConnectErrors.Count > 0));
            Assert.Empty(without.Phones);
            // Stopping this manager and clearing Managers keeps Dispose from stopping it a second
            // time.
            without.Stop();
            Managers.Clear();

            IPhone phone = Phone(Start(supportWifi: true), "CCC1");
            Assert.NotNull(phone);
            Assert.True(phone.IsConnected);
        }

        [Fact]
        public void AfcOpensThroughThePlainStartBelow124AndTheSecurePathFrom124()
        {
            // 12.3 and 12.4 sit on either side of the version where AFC moves to the secure start;
            // each device records its service requests in services.log.
            string old = MakeDevice("DDD1", productVersion: "12.3");
            string recent = MakeDevice("DDD2", productVersion: "12.4");
            DeviceManager manager = Start();
            Assert.NotNull(Phone(manager, "DDD1"));
            Assert.NotNull(Phone(manager, "DDD2"));

            Assert.Contains("start com.apple.afc", File.ReadAllLines(Path.Combine(old, "services.log")));
            Assert.DoesNotContain("secure com.apple.afc", File.ReadAllLines(Path.Combine(old, "services.log")));
            Assert.Contains("secure com.apple.afc", File.ReadAllLines(Path.Combine(recent, "services.log")));
            Assert.DoesNotContain("start com.apple.afc", File.ReadAllLines(Path.Combine(recent, "services.log")));
        }

        [Fact]
        public void RemovedDeviceRaisesDisconnected()
        {
            string folder = MakeDevice("EEE1");
            DeviceManager manager = Start();
            IPhone phone = Phone(manager, "EEE1");
            bool disconnected = false;
            phone.Disconnected += (sender, e) => disconnected = true;

            // Removing the folder unplugs the device: the manager should raise Disconnected and
            // drop the phone from Phones.
            Directory.Delete(folder, true);

            Assert.True(WaitUntil(() => disconnected));
            Assert.False(phone.IsConnected);
            Assert.Empty(manager.Phones);
        }
    }
}

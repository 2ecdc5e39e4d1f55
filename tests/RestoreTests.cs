/*
 * Drives RestoreIPSWCore against devices set up through the DeviceTest base. A phone is sent into
 * recovery, and the restorable device that DeviceManager hands on is restored from a small IPSW.
 * The progress events raised on the static RestoreIPSWProgressEvent are recorded as status,
 * progress and operation triples and then checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using IPhoneConnector;
using RestoreIPSW;
using Xunit;

namespace Tests
{
    public class RestoreTests : DeviceTest
    {
        private readonly List<string[]> _events = new List<string[]>();

        public RestoreTests()
        {
            // The event is static, so each test instance subscribes here and Dispose unsubscribes;
            // this keeps handlers from finished tests from recording into later ones.
            RestoreIPSWCore.RestoreIPSWProgressEvent += OnProgress;
        }

        public override void Dispose()
        {
            RestoreIPSWCore.RestoreIPSWProgressEvent -= OnProgress;
            base.Dispose();
        }

        /// <summary>
        /// Events can arrive on another thread while the test polls, hence the lock around the list
        /// here and in LastEvent.
        /// </summary>
        private void OnProgress(string status, string progress, string operation)
        {
            lock (_events) _events.Add(new[] { status, progress, operation });
        }

        private string[] LastEvent()
        {
            lock (_events) return _events.LastOrDefault();
        }

        /// <summary>A connected phone put into recovery, and the restorable device DeviceManager hands on.</summary>
        private IntPtr RecoveryDevice(string serial, string folderExtra)
        {
            MakeDevice(serial, extra: folderExtra);
            DeviceManager manager = Start();
            var restorable = new List<IntPtr>();
            // Subscribed before entering recovery so the restorable-device event cannot be missed;
            // the test then waits for the phone to drop and for exactly one restorable device.
            manager.RestorableDeviceConnected += device => { lock (restorable) restorable.Add(device); };
            IPhone phone = Phone(manager, serial);
            Assert.Equal(0, RestoreIPSWCore.DeviceEnterRecovery(phone));
            Assert.True(WaitUntil(() => !phone.IsConnected));
            Assert.True(WaitUntil(() => { lock (restorable) return restorable.Count == 1; }));
            return restorable[0];
        }

        private string MakeIpsw()
        {
            // A zip holding only a BuildManifest.plist with an empty plist is enough for the
            // restores below to complete.
            string path = Path.Combine(Root, "firmware.ipsw");
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                byte[] manifest = Encoding.UTF8.GetBytes("<plist/>");
                zip.PutNextEntry(new ZipEntry("BuildManifest.plist"));
                zip.Write(manifest, 0, manifest.Length);
            }
            return path;
        }

        [Fact]
        public void RecoveryDeviceRestoresInUpdateAndEraseMode()
        {
            // The recovery entries in the device's extra text are expected to come back as state
            // 2, product code 8030 and the recovery serial; IntPtr.Zero reads as 0 and as an empty
            // product code.
            IntPtr device = RecoveryDevice("RST1", "recovery/State=2\nrecovery/ProductType=0x8030\nrecovery/SerialNumber=RST1-RECOVERY");
            string folder = Directory.GetDirectories(Root).Single(d => d.EndsWith("RST1"));

            Assert.Equal(1234567890123L, RestoreIPSWCore.GetRestorableDeviceGetECID(device));
            Assert.Equal(2, RestoreIPSWCore.GetRestorableDeviceGetState(device));
            Assert.Equal("8030", AppleMobileDeviceAPI.GetRecoveryModeDeviceGetProductCodeEx(device));
            Assert.Equal("RST1-RECOVERY", AppleMobileDeviceAPI.GetAMRestorableDeviceCopySerialNumber(device));
            Assert.Equal(0, RestoreIPSWCore.GetRestorableDeviceGetECID(IntPtr.Zero));
            Assert.Equal("", AppleMobileDeviceAPI.GetRecoveryModeDeviceGetProductCodeEx(IntPtr.Zero));

            string ipsw = MakeIpsw();
            // The restore runs in the background: the call returns 0 and the test waits for a
            // Complete status. With erase false, an Updating event at progress 100 is expected.
            Assert.Equal(0, RestoreIPSWCore.AMRestoreIPSWToDevice(device, ipsw, false));
            Assert.True(WaitUntil(() => LastEvent()?[0] == "Complete"));
            Assert.Contains(_events, e => e[0] == "Updating" && e[1] == "100" && e[2] == "18");

            // Writing recovery into the device folder's mode file before the second restore, with
            // erase true, is expected to produce Erasing events; an empty path returns -1 at once.
            File.WriteAllText(Path.Combine(folder, "mode"), "recovery");
            _events.Clear();
            Assert.Equal(0, RestoreIPSWCore.AMRestoreIPSWToDevice(device, ipsw, true));
            Assert.True(WaitUntil(() => LastEvent()?[0] == "Complete"));
            Assert.Contains(_events, e => e[0] == "Erasing");
            Assert.Equal(-1, RestoreIPSWCore.AMRestoreIPSWToDevice(device, "", false));
        }

        [Fact]
        public void MissingBundleIsRetriedOnceThenRaisesError()
        {
            IntPtr device = RecoveryDevice("RST2", "");

            // A missing bundle still returns 0, because the failure is reported through events.
            Assert.Equal(0, RestoreIPSWCore.AMRestoreIPSWToDevice(device, Path.Combine(Root, "missing.ipsw"), false));

            Assert.True(WaitUntil(() => LastEvent()?[0] == "Error"));
            // Waits after Error so that a late Failed or Complete event would still be counted;
            // two Failed events mean exactly one retry.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(2, _events.Count(e => e[0] == "Failed"));
            Assert.DoesNotContain(_events, e => e[0] == "Complete");
        }
    }
}

/*
 * Tests the service wrappers on a connected phone: MobileSyncService's session messages,
 * FileRelayService's archive copy and UtilityTool's plist framing. Each test gets a phone through
 * Connect and opens the service. It then checks the replies, and for the relay also the file
 * written under Root.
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
    public class DeviceServiceTests : DeviceTest
    {
        [Fact]
        public void MobileSyncQueriesAndPushesRecords()
        {
            IPhone phone = Connect("SYN1");
            var sync = new MobileSyncService();
            // InitSyncService comes before StartMobileSyncService; MobileSyncStatus records
            // whether the start succeeded.
            sync.InitSyncService(phone);
            sync.StartMobileSyncService();
            Assert.True(sync.MobileSyncStatus);

            // The device answers a query with a ready-to-receive message followed by the domain.
            List<object> query = sync.StartQuerySessionWithDomain("com.apple.Calendars");
            Assert.Equal(new List<object> { "SDMessageDeviceReadyToReceiveChanges", "com.apple.Calendars" }, query);

            var records = new Dictionary<string, object> { { "event-1", new Dictionary<string, object> { { "summary", "Dentist" } } } };
            string push = PListReadWrite.writeXml(new List<object> { "SDMessageProcessChanges", "com.apple.Calendars", records, false });
            // A pushed change set is expected to be answered with a remap of record identifiers.
            var remap = (List<object>)PListReadWrite.readPlist(sync.SendReciveMessage(push, true));
            Assert.Equal("SDMessageRemapRecordIdentifiers", remap[0]);

            // Reading the domain back returns the pushed record in the third element, which shows
            // that the push was stored.
            List<object> changes = sync.StartInsertSessionWithDomain("com.apple.Calendars", "anchor-1");
            Assert.Equal("SDMessageProcessChanges", changes[0]);
            var seen = (Dictionary<string, object>)changes[2];
            Assert.Equal("Dentist", ((Dictionary<string, object>)seen["event-1"])["summary"]);

            // A domain with nothing stored answers with a ping instead of changes.
            Assert.Equal("DLMessagePing", sync.StartInsertSessionWithDomain("com.apple.Contacts", "anchor-2")[0]);
            Assert.True(sync.StopMobileSyncService());
            Assert.False(sync.MobileSyncStatus);
        }

        [Fact]
        public void MobileSyncWithoutADeviceStaysOff()
        {
            var sync = new MobileSyncService();
            // With a null device the start fails quietly: status stays false and Stop reports
            // false.
            sync.InitSyncService(null);
            sync.StartMobileSyncService();
            Assert.False(sync.MobileSyncStatus);
            Assert.False(sync.StopMobileSyncService());
        }

        [Fact]
        public void FileRelayWritesTheSourceOnceAndRefusesUnknownSources()
        {
            IPhone phone = Connect("REL1");
            string relay = Path.Combine(DeviceFolder(phone), "file_relay");
            Directory.CreateDirectory(relay);
            // 300,000 bytes in a repeating pattern, so a copy that drops or reorders any chunk
            // fails the byte comparison.
            byte[] archive = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(Path.Combine(relay, "Network"), archive);
            string target = Path.Combine(Root, "network.cpio.gz");

            var service = new FileRelayService(phone);
            Assert.True(service.FileRelayStatus);
            Assert.True(service.GetFiles("Network", target));
            Assert.Equal(archive, File.ReadAllBytes(target));
            // A second request for the same source on the same service fails.
            Assert.False(service.GetFiles("Network", target));

            // An unknown source fails and leaves no target file.
            Assert.False(new FileRelayService(phone).GetFiles("Unknown", Path.Combine(Root, "unknown")));
            Assert.False(File.Exists(Path.Combine(Root, "unknown")));
        }

        [Fact]
        public void FileRelayReportsARequestThatCouldNotBeSentAsFailed()
        {
            IPhone phone = Connect("REL2");
            var service = new FileRelayService(phone);
            // After Stop the request can't be sent, and GetFiles must report false.
            Assert.True(service.StopFileRelayService());

            Assert.False(service.GetFiles("Network", Path.Combine(Root, "never")));
        }

        [Fact]
        public void UtilityToolGetsTheFramedReplyToABinaryPlist()
        {
            IPhone phone = Connect("UTL1");
            long connection = 0;
            // Starts mobilesync directly through the API to get a raw connection; 0 means success.
            Assert.Equal(0, AppleMobileDeviceAPI.AMDeviceSecureStartServiceEx(phone.DeviceHandle, "com.apple.mobilesync", IntPtr.Zero, ref connection));

            // The list goes out as a binary plist, and the reply comes back as the payload bytes,
            // which start with the "bplist" header.
            byte[] reply = UtilityTool.SendMsgWaitReceiveData(phone.DeviceHandle, (int)connection, new List<object> { "DLMessagePing", "hello" });

            Assert.Equal("bplist", Encoding.ASCII.GetString(reply, 0, 6));
            Assert.Equal(new List<object> { "DLMessagePing", "ready" }, PListReadWrite.readPlist(reply));
            // A null message gives null.
            Assert.Null(UtilityTool.SendMsgWaitReceiveData(phone.DeviceHandle, (int)connection, null));
        }
    }
}

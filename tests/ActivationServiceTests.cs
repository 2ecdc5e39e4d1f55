/*
 * Tests ActivationService in three settings: against the licence server program from
 * stubs/LicenseServer, against a loopback port with nothing listening, and against saved states
 * written in the same encrypted form SaveConfig uses. Each test also covers URLManager's buy URL
 * and the activation-changed event. All tests share the static ActivationSettings.Current and the
 * one config file path. For that reason, Dispose puts the server address back, kills any server
 * that was started, and deletes the saved state after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SecurityLib;
using SerializerLib;
using Project.Structure.SEvent;
using Project.Structure.SEvent.Events;
using Service.RG;
using Service.RG.Config;
using Service.RG.Model;
using Xunit;

namespace Tests
{
    public class ActivationServiceTests : IDisposable
    {
        /// <summary>
        /// Read when the test object is built, before the test changes the process-wide setting, so
        /// Dispose can restore it.
        /// </summary>
        private readonly string _savedServer = ActivationSettings.Current.LicenseServer;
        private Process _server;

        public void Dispose()
        {
            // The server loops forever, so it has to be killed. _server is null when StartServer
            // never ran.
            if (_server != null && !_server.HasExited) _server.Kill();
            ActivationSettings.Current.LicenseServer = _savedServer;
            // Removes the state file so the next test's new ActivationService does not load this
            // test's codes.
            File.Delete(ActivationService.ConfigFilePath);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read back and released
            // so the server (or a request with no listener) can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the licence-server stand-in (stubs/LicenseServer) and points the setting at it.</summary>
        private void StartServer()
        {
            int port = FreePort();
            // Climbs four folders from the test output to the repository root, then into the
            // server's Debug net48 build, which must exist; it is started through mono with the
            // port as its argument.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe"));
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its first line only after listener.Start, so waiting for that line
            // means later requests find it listening.
            _server.StandardOutput.ReadLine();
            // The trailing slash is needed because the service appends "ping", "verify" or "bind"
            // directly to this address.
            ActivationSettings.Current.LicenseServer = "http://127.0.0.1:" + port + "/";
        }

        private static OrderInfomation Order(string id, FeatureType feature, string email, string code, bool binded = true)
        {
            // Lifetime and Activated, so Orders never marks such an order Expired unless a test
            // changes IsLifeTime and ExpiredTime.
            return new OrderInfomation { OrderId = id, FeatureType = feature, Email = email, Code = code, Status = OrderStatus.Activated, HasBinded = binded, IsLifeTime = true };
        }

        /// <summary>Writes a saved state with two codes the way SaveConfig writes it and loads it.</summary>
        private static ActivationService LoadTwoCodes()
        {
            var state = new ActivationState();
            state.Users.Add(new UserInfomation { Email = "a@example.com", OrderCode = "CODE-A", Orders = new List<OrderInfomation>
            {
                Order("A1", FeatureType.FirmwareRestore, "a@example.com", "CODE-A"),
                Order("A2", FeatureType.BackupAndRestore, "a@example.com", "CODE-A"),
            } });
            // Not lifetime and one day past expiry, so reading it through Orders sets its Status
            // to Expired.
            var expired = Order("B1", FeatureType.FirmwareRestore, "b@example.com", "CODE-B");
            expired.IsLifeTime = false;
            expired.ExpiredTime = DateTime.Now.AddDays(-1);
            state.Users.Add(new UserInfomation { Email = "b@example.com", OrderCode = "CODE-B", Orders = new List<OrderInfomation> { expired } });
            // FirmwareRestore uses A1 and BackupAndRestore uses A2; FullToolKit has no use of its
            // own.
            state.UsedOrders.Add(new UsedOrder { FeatureType = FeatureType.FirmwareRestore, Email = "a@example.com", Code = "CODE-A", OrderId = "A1" });
            state.UsedOrders.Add(new UsedOrder { FeatureType = FeatureType.BackupAndRestore, Email = "a@example.com", Code = "CODE-A", OrderId = "A2" });
            return Load(state);
        }

        /// <summary>Writes a saved state the way SaveConfig writes it and loads it.</summary>
        private static ActivationService Load(ActivationState state)
        {
            // Encrypted and serialized exactly as SaveConfig does it, so the constructor's
            // decrypt-then-deserialize path reads it back.
            File.WriteAllText(ActivationService.ConfigFilePath, AESManage.AESEncrypt(SerializerHelper.SerializerObject(state), false));
            return new ActivationService();
        }

        [Fact]
        public void VerifyAndBindAreRefusedByTheLicenceServer()
        {
            StartServer();
            var service = new ActivationService();

            Assert.True(ActivationService.IsHasInternetConnection().Result);
            // The server answers 403 with a Message; Post copies that text into LastErrorMessage
            // and returns null, so nothing is stored.
            Assert.Null(service.VerifyOrder("user@example.com", "ANY-CODE"));
            Assert.Contains("accepts no codes", service.LastErrorMessage);
            Assert.Null(service.Bind("user@example.com", "ANY-CODE", new List<OrderInfomation> { Order("X", FeatureType.FullToolKit, "user@example.com", "ANY-CODE", false) }));
            Assert.Contains("accepts no codes", service.LastErrorMessage);
            // Neither refused call changed the state: no codes and no used orders.
            Assert.Empty(service.GetAllUser());
            Assert.False(service.HasBindInfo());
        }

        [Fact]
        public void WithoutTheServerTheConnectivityCheckFails()
        {
            // A port freed just now with no listener, so the GET fails, the exception is caught
            // and false comes back.
            ActivationSettings.Current.LicenseServer = "http://127.0.0.1:" + FreePort() + "/";

            Assert.False(ActivationService.IsHasInternetConnection().Result);
            var service = new ActivationService();
            Assert.Null(service.VerifyOrder("user@example.com", "ANY-CODE"));
            // On a failed connection the message comes from the exception (its inner one when
            // present), so it is not empty.
            Assert.False(string.IsNullOrEmpty(service.LastErrorMessage));
        }

        [Fact]
        public void SavedStateAnswersUsesAndSwitches()
        {
            ActivationService service = LoadTwoCodes();

            Assert.Equal(new[] { "CODE-A", "CODE-B" }, service.GetAllUser().Select(u => u.OrderCode));
            Assert.Equal("A1", service.GetUsedFeatureInfo(FeatureType.FirmwareRestore).OrderId);
            // FullToolKit has no use and its fallback is FullToolKit itself, so the result is
            // null.
            Assert.Null(service.GetUsedFeatureInfo(FeatureType.FullToolKit));
            // A feature with no orders gives an empty list, not null.
            Assert.Empty(service.GetAllFeatureInfo(FeatureType.trialtoolkit));
            List<OrderInfomation> restore = service.GetAllFeatureInfo(FeatureType.FirmwareRestore);
            // Order follows Users then each user's Orders: A1 from CODE-A comes before B1 from
            // CODE-B.
            Assert.Equal(new[] { "A1", "B1" }, restore.Select(o => o.OrderId));
            Assert.Equal(OrderStatus.Expired, restore[1].Status);
            Assert.True(service.HasBindInfo());

            // Replaces the FirmwareRestore use; each feature holds at most one used order.
            service.BindUsedFeature(restore[1]);
            Assert.Equal("B1", service.GetUsedFeatureInfo(FeatureType.FirmwareRestore).OrderId);

            service.UnbindUser("b@example.com", "CODE-B");
            // Dropping CODE-B also drops the use of B1, and with no FullToolKit use to fall back
            // on, the result is null.
            Assert.Null(service.GetUsedFeatureInfo(FeatureType.FirmwareRestore));
            Assert.Equal(new[] { "A1" }, service.GetAllFeatureInfo(FeatureType.FirmwareRestore).Select(o => o.OrderId));
            Assert.Equal("A2", service.GetUsedFeatureInfo(FeatureType.BackupAndRestore).OrderId);

            service.UnbindUser("a@example.com", "CODE-A");
            // Both used orders went with CODE-A's and CODE-B's removal, so the state is empty
            // again.
            Assert.False(service.HasBindInfo());
            Assert.Empty(service.GetAllUser());
        }

        [Fact]
        public void FullToolkitOrderInUseCoversEachFeatureWithoutAnOrderOfItsOwn()
        {
            var state = new ActivationState();
            state.Users.Add(new UserInfomation { Email = "f@example.com", OrderCode = "CODE-F", Orders = new List<OrderInfomation>
            {
                Order("F1", FeatureType.FullToolKit, "f@example.com", "CODE-F"),
                Order("F2", FeatureType.FirmwareRestore, "f@example.com", "CODE-F"),
            } });
            state.UsedOrders.Add(new UsedOrder { FeatureType = FeatureType.FullToolKit, Email = "f@example.com", Code = "CODE-F", OrderId = "F1" });
            state.UsedOrders.Add(new UsedOrder { FeatureType = FeatureType.FirmwareRestore, Email = "f@example.com", Code = "CODE-F", OrderId = "F2" });
            ActivationService service = Load(state);

            // BackupAndRestore has no use of its own and falls back to the FullToolKit use F1,
            // while FirmwareRestore's own F2 takes precedence over the fallback.
            Assert.Equal("F1", service.GetUsedFeatureInfo(FeatureType.BackupAndRestore).OrderId);
            Assert.Equal("F1", service.GetUsedFeatureInfo(FeatureType.FullToolKit).OrderId);
            Assert.Equal("F2", service.GetUsedFeatureInfo(FeatureType.FirmwareRestore).OrderId);
        }

        [Fact]
        public void SaveConfigThenAFreshLoadGivesTheSame()
        {
            ActivationService service = LoadTwoCodes();
            service.BindUsedFeature(FeatureType.BackupAndRestore, "b@example.com", "CODE-B", "B1");
            service.SaveConfig();
            // The file holds ciphertext, so no code appears in plain text.
            Assert.DoesNotContain("CODE-A", File.ReadAllText(ActivationService.ConfigFilePath));

            var loaded = new ActivationService();

            Assert.Equal(new[] { "CODE-A", "CODE-B" }, loaded.GetAllUser().Select(u => u.OrderCode));
            Assert.Equal("B1", loaded.GetUsedFeatureInfo(FeatureType.BackupAndRestore).OrderId);
            // The use loaded from the original state survives the save and reload alongside the
            // new B1 use.
            Assert.Equal("A1", loaded.GetUsedFeatureInfo(FeatureType.FirmwareRestore).OrderId);
        }

        [Fact]
        public void BuyUrlCarriesTheFeatureAndTheSwidSetLast()
        {
            // SetSwid stores static values that GetBuyURL reads, giving BuyPage +
            // "?feature=FirmwareRestore&swid=TokenToAdditioanl_ActivateMessage".
            URLManager.SetSwid(URLModuleType.TokenToAdditioanl, URLPositionType.ActivateMessage);
            string url = URLManager.GetBuyURL(FeatureType.FirmwareRestore);
            // BuyPage may be empty when no settings file exists; the URL then starts with "?".
            Assert.StartsWith(ActivationSettings.Current.BuyPage + "?", url);
            Assert.Contains("feature=FirmwareRestore", url);
            Assert.EndsWith("swid=TokenToAdditioanl_ActivateMessage", url);

            URLManager.SetSwid(URLModuleType.TokenToExpire, URLPositionType.ActivateMessage);
            Assert.EndsWith("swid=TokenToExpire_ActivateMessage", URLManager.GetBuyURL(FeatureType.FullToolKit));
            Assert.Equal(URLModuleType.TokenToExpire, URLManager.LastURLModuleType);
        }

        [Fact]
        public void ActivationChangesReachEverySubscriberOfTheOneEvent()
        {
            int calls = 0;
            EventTool.GetEvent<EventActivationInfoChanged>().Subscribe(() => calls++);
            EventTool.GetEvent<EventActivationInfoChanged>().Subscribe(() => calls++);
            // Both subscriptions went to the same event instance, so the single Publish below
            // increments calls twice.
            Assert.Same(EventTool.GetEvent<EventActivationInfoChanged>(), EventTool.GetEvent<EventActivationInfoChanged>());

            EventTool.GetEvent<EventActivationInfoChanged>().Publish();

            Assert.Equal(2, calls);
        }
    }
}

/*
 * Makes a driver package on the host, asks AppleComponentLoader.Prepare for the driver paths, then
 * runs a DeviceManager for the given number of seconds before Stop. The three handlers are
 * attached before Start is called. For each connected phone, the connect handler prints its
 * properties, runs one sync query and fetches one file relay archive. Disconnects and failed
 * connects are only printed. If Start returns false, the program ends at once.
 */
using System;
using System.IO;
using System.Threading;
using AppleComponentSupport.SupportService;
using IPhoneConnector;
using Microsoft.Win32;

namespace DeviceExample
{
    /// <summary>
    /// Prepares the Apple driver component, starts the device manager and prints each phone that
    /// connects or goes, for the number of seconds given as the argument (default 3). The iTunes
    /// package it looks for is host state, so the example makes it: a package folder with
    /// placeholder files and its registry entry.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // int.Parse throws on an argument that is not a number; the default 3 gives a 3000 ms
            // wait below.
            int seconds = args.Length > 0 ? int.Parse(args[0]) : 3;
            // Runs before Prepare, so the folder and registry entry it writes are already there
            // when Prepare looks for the package.
            MakeiTunesPackage();
            IAppleComponent component = AppleComponentLoader.Prepare();
            Console.WriteLine("driver: {0}", component.iTunesMobileDevicePath);

            var manager = new DeviceManager();
            manager.PhoneConnected += phone =>
            {
                var p = phone.IPhoneProperty;
                Console.WriteLine("connected: {0} | {1} | {2} | iOS {3} | {4} | battery {5}%",
                    p["DeviceName"], p["ProductType"], phone.DeviceFamily, p["ProductVersion"], phone.SerialNumber, p["BatteryCurrentCapacity"]);

                var sync = new MobileSyncService();
                sync.InitSyncService(phone);
                sync.StartMobileSyncService();
                // The query is sent only when StartMobileSyncService left MobileSyncStatus true;
                // otherwise reply stays null and "no reply" is printed, and Stop runs in both
                // cases.
                var reply = sync.MobileSyncStatus ? sync.StartQuerySessionWithDomain("com.apple.Contacts") : null;
                Console.WriteLine("  sync query: {0}", reply == null ? "no reply" : string.Join(", ", reply));
                sync.StopMobileSyncService();

                // The file name starts with the serial number, so each phone writes its own file
                // in the temp device-example folder.
                string relayFile = Path.Combine(Path.GetTempPath(), "device-example", phone.SerialNumber + "-Network");
                bool fetched = new FileRelayService(phone).GetFiles("Network", relayFile);
                // The file length is read only when GetFiles reported success, so a failed fetch
                // never touches a file that may not exist.
                Console.WriteLine("  file relay: {0}", fetched ? new FileInfo(relayFile).Length + " bytes of Network" : "nothing fetched");
            };
            manager.PhoneDisconnected += phone => Console.WriteLine("disconnected: {0}", phone.SerialNumber);
            // error can be null, in which case the text "connect failed" is printed instead of an
            // exception type name.
            manager.PhoneConnectFailed += (phone, error) => Console.WriteLine("not connected: {0}", error == null ? "connect failed" : error.GetType().Name);

            string coreFoundation = Path.Combine(component.CoreFoundationFolder, "CoreFoundation.dll");
            // The last argument is an empty string; on false the sleep and Stop are skipped.
            if (!manager.Start(component.iTunesMobileDevicePath, coreFoundation, component.CoreFoundationFolder, ""))
            {
                Console.WriteLine("the driver did not start");
                return;
            }
            // Phones are reported by the handlers during this wait; Phones.Count is read once,
            // after it.
            Thread.Sleep(seconds * 1000);
            Console.WriteLine("phones: {0}", manager.Phones.Count);
            manager.Stop();
        }

        private static void MakeiTunesPackage()
        {
            // The folder layout is the executable and CoreFoundation.dll at the root, and the two
            // driver libraries under AMDS64; repeated runs overwrite the same files.
            string package = Path.Combine(Path.GetTempPath(), "device-example", "iTunesPackage");
            Directory.CreateDirectory(Path.Combine(package, "AMDS64"));
            File.WriteAllText(Path.Combine(package, "iTunes.exe"), "placeholder");
            File.WriteAllText(Path.Combine(package, "CoreFoundation.dll"), "placeholder");
            File.WriteAllText(Path.Combine(package, "AMDS64", "iTunesMobileDevice.dll"), "placeholder");
            File.WriteAllText(Path.Combine(package, "AMDS64", "AirTrafficHost.dll"), "placeholder");
            // CreateSubKey also opens the key when it exists, so a second run just sets the same
            // three values again.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\AppleInc.iTunes_example"))
            {
                key.SetValue("DisplayName", "iTunes");
                // Points the entry at the folder made above.
                key.SetValue("PackageRootFolder", package);
                key.SetValue("PackageID", "AppleInc.iTunes_12.11.0.26_x64__example");
            }
        }
    }
}

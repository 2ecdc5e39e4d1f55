/*
 * Base for device tests: each instance makes its own folder under /tmp, puts a placeholder driver
 * file in it, and points an environment variable at it, so devices made there are the ones the
 * driver reports. Tests make devices with MakeDevice and start managers with Start. They poll with
 * WaitFor or WaitUntil because connections arrive asynchronously. Managers holds what Dispose must
 * stop, and ConnectErrors holds the failures that tests inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IPhoneConnector;

namespace Tests
{
    /// <summary>
    /// Device folders for the driver stand-in (stubs/iTunesMobileDevice.c) under a fresh root, and
    /// a DeviceManager started on them, as the program starts it.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps one test's devices hidden from another.
        /// </summary>
        protected readonly string Root = Path.Combine("/tmp", "devices-" + Guid.NewGuid().ToString("N"));
        protected readonly string Driver;
        protected readonly List<DeviceManager> Managers = new List<DeviceManager>();
        protected readonly List<Exception> ConnectErrors = new List<Exception>();
        /// <summary>
        /// Six characters placed before each serial in folder names and UDIDs, so names from
        /// different tests and runs never collide.
        /// </summary>
        private readonly string _prefix = Guid.NewGuid().ToString("N").Substring(0, 6);

        protected DeviceTest()
        {
            Directory.CreateDirectory(Root);
            Driver = Path.Combine(Root, "iTunesMobileDevice.dll");
            // Only the path is passed to Start; nothing here reads the text.
            File.WriteAllText(Driver, "placeholder");
            // The variable is process-wide and each instance overwrites it, so two tests running
            // at once would see each other's root.
            Environment.SetEnvironmentVariable("IPHONE_STANDIN_DEVICES", Root);
        }

        /// <summary>
        /// Makes a device folder; serial is also its folder name. Extra lines go to properties,
        /// flags become files (untrusted, locked, wireless, jailbroken).
        /// </summary>
        protected string MakeDevice(string serial, string productType = "iPhone12,1", string productVersion = "14.2", string extra = "", params string[] flags)
        {
            // For serial AAA1 and prefix 1a2b3c the folder is 1a2b3cAAA1, while SerialNumber
            // inside stays AAA1.
            string folder = Path.Combine(Root, _prefix + serial);
            Directory.CreateDirectory(Path.Combine(folder, "afc"));
            // Writes one key=value per line with a trailing newline. An empty extra adds only a
            // blank line, and extra may hold several lines. A key with a slash names a domain, as
            // com.apple.mobile.battery/BatteryCurrentCapacity does.
            File.WriteAllText(Path.Combine(folder, "properties"), string.Join("\n", new[]
            {
                "DeviceName=Phone " + serial, "DeviceClass=iPhone", "ProductType=" + productType, "ProductVersion=" + productVersion,
                "SerialNumber=" + serial, "UniqueDeviceID=udid-" + _prefix + serial, "UniqueChipID=1234567890123",
                "com.apple.mobile.battery/BatteryCurrentCapacity=64", extra,
            }) + "\n");
            foreach (string flag in flags)
            {
                // Only the flag file's existence matters, so it is written empty.
                File.WriteAllText(Path.Combine(folder, flag), "");
            }
            return folder;
        }

        protected DeviceManager Start(bool supportWifi = false, FileSystemAccess access = FileSystemAccess.Standard)
        {
            var manager = new DeviceManager(access, supportWifi);
            // The lock is there because the event can fire on another thread while the test reads
            // the list.
            manager.PhoneConnectFailed += (phone, error) => { lock (ConnectErrors) ConnectErrors.Add(error); };
            // A false result becomes an exception, so the test fails at setup instead of later
            // with a null phone.
            if (!manager.Start(Driver, "", "", ""))
            {
                throw new InvalidOperationException("the device manager did not start");
            }
            Managers.Add(manager);
            return manager;
        }

        protected static T WaitFor<T>(Func<T> probe, int milliseconds = 5000) where T : class
        {
            // Probes every 50 ms and then once more after time runs out, so null means the last
            // try failed too; 5000 ms gives up to 100 probes plus the final one.
            for (int waited = 0; waited < milliseconds; waited += 50)
            {
                T value = probe();
                if (value != null) return value;
                Thread.Sleep(50);
            }
            return probe();
        }

        protected static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            // Maps true to a non-null empty string, which stops WaitFor, and false to null, which
            // keeps it polling.
            return WaitFor(() => condition() ? "" : null, milliseconds) != null;
        }

        /// <summary>The folder of a device made with MakeDevice.</summary>
        protected string DeviceFolder(IPhone phone)
        {
            // Single throws if no folder, or more than one, ends with the serial.
            return Directory.GetDirectories(Root).Single(d => d.EndsWith(phone.SerialNumber));
        }

        protected static IPhone Phone(DeviceManager manager, string serial)
        {
            // Gives null if the phone hasn't appeared within five seconds.
            return WaitFor(() => manager.Phones.FirstOrDefault(p => p.SerialNumber == serial));
        }

        /// <summary>Starts a manager and waits for the phone of a device made with MakeDevice.</summary>
        protected IPhone Connect(string serial, string productVersion = "14.2", string extra = "")
        {
            MakeDevice(serial, productVersion: productVersion, extra: extra);
            return Phone(Start(), serial);
        }

        public virtual void Dispose()
        {
            // Stops every manager before deleting Root, so none of them is still watching device
            // folders.
            foreach (DeviceManager manager in Managers)
            {
                manager.Stop();
            }
            Directory.Delete(Root, true);
        }
    }
}

/*
 * Tests that AppleComponentLoader.Prepare finds a package registered under the current user's
 * AppModel package repository key, copies its libraries into a fixed driver folder under
 * CommonApplicationData, and reports the resulting paths. Each test builds a package folder with
 * MakePackage and registers it in the registry. The constructor and Dispose both call
 * RemovePackagesAndDriver, so no registry entry or driver folder carries over between tests. Both
 * the key and the folder are shared by the whole machine, so the tests rely on the assembly
 * setting that runs them one at a time.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using AppleComponentSupport.SupportService;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Folder and Id come from the base class: Folder is the parent of each package folder, and Id
    /// keeps package IDs unique.
    /// </summary>
    public class AppleComponentTests : TempFolderTest
    {
        /// <summary>
        /// Path relative to HKEY_CURRENT_USER; the tests create and delete package subkeys under
        /// it.
        /// </summary>
        private const string Packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        /// <summary>
        /// Machine-wide folder outside the test's temp folder, so it has to be deleted explicitly.
        /// </summary>
        private readonly string _driver = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "calriVioDNA", "AppleDriver");

        public AppleComponentTests()
        {
            // Clears leftovers from an earlier run, which may have been aborted, before the test
            // registers its own package.
            RemovePackagesAndDriver();
        }

        public override void Dispose()
        {
            // Cleans up again, so the next test starts with no driver folder and no registered
            // package.
            RemovePackagesAndDriver();
            base.Dispose();
        }

        /// <summary>The component takes the first registered iTunes package, and copies into a machine-wide
        /// driver folder: only the test's package may be there, and each test starts with no driver folder.</summary>
        private void RemovePackagesAndDriver()
        {
            // The delete is recursive because the folder holds an AMDS32 subfolder.
            if (Directory.Exists(_driver)) Directory.Delete(_driver, true);
            // CreateSubKey opens the key or creates it if absent, so the enumeration below also
            // works when no packages are registered.
            using (RegistryKey packages = Registry.CurrentUser.CreateSubKey(Packages))
            {
                foreach (string name in packages.GetSubKeyNames())
                {
                    using (RegistryKey package = packages.OpenSubKey(name))
                    {
                        // Calling Equals on the literal copes with a subkey that has no
                        // DisplayName, where GetValue gives null; only the entries with
                        // DisplayName "iTunes" are removed.
                        if ("iTunes".Equals(package.GetValue("DisplayName")))
                        {
                            // Deleting inside the loop is fine because GetSubKeyNames returned an
                            // array rather than a live view.
                            packages.DeleteSubKeyTree(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lays out a package: CoreFoundation.dll at the root holds the package ID, so a test can
        /// tell which package was copied, and the 64- and 32-bit folders get different contents. A
        /// non-null version adds an executable that carries it, while null leaves no executable.
        /// Returns the package folder.
        /// </summary>
        private string MakePackage(string packageId, string version)
        {
            string package = Path.Combine(Folder, packageId);
            Directory.CreateDirectory(Path.Combine(package, "AMDS64"));
            Directory.CreateDirectory(Path.Combine(package, "AMDS32"));
            File.WriteAllText(Path.Combine(package, "CoreFoundation.dll"), "cf " + packageId);
            File.WriteAllText(Path.Combine(package, "AMDS64", "iTunesMobileDevice.dll"), "driver");
            File.WriteAllText(Path.Combine(package, "AMDS64", "AirTrafficHost.dll"), "ath");
            File.WriteAllText(Path.Combine(package, "AMDS32", "iTunesMobileDevice.dll"), "driver32");
            if (version != null)
            {
                var options = new CompilerParameters { OutputAssembly = Path.Combine(package, "iTunes.exe"), GenerateExecutable = true };
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                    "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")] class P { static void Main() {} }");
                // A compile failure fails the test here instead of showing up later as a wrong
                // driver path.
                Assert.Empty(results.Errors);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Packages + @"\" + packageId))
            {
                key.SetValue("DisplayName", "iTunes");
                key.SetValue("PackageRootFolder", package);
                key.SetValue("PackageID", packageId);
            }
            return package;
        }

        [Fact]
        public void StorePackageIsCopiedOncePerVersionAndPathsFollowTheLevel()
        {
            string id = "AppleInc.iTunes_" + Id;
            MakePackage(id, null);

            IAppleComponent component = AppleComponentLoader.Prepare();

            // With no executable the test expects the driver at the root of the copy, taken from
            // AMDS64, with the 32-bit copy kept under AMDS32 and the package ID recorded in
            // UWPiTunesVersion.info.
            Assert.Equal(_driver, component.CoreFoundationFolder);
            Assert.Equal(Path.Combine(_driver, "iTunesMobileDevice.dll"), component.iTunesMobileDevicePath);
            Assert.Equal("ath", File.ReadAllText(Path.Combine(_driver, "AirTrafficHost.dll")));
            Assert.Equal("cf " + id, File.ReadAllText(Path.Combine(_driver, "CoreFoundation.dll")));
            Assert.Equal("driver32", File.ReadAllText(Path.Combine(_driver, "AMDS32", "iTunesMobileDevice.dll")));
            Assert.Equal(id, File.ReadAllText(Path.Combine(_driver, "UWPiTunesVersion.info")));
            // Prepare is expected to add the driver folder to this process's PATH.
            Assert.Contains(_driver, Environment.GetEnvironmentVariable("PATH"));

            // The deleted file stays deleted, which shows that an unchanged package ID, as
            // recorded in the .info file, skips the copy.
            File.Delete(Path.Combine(_driver, "CoreFoundation.dll"));
            AppleComponentLoader.Prepare();
            Assert.False(File.Exists(Path.Combine(_driver, "CoreFoundation.dll")));
        }

        [Fact]
        public void NewerPackageResolvesTheHighLevelDriver()
        {
            string id = "AppleInc.iTunes_high_" + Id;
            MakePackage(id, "12.11.0.26");

            IAppleComponent component = AppleComponentLoader.Prepare();

            Assert.Equal("12.11.0.26", component.iTunesVersion);
            // With a version present, the expected driver is MobileDevice.dll under AMDS32 instead
            // of iTunesMobileDevice.dll at the root.
            Assert.Equal(Path.Combine(_driver, "AMDS32", "MobileDevice.dll"), component.iTunesMobileDevicePath);
            Assert.Equal("cf " + id, File.ReadAllText(Path.Combine(_driver, "CoreFoundation.dll")));
        }

        [Fact]
        public void AbsentPackageLeavesThePathsEmpty()
        {
            // With no registered package, Prepare gives empty strings rather than null.
            IAppleComponent component = AppleComponentLoader.Prepare();

            Assert.Equal("", component.iTunesMobileDevicePath);
            Assert.Equal("", component.CoreFoundationFolder);
        }
    }
}

/*
 * Covers the AES helpers in SecurityLib, signer checks on Authenticode-signed files, the folders
 * PathProvider builds and names, and two SoftwareInfo helpers. Several of these classes keep
 * static state or read the registry and environment, so tests save and restore what they change in
 * finally blocks. The signer test needs openssl and osslsigncode on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using PathConfig;
using SecurityLib;
using SoftwareConfig;
using Xunit;

namespace Tests
{
    public class SecurityLibTests : TempFolderTest
    {
        private static void RoundTrip(string text)
        {
            // The result must differ from the input, parse as Base64 (a bad string throws and
            // fails the test) and decrypt back to the same text.
            string secret = AESManage.AESEncrypt(text, false);
            Assert.NotEqual(text, secret);
            Convert.FromBase64String(secret);
            Assert.Equal(text, AESManage.AESDecrypt(secret, false));
        }

        [Fact]
        public void AesRoundTripsInBothModesWithEveryKeyLength()
        {
            // AesKey and IsRgbIVAES are static, so the original key is saved and both are reset in
            // finally for other tests.
            byte[] saved = AESManage.AesKey;
            try
            {
                foreach (bool rgbIV in new[] { false, true })
                {
                    AESManage.IsRgbIVAES = rgbIV;
                    // A null key exercises the default key. The custom keys cover a short key,
                    // exactly 32 characters, 40 characters, and one starting with non-ASCII
                    // characters.
                    AESManage.AesKey = null;
                    RoundTrip("default key text");
                    foreach (string key in new[] { "short", new string('k', 32), new string('l', 40), "密钥" + new string('m', 38) })
                    {
                        AESManage.SetAESPasswordKey(key);
                        RoundTrip("some text, 中文");
                    }
                }
                AESManage.IsRgbIVAES = false;
                // Text encrypted with a 40-character key decrypts with its first 32 characters, so
                // only those 32 are expected to count.
                AESManage.SetAESPasswordKey(new string('l', 40));
                string longKeySecret = AESManage.AESEncrypt("x", false);
                AESManage.SetAESPasswordKey(new string('l', 32));
                Assert.Equal("x", AESManage.AESDecrypt(longKeySecret, false));
                // Input that is not Base64 decrypts to an empty string rather than throwing.
                Assert.Equal("", AESManage.AESDecrypt("not base64 !", false));
            }
            finally
            {
                AESManage.IsRgbIVAES = false;
                AESManage.AesKey = saved;
            }
        }

        [Fact]
        public void NetAesCbcRoundTripsWholeBlocks()
        {
            byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            byte[] plain = Encoding.ASCII.GetBytes("0123456789abcdef0123456789ABCDEF");
            var aes = new NetAESCBC(key, NetAESCBC.ZERO_IV);
            byte[] secret = aes.EncryptCBC(plain);
            // The 32-byte plaintext is two whole 16-byte blocks and the ciphertext is also 32
            // bytes, so no padding block is expected.
            Assert.Equal(32, secret.Length);
            Assert.NotEqual(plain, secret);
            Assert.Equal(plain, new NetAESCBC(key, NetAESCBC.ZERO_IV).DecryptCBC(secret));
        }

        private void Run(string file, string args)
        {
            var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // stall the child.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void CheckNameOfSignerReadsTheSignersSubject()
        {
            string unsigned = Path.Combine(Folder, "unsigned.dll");
            // A copy of a library assembly serves as the unsigned file. A self-signed certificate
            // with CN Test Signer, valid for two days, then signs it through osslsigncode in
            // Folder.
            File.Copy(typeof(Signature).Assembly.Location, unsigned);
            Assert.False(Signature.CheckNameOfSigner(unsigned, "Test Signer"));

            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=Test Signer\" -keyout key.pem -out cert.pem");
            Run("osslsigncode", "sign -certs cert.pem -key key.pem -in unsigned.dll -out signed.dll");
            string signed = Path.Combine(Folder, "signed.dll");
            // Only the matching subject name gives true.
            Assert.True(Signature.CheckNameOfSigner(signed, "Test Signer"));
            Assert.False(Signature.CheckNameOfSigner(signed, "Someone Else"));
        }
    }

    public class PathConfigTests : TempFolderTest
    {
        [Fact]
        public void AppDataFoldersAreMadeUnderVendorAndProject()
        {
            string appData = PathProvider.GetAppDataPath();
            // The app data folder is ApplicationData, then RunIncName, then the project name, and
            // getting each path also creates the folder; the IPSW path is only compared.
            string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SoftwareInfo.RunIncName, PathProvider.GetProjectName());
            Assert.Equal(expected, appData);
            Assert.True(Directory.Exists(appData));
            Assert.Equal(Path.Combine(appData, "Configue"), PathProvider.GetAppConfigPath());
            Assert.True(Directory.Exists(Path.Combine(appData, "Configue")));
            Assert.Equal(Path.Combine(appData, "Account", "Login"), PathProvider.GetUMSSettingConfigDir());
            Assert.True(Directory.Exists(Path.Combine(appData, "Account", "Login")));
            Assert.Equal(Path.Combine(appData, "IPSW"), PathProvider.GetIPSWPath());
        }

        [Fact]
        public void ExtractFolderDeletesTakenNumberedFoldersAndReturnsTheFirstFreeName()
        {
            string extract = Path.Combine(Folder, "Extract");
            Assert.Equal(Path.Combine(extract, "iPhone Temporary Files"), PathProvider.GetIPSWExtractFolderPath(Folder));
            Assert.True(Directory.Exists(extract));

            Directory.CreateDirectory(Path.Combine(extract, "iPhone Temporary Files"));
            Directory.CreateDirectory(Path.Combine(extract, "iPhone Temporary Files 1"));
            File.WriteAllText(Path.Combine(extract, "iPhone Temporary Files 1", "x"), "x");
            // With the base name and the " 1" name both taken, one of them not empty, the call
            // deletes both and returns the " 2" name without creating it, leaving Extract empty.
            Assert.Equal(Path.Combine(extract, "iPhone Temporary Files 2"), PathProvider.GetIPSWExtractFolderPath(Folder));
            Assert.Empty(Directory.GetDirectories(extract));
        }

        [Fact]
        public void DownloadFolderIsTheKnownFolderOfTheShell()
        {
            // Expects HOME/Downloads on this host.
            Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Downloads"), PathProvider.GetDownloadSpecialFolder());
        }

        [Fact]
        public void ProjectNameIsTrimmedAndUnlistedNamesStay()
        {
            // Surrounding spaces are removed, and a name that matches no entry is returned as it
            // stands.
            Assert.Equal("Other", PathProvider.MacthProjectName("  Other "));
        }
    }

    public class SoftwareConfigTests
    {
        [Fact]
        public void Md5IsUppercaseHex()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", SoftwareInfo.GetStringMD5("abc"));
        }

        [Fact]
        public void OldWayFallsBackToTheRegistryProductIdAndIsCached()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // If the machine has no ProductId, a made-up one is written so the fallback has a
            // value to return.
            string productId = (string)Registry.GetValue(key, "ProductId", null);
            if (string.IsNullOrEmpty(productId))
            {
                productId = "00000-TEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Registry.SetValue(key, "ProductId", productId);
            }

            Assert.Equal(productId, SoftwareInfo.GetComputerCpuID());

            // After the first read the registry value is changed, yet the original id is still
            // expected, which shows it is cached; finally writes the original back.
            Registry.SetValue(key, "ProductId", "changed");
            try
            {
                Assert.Equal(productId, SoftwareInfo.GetComputerCpuID());
            }
            finally
            {
                Registry.SetValue(key, "ProductId", productId);
            }
        }
    }
}

/*
 * Resolves, and mostly creates, the per-user folders the application writes to: a data root, with
 * configuration, account-login and IPSW folders under it, plus the Downloads known folder and an
 * unused extraction folder name. GetAppDataPath is the hub. It tries the .NET special-folder API,
 * then the Explorer Shell Folders registry value, then a folder under Documents. It then appends
 * SoftwareInfo.RunIncName and the name from GetProjectName, which is derived from the AppDomain
 * friendly name.
 */
using LogLib;
using RegistryLib;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using SoftwareConfig;

namespace PathConfig
{
    public static class PathProvider
    {

        /// <summary>
        /// The shell allocates the returned string buffer and the caller must release it with
        /// CoTaskMem, as done after the copy in GetDownloadSpecialFolder.
        /// </summary>
        [DllImport("Shell32.dll")]
        private static extern int SHGetKnownFolderPath(
          [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
          uint dwFlags,
          IntPtr hToken,
          out IntPtr ppszPath);
        /// <summary>
        /// Known-folder GUID handed to SHGetKnownFolderPath; it is parsed into a Guid on every
        /// call.
        /// </summary>
        private static string downloadFolderGuid = "{374DE290-123F-4565-9164-39C4925E467B}";
        /// <summary>
        /// Get ApplicationData path
        /// </summary>
        public static string GetAppDataPath()
        {
            string folderPath = "";
            try
            {
                folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("SHGetSpecialFolderPath Error," + ex.Message);
                folderPath = "";
            }

            // Each fallback runs only while folderPath is still empty, so an empty result from
            // GetFolderPath also leads to the registry lookup.
            if (string.IsNullOrEmpty(folderPath))
            {
                try
                {
                    Register re = new Register(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders\", RegDomain.HKEY_CURRENT_USER);
                    if (re.IsSubKeyExist())
                    {
                        // If the value read is null, ToString throws, the catch below clears
                        // folderPath, and the Documents fallback runs next.
                        folderPath = re.ReadRegeditKey("AppData").ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogMessager.WriteInfo("Register FolderPath Error," + ex.Message);
                    folderPath = "";
                }
            }

            if (string.IsNullOrEmpty(folderPath))
            {
                // The last fallback is Documents\AppData, created if missing; if Documents itself
                // does not exist, folderPath stays empty and the method returns "".
                string osrootDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);// path to create 

                if (Directory.Exists(osrootDir))
                {
                    osrootDir = Path.Combine(osrootDir, "AppData");
                    if (!Directory.Exists(osrootDir))
                    {
                        System.IO.Directory.CreateDirectory(osrootDir);
                    }
                    folderPath = osrootDir;
                }
            }

            // For example, a Roaming root becomes Roaming\<RunIncName>\<project name>, created if
            // missing; an empty path skips this step and is returned as "".
            if (!string.IsNullOrEmpty(folderPath))
            {
                folderPath = Path.Combine(folderPath, SoftwareInfo.RunIncName);
                folderPath = Path.Combine(folderPath, GetProjectName());

                if (!Directory.Exists(folderPath))
                {
                    System.IO.Directory.CreateDirectory(folderPath);
                }
            }

            return folderPath;
        }


        public static string GetAppConfigPath()
        {
            // The folder name "Configue" is the name used on disk, so changing it would point at a
            // different folder.
            return FileLib.FileUtil.CreateFolder(GetAppDataPath(), "Configue");
        }

        public static string GetProjectName()
        {
            string proName = "";
            try
            {
                if (AppDomain.CurrentDomain != null && !string.IsNullOrEmpty(AppDomain.CurrentDomain.FriendlyName))
                {
                    // For a friendly name such as "AnyUnlock.exe", the text before the first dot,
                    // "AnyUnlock", becomes the project name.
                    string[] condomainStr = AppDomain.CurrentDomain.FriendlyName.Split('.');

                    if (condomainStr != null && condomainStr.Length > 0)
                    {
                        proName = condomainStr[0];
                    }
                    else
                    {
                        proName = Assembly.GetExecutingAssembly().ManifestModule.Name;
                        if (!string.IsNullOrEmpty(proName))
                        {
                            proName = proName.Replace(".", "").Replace("exe", "").Replace("EXE", "");
                        }
                    }
                }
                else
                {
                    // This path is used when there is no friendly name: "Tool.exe" loses its dots
                    // and "exe", giving "Tool".
                    proName = Assembly.GetExecutingAssembly().ManifestModule.Name;
                    if (!string.IsNullOrEmpty(proName))
                    {
                        proName = proName.Replace(".", "").Replace("exe", "");
                    }
                }

            }
            catch
            {
                // Any exception yields a 14-digit timestamp down to the second, so data then lands
                // in a folder that differs from run to run.
                proName = DateTime.Now.ToString("yyyyMMddHHmmss");
            }

            proName = MacthProjectName(proName);
            return proName;
        }

        /// <summary>
        /// Returns the trimmed name; the single listed case maps the name to the same value.
        /// </summary>
        public static string MacthProjectName(string proName) {
            string mpro = proName.Trim();

            switch (mpro) {
                case "AnyUnlock":
                    mpro = "AnyUnlock";
                    break;
            }

            return mpro;
        }

        public static string GetDownloadSpecialFolder()
        {

            string tempfolderPath = "";

            IntPtr path = IntPtr.Zero;
            // A non-negative HRESULT means success; the zero token asks for the current user's
            // folder.
            if (SHGetKnownFolderPath(new Guid(downloadFolderGuid), 0x00004000, new IntPtr(0), out path) >= 0)
            {
                tempfolderPath = Marshal.PtrToStringUni(path);
                // The managed copy is made first, so freeing the native buffer right after is
                // required and leaves the result intact.
                Marshal.FreeCoTaskMem(path);
            }
            else
            {
                // On failure the method returns "" rather than throwing.
                Console.WriteLine("Path not available.");
            }


            return tempfolderPath;
        }


        /// <summary>
        /// Creates IPSWFolder\Extract and returns a candidate folder path inside it without
        /// creating that folder.
        /// </summary>
        public static string GetIPSWExtractFolderPath(string IPSWFolder)
        {
            string ipswextract = Path.Combine(IPSWFolder, "Extract");
            if (!Directory.Exists(ipswextract))
            {
                System.IO.Directory.CreateDirectory(ipswextract);
            }

            string TempFileName = "iPhone Temporary Files";
            int index = 0;
            string TempExtractFolder = Path.Combine(ipswextract, TempFileName);

            // Each existing candidate is passed to TryDeleteFolder and the next suffix is tried,
            // so "iPhone Temporary Files" existing leads to a check of "iPhone Temporary Files 1",
            // and so on.
            while (Directory.Exists(TempExtractFolder))
            {
                FileLib.FileUtil.TryDeleteFolder(TempExtractFolder);
                index++;
                string newFolderName = TempFileName + " " + index.ToString();
                TempExtractFolder = Path.Combine(ipswextract, newFolderName);

            }

            return TempExtractFolder;
        }

        public static string GetUMSSettingConfigDir() {
            // If GetAppDataPath returns "", Path.Combine gives the relative path Account\Login,
            // which resolves against the current directory.
            string umslogindir = Path.Combine(Path.Combine(GetAppDataPath(), "Account"), "Login");
            if (!Directory.Exists(umslogindir))
            {
                System.IO.Directory.CreateDirectory(umslogindir);
            }
            return umslogindir;
        }

        public static string GetIPSWPath()
        {
            return FileLib.FileUtil.CreateFolder(GetAppDataPath(), "IPSW");
        }

    }
}

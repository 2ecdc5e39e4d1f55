/*
 * Finds a packaged (Store) iTunes install for the current user through the per-user package
 * repository in the registry. It copies that install's Apple device DLLs and helper executables
 * into a fixed folder under the common application data folder, then starts
 * AppleMobileDeviceProcess.exe from the copy. Init drives the sequence: GetiTunesDir fills the
 * install path, product version, package ID, kind and level, and LaunchMobileSupport recopies only
 * when the package ID differs from the one cached in a version file. After copying, InitPathInfo
 * resolves each component path under the copy. Copy failures are counted per exception type,
 * logged, and keep the cache from being updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using LogLib;

namespace AppleComponentSupport.SupportService
{
    /// <summary>
    /// Apple component provider for packaged iTunes; all state lives in instance fields, so Init
    /// must run before AMDSExePath or the resolved component paths hold anything useful.
    /// </summary>
    class MicrosoftiTunesUtil : IAppleComponent
    {
        /// <summary>
        /// True only while LaunchMobileSupport is killing processes, copying files and relaunching,
        /// so other code can tell that the driver folder is being rewritten.
        /// </summary>
        public bool IsFileCopying { get; set; }

        /// <summary>
        /// Walks every package entry and stops at the first whose DisplayName is exactly "iTunes"
        /// and whose PackageRootFolder is an existing directory; if none matches, every field it
        /// would set keeps its previous value. Registry or IO exceptions end the search and are
        /// only logged.
        /// </summary>
        private void GetiTunesDir()
        {
            try
            {
                // Opened from HKEY_CURRENT_USER, so only packages registered for the account
                // running this code are found; a missing key leaves the search empty without
                // error.
                RegistryKey packagesRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
                if (packagesRegKey != null)
                {
                    string[] subKeyNames = packagesRegKey.GetSubKeyNames();
                    foreach (string subKey in subKeyNames)
                    {
                        RegistryKey tempSubKey = packagesRegKey.OpenSubKey(subKey);
                        if (tempSubKey != null)
                        {
                            object displayName = tempSubKey.GetValue("DisplayName");
                            if (displayName != null && displayName.ToString().Equals("iTunes"))
                            {
                                object ValuePackageRootFolder = tempSubKey.GetValue("PackageRootFolder");
                                if (ValuePackageRootFolder != null
                                    && !string.IsNullOrEmpty(ValuePackageRootFolder.ToString())
                                    && System.IO.Directory.Exists(ValuePackageRootFolder.ToString()))
                                {
                                    _iTunesPath = ValuePackageRootFolder.ToString();
                                    // Runs as soon as _iTunesPath is set, because it reads
                                    // iTunes.exe from that folder.
                                    GetiTunesVersion();

                                    // The package ID, not the file version, becomes
                                    // _currentItunesVersion; LaunchMobileSupport compares it with
                                    // the cached text to decide whether to recopy. A missing ID
                                    // leaves it as the empty string.
                                    object ValuePackageID = tempSubKey.GetValue("PackageID");
                                    if (ValuePackageID != null && !string.IsNullOrEmpty(ValuePackageID.ToString()))
                                    {
                                        _currentItunesVersion = ValuePackageID.ToString();
                                        LogMessager.WriteInfo("GetWinStoreiTunesVersion: " + this._currentItunesVersion);
                                    }
                                    _iTunesKind = iTunesKind.Microsoft;

                                    // Called after the kind is set to Microsoft, since
                                    // SetiTunesLevel does nothing for any other kind.
                                    SetiTunesLevel();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo("GetWinStoreiTunesDir Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Takes ProductVersion from the iTunes.exe file resource; if the executable is absent the
        /// version is left unchanged.
        /// </summary>
        private void GetiTunesVersion()
        {
            LogMessager.WriteInfo("GetWinStoreiTunesDir: " + _iTunesPath);
            string iTunesExePath = System.IO.Path.Combine(_iTunesPath, "iTunes.exe");
            if (System.IO.File.Exists(iTunesExePath))
            {
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(iTunesExePath);
                if (fv != null)
                {
                    iTunesVersion = fv.ProductVersion;

                    LogMessager.WriteInfo("GetWinStoreiTunesVersion: " + this.iTunesVersion);
                }
            }
        }

        /// <summary>
        /// Does nothing when no packaged install was found. Otherwise it prepares the driver folder
        /// and, depending on whether the cached package ID matches, either refreshes the copy
        /// before launching or launches from the existing copy.
        /// </summary>
        private void LaunchMobileSupport()
        {
            if (!string.IsNullOrEmpty(_iTunesPath))
            {
                InitAppleDriverPath();

                // The cache defaults to "default" when its file is missing, so the first run
                // always copies. Example: cache holds an older package ID and the current one
                // differs, so the full kill, copy and relaunch path runs.
                if (_currentItunesVersion != GetCacheiTunesVersion())
                {
                    IsFileCopying = true;

                    //1. Kill AppleMobileDeviceProcess, iTunes processes.
                    KillProcess("iTunes");
                    // Both processes are ended first because Windows keeps loaded DLLs and running
                    // executables locked, and overwriting them would fail with an IOException.
                    KillProcess("AppleMobileDeviceProcess");

                    //2. Copy File To AppleDriver Path.
                    _isCopyError = false;
                    LogMessager.WriteInfo("CopyFileToAppleDriverPath Start.");
                    CopyFileToAppleDriverPath();
                    LogMessager.WriteInfo("CopyFileToAppleDriverPath End. IsCopyError: " + _isCopyError.ToString());

                    // The new ID is written only when no file failed, so a partial copy is retried
                    // on the next Init.
                    if (!_isCopyError)
                    {
                        //3. Cache Current iTunes Version.
                        SetCacheiTunesVersion();
                    }
                    else
                    {
                        // Logs the grouped copy failures and clears them; the launch below still
                        // goes ahead with whatever files did get copied.
                        PrintExceptionMsg();
                    }

                    //4. Init Path Info With New Path.
                    InitPathInfo();
                    //5. Launch AppleMobileDeviceProcess.exe.
                    LaunchAMDSProcess();

                    IsFileCopying = false;
                }
                else
                {
                    //Init Path Info With Old Apple Driver Path.
                    InitPathInfo();
                    //Launch AppleMobileDeviceProcess.exe.
                    LaunchAMDSProcess();
                }
            }
        }

        #region file copier

        /// <summary>
        /// Empty until InitPathInfo finds the executable; LaunchAMDSProcess skips the start when
        /// the file does not exist.
        /// </summary>
        public string AMDSExePath { get; set; } = "";

        /// <summary>
        /// Destination of the copied components; empty also means InitAppleDriverPath failed, which
        /// makes InitPathInfo do nothing.
        /// </summary>
        private string _appleDriverDirPath = "";
        /// <summary>
        /// Text file holding the package ID of the last successful copy.
        /// </summary>
        private string _cacheVersionPath = "";
        /// <summary>
        /// Package ID from the registry, or empty if the package had none.
        /// </summary>
        private string _currentItunesVersion = "";

        /// <summary>
        /// Builds the driver folder path under the common application data folder, creates it if
        /// needed, and sets the cache file path inside it.
        /// </summary>
        private void InitAppleDriverPath()
        {
            try
            {
                string appDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrEmpty(appDataPath))
                {
                    _appleDriverDirPath = Path.Combine(appDataPath, "calriVioDNA", "AppleDriver");
                    if (!Directory.Exists(_appleDriverDirPath))
                    {
                        Directory.CreateDirectory(_appleDriverDirPath);
                    }
                    _cacheVersionPath = Path.Combine(_appleDriverDirPath, "UWPiTunesVersion.info");
                }
            }
            catch (Exception e)
            {
                // Clearing the folder path makes later steps skip the copy and the path lookup.
                // _cacheVersionPath may stay empty, so the cache reads as "default" and the write
                // fails and is only logged.
                _appleDriverDirPath = "";
                LogMessager.WriteInfo("InitAppleDriverPath Exception: " + e.Message);
            }
        }

        /// <summary>
        /// For each component it tries the driver folder root, then its AMDS32 subfolder, and
        /// leaves an empty path when neither holds it. The 64-bit copy puts AMDS64 files at the
        /// root and 32-bit files in AMDS32, so the root is preferred.
        /// </summary>
        private void InitPathInfo()
        {
            if (!string.IsNullOrEmpty(_appleDriverDirPath))
            {
                //1. CoreFoundation file dir path.
                _coreFoundationFolder = _appleDriverDirPath;
                // The root folder is normally created by InitAppleDriverPath, so the AMDS32
                // fallback is reached only when the root has been removed.
                if (!Directory.Exists(_coreFoundationFolder))
                {
                    _coreFoundationFolder = Path.Combine(_appleDriverDirPath, "AMDS32");
                    if (!Directory.Exists(_coreFoundationFolder))
                    {
                        _coreFoundationFolder = "";
                    }
                }

                //2. AirTrafficHost.dll path.
                _airTrafficHostPath = Path.Combine(_appleDriverDirPath, "AirTrafficHost.dll");
                if (!File.Exists(_airTrafficHostPath))
                {
                    _airTrafficHostPath = Path.Combine(_appleDriverDirPath, "AMDS32", "AirTrafficHost.dll");
                    if (!File.Exists(_airTrafficHostPath))
                    {
                        _airTrafficHostPath = "";
                    }
                }

                //3. MobileDevice.dll path.
                if (_iTunesLevel == iTunesLevel.High)
                {
                    // Level High selects MobileDevice.dll and Low selects iTunesMobileDevice.dll.
                    // Unlike the other entries, this path keeps the AMDS32 candidate even when
                    // that file is absent, so it is never empty here.
                    _iTunesMobileDevicePath = Path.Combine(_appleDriverDirPath, "MobileDevice.dll");
                    if (!File.Exists(_iTunesMobileDevicePath))
                    {
                        _iTunesMobileDevicePath = Path.Combine(_appleDriverDirPath, "AMDS32", "MobileDevice.dll");
                    }
                }
                else
                {
                    _iTunesMobileDevicePath = Path.Combine(_appleDriverDirPath, "iTunesMobileDevice.dll");
                    if (!File.Exists(_iTunesMobileDevicePath))
                    {
                        _iTunesMobileDevicePath = Path.Combine(_appleDriverDirPath, "AMDS32", "iTunesMobileDevice.dll");
                    }
                }

                //4. Ath.exe path.
                _ATHPath = Path.Combine(_appleDriverDirPath, "ATH.exe");
                if (!File.Exists(_ATHPath))
                {
                    _ATHPath = Path.Combine(_appleDriverDirPath, "AMDS32", "ATH.exe");
                    if (!File.Exists(_ATHPath))
                    {
                        _ATHPath = "";
                    }
                }
                //5. AppleMobileBackup.exe path.
                _appleMobileBackup = Path.Combine(_appleDriverDirPath, "AppleMobileBackup.exe");
                if (!File.Exists(_appleMobileBackup))
                {
                    _appleMobileBackup = Path.Combine(_appleDriverDirPath, "AMDS32", "AppleMobileBackup.exe");
                    if (!File.Exists(_appleMobileBackup))
                    {
                        _appleMobileBackup = "";
                    }
                }

                //6. AppleMobileDeviceProcess.exe path.
                AMDSExePath = Path.Combine(_appleDriverDirPath, "AppleMobileDeviceProcess.exe");
                if (!File.Exists(AMDSExePath))
                {
                    AMDSExePath = Path.Combine(_appleDriverDirPath, "AMDS32", "AppleMobileDeviceProcess.exe");
                    if (!File.Exists(AMDSExePath))
                    {
                        AMDSExePath = "";
                    }
                }

                // Only Found or Is Null is logged, not the paths themselves.
                LogMessager.WriteInfo("CoreFoundationDllPath: " + (string.IsNullOrEmpty(_coreFoundationFolder) ? "Is Null." : "Found"));
                LogMessager.WriteInfo("AirTrafficHostDllPath: " + (string.IsNullOrEmpty(_airTrafficHostPath) ? "Is Null." : "Found"));
                LogMessager.WriteInfo("ITunesMobileDllPath: " + (string.IsNullOrEmpty(_iTunesMobileDevicePath) ? "Is Null." : "Found"));
                LogMessager.WriteInfo("AthExePath: " + (string.IsNullOrEmpty(_ATHPath) ? "Is Null." : "Found"));
                LogMessager.WriteInfo("BackupExePath: " + (string.IsNullOrEmpty(_appleMobileBackup) ? "Is Null." : "Found"));
                LogMessager.WriteInfo("AMDSExePath: " + (string.IsNullOrEmpty(AMDSExePath) ? "Is Null." : "Found"));
            }
        }

        /// <summary>
        /// Returns the cached text unchanged; any read error is logged and "default" is returned,
        /// which never matches a real package ID, so copying follows.
        /// </summary>
        private string GetCacheiTunesVersion()
        {
            string version = "default";
            try
            {
                if (File.Exists(_cacheVersionPath))
                {
                    version = File.ReadAllText(_cacheVersionPath);
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo("GetCacheiTunesVersion Exception: " + e.Message);
            }
            return version;
        }

        /// <summary>
        /// Overwrites the cache file with the current package ID; a write failure is only logged,
        /// so the next Init copies again.
        /// </summary>
        private void SetCacheiTunesVersion()
        {
            try
            {
                File.WriteAllText(_cacheVersionPath, _currentItunesVersion);
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo("SetCacheiTunesVersion Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Copies from the package folder into the driver folder with a layout that depends on OS
        /// bitness. Errors from individual files are collected by TryCopyFile; any other exception
        /// stops the remaining copies and is logged here.
        /// </summary>
        private void CopyFileToAppleDriverPath()
        {
            try
            {
                // Raised for the duration of the copy and cleared in finally, so it is reset even
                // after an exception.
                _CopyingComponent = true;

                if (Directory.Exists(_iTunesPath) && Directory.Exists(_appleDriverDirPath))
                {
                    //1. Copy *.dll File To _appleDriverDirPath.
                    string[] iTunesDirFileArray = Directory.GetFiles(_iTunesPath);
                    foreach (string file in iTunesDirFileArray)
                    {
                        // Only top-level DLLs of the package root are taken; subfolders of the
                        // root are handled by the bitness branches below.
                        if (Path.GetExtension(file).ToLower() == ".dll")
                        {
                            TryCopyFile(file, Path.Combine(_appleDriverDirPath, Path.GetFileName(file)));
                        }
                    }

                    // On 64-bit Windows the 64-bit device service becomes the root, and 32-bit
                    // components go in AMDS32, which InitPathInfo checks second.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        //2. Copy AMDS64 File To _appleDriverDirPath.
                        StartCopyDir(Path.Combine(_iTunesPath, "AMDS64"), _appleDriverDirPath);

                        //3. Copy AMDS32 File To _appleDriverDirPath\AMDS32.
                        StartCopyDir(Path.Combine(_iTunesPath, "AMDS32"), Path.Combine(_appleDriverDirPath, "AMDS32"));

                        //4. Copy Apple File To _appleDriverDirPath\AMDS32.
                        string programFileX86Dir = Path.Combine(_iTunesPath, @"VFS\ProgramFilesCommonX86\Apple");
                        if (Directory.Exists(programFileX86Dir))
                        {
                            string[] programFileX86DirArray = Directory.GetDirectories(programFileX86Dir);
                            foreach (string dir in programFileX86DirArray)
                            {
                                // Each subdirectory's contents go straight into AMDS32 rather than
                                // into a folder of the same name. Example:
                                // VFS\ProgramFilesCommonX86\Apple\Mobile Device Support\x.dll
                                // lands at AMDS32\x.dll.
                                StartCopyDir(dir, Path.Combine(_appleDriverDirPath, "AMDS32"));
                            }

                            string[] programFileX86FileArray = Directory.GetFiles(programFileX86Dir);
                            foreach (string file in programFileX86FileArray)
                            {
                                TryCopyFile(file, Path.Combine(_appleDriverDirPath, "AMDS32", Path.GetFileName(file)));
                            }
                        }
                        else
                        {
                            LogMessager.WriteInfo(@"VFS\ProgramFilesCommonX86\Apple Not Exists.");
                        }
                    }
                    else
                    {
                        //2. Copy AMDS32 File To _appleDriverDirPath.
                        StartCopyDir(Path.Combine(_iTunesPath, "AMDS32"), _appleDriverDirPath);

                        //3. Copy Others.
                        StartCopyDir(Path.Combine(_iTunesPath, "CFNetwork.resources"), Path.Combine(_appleDriverDirPath, "CFNetwork.resources"));
                        StartCopyDir(Path.Combine(_iTunesPath, "CoreFoundation.resources"), Path.Combine(_appleDriverDirPath, "CoreFoundation.resources"));
                        StartCopyDir(Path.Combine(_iTunesPath, "Foundation.resources"), Path.Combine(_appleDriverDirPath, "Foundation.resources"));

                        //4. Copy Distnoted.
                        TryCopyFile(Path.Combine(_iTunesPath, "distnoted.exe"), Path.Combine(_appleDriverDirPath, "distnoted.exe"));
                    }
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo("CopyFileToAppleDriverPath Exception: " + e.Message);
            }
            finally
            {
                _CopyingComponent = false;
            }
        }

        /// <summary>
        /// Recursively mirrors sourceDir into targetDir, creating target folders as needed and
        /// overwriting files. A missing source is logged and skipped, so an absent optional folder
        /// does not stop the rest of the copy.
        /// </summary>
        private void StartCopyDir(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                LogMessager.WriteInfo(sourceDir + " Not Exists.");
                return;
            }

            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Entries include both files and subfolders; Directory.Exists tells them apart so that
            // subfolders recurse and keep their names under targetDir.
            string[] allDirFile = Directory.GetFileSystemEntries(sourceDir);
            foreach (string path in allDirFile)
            {
                if (Directory.Exists(path))
                {
                    StartCopyDir(path, Path.Combine(targetDir, Path.GetFileName(path)));
                }
                else
                {
                    TryCopyFile(path, Path.Combine(targetDir, Path.GetFileName(path)));
                }
            }
        }

        /// <summary>
        /// Set by CacheExceptionMsg on any per-file failure; reset before a copy and after
        /// printing.
        /// </summary>
        bool _isCopyError = false;
        /// <summary>
        /// Created on the first failure and set to null again by PrintExceptionMsg.
        /// </summary>
        List<CopyFileErrorMsgModel> _errorMsgList;
        /// <summary>
        /// Copies one file with overwrite and never throws; each failure is recorded by exception
        /// type so that the whole copy keeps going.
        /// </summary>
        private void TryCopyFile(string sourcePath, string targetPath)
        {
            try
            {
                File.Copy(sourcePath, targetPath, true);
            }
            catch (UnauthorizedAccessException e)
            {
                CacheExceptionMsg("UnauthorizedAccessException", e.Message);
            }
            catch (DirectoryNotFoundException e)
            {
                // Must come before the IOException handler because DirectoryNotFoundException
                // derives from IOException and would otherwise be counted as IOException.
                CacheExceptionMsg("DirectoryNotFoundException", e.Message);
            }
            catch (IOException e)
            {
                CacheExceptionMsg("IOException", e.Message);
            }
            catch (Exception e)
            {
                CacheExceptionMsg("Exception", e.Message);
            }
        }

        /// <summary>
        /// Groups failures by type, keeping the first message and a running count. Example: three
        /// IOExceptions and one UnauthorizedAccessException give two entries, with counts 3 and 1.
        /// An empty type still marks the copy as failed but adds no entry.
        /// </summary>
        private void CacheExceptionMsg(string exType, string exMsg)
        {
            if (!_isCopyError) { _isCopyError = true; }

            if (_errorMsgList == null)
            {
                _errorMsgList = new List<CopyFileErrorMsgModel>();
            }

            if (!string.IsNullOrEmpty(exType))
            {
                CopyFileErrorMsgModel existModel = _errorMsgList.FirstOrDefault(p => p.ExceptionType == exType);
                if (existModel != null)
                {
                    existModel.ErrorCount++;
                }
                else
                {
                    existModel = new CopyFileErrorMsgModel { ExceptionType = exType, ErrorMsg = exMsg, ErrorCount = 1 };
                    _errorMsgList.Add(existModel);
                }
            }
        }

        private void PrintExceptionMsg()
        {
            // Writes one log line per exception type, then resets both the flag and the list so
            // the next copy starts clean.
            if (_isCopyError && _errorMsgList != null && _errorMsgList.Count > 0)
            {
                foreach (var item in _errorMsgList)
                {
                    LogMessager.WriteInfo(string.Format("TyrCopyFile Exception.  ExceptionType: {0},  ExceptionMsg: {1},  ExceptionCount: {2}.", item.ExceptionType, item.ErrorMsg, item.ErrorCount));
                }

                _isCopyError = false;
                _errorMsgList = null;
            }
        }

        /// <summary>
        /// Starts the device process from the copied folder unless a process with that name already
        /// runs; the search covers the whole machine, not only the copied executable.
        /// </summary>
        private void LaunchAMDSProcess()
        {
            if (!CheckExeIsLaunch("AppleMobileDeviceProcess"))
            {
                try
                {
                    if (System.IO.File.Exists(this.AMDSExePath))
                    {
                        ProcessStartInfo info = new ProcessStartInfo(this.AMDSExePath);
                        Process.Start(info);
                    }
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("Launch AppleMobileDeviceProcess Exception:" + e.ToString());
                }
            }
            else
            {
                LogMessager.WriteInfo("AppleMobileDeviceProcess.exe Already Launch.");
            }
        }

        /// <summary>
        /// Compares against Process.ProcessName, which has no ".exe" extension, so callers pass
        /// bare names; an empty name or an enumeration error yields false.
        /// </summary>
        private bool CheckExeIsLaunch(string pName)
        {
            bool returnValue = false;
            if (!string.IsNullOrEmpty(pName))
            {
                try
                {
                    var tempPList = Process.GetProcesses().Where(p => p.ProcessName == pName);
                    returnValue = tempPList != null && tempPList.Count() >= 1 ? true : false;
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("CheckExeIsLaunch Exception: " + e.ToString());
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Kills every process whose name matches exactly. The first Kill that throws ends the
        /// loop, leaving any later matches running, and the error is only logged.
        /// </summary>
        private void KillProcess(string pName)
        {
            if (!string.IsNullOrEmpty(pName))
            {
                try
                {
                    var tempPList = Process.GetProcesses().Where(p => p.ProcessName == pName);
                    if (tempPList != null && tempPList.Count() > 0)
                    {
                        foreach (var p in tempPList)
                        {
                            p.Kill();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("KillProcess: " + e.ToString());
                }
            }
        }

        #endregion

        /// <summary>
        /// Sets the level only for the packaged kind with a non-empty version string; a string that
        /// Version cannot parse is logged and leaves the level unchanged.
        /// </summary>
        private void SetiTunesLevel()
        {
            if (_iTunesKind == iTunesKind.Microsoft && !string.IsNullOrEmpty(_iTunesVersion))
            {
                try
                {
                    Version currentVersion = new Version(_iTunesVersion);
                    _iTunesLevel = (currentVersion < new Version("12.10.9.3")) ? iTunesLevel.Low : iTunesLevel.High;
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("Set iTunes Level failed:" + e.ToString());
                }
            }
        }

        /// <summary>
        /// One row per exception type seen during a copy, holding the first message and how many
        /// times that type occurred.
        /// </summary>
        private class CopyFileErrorMsgModel
        {
            public string ExceptionType { get; set; } = "";
            public string ErrorMsg { get; set; } = "";
            public int ErrorCount { get; set; }
        }

        /// <summary>
        /// Entry point; the call order matters, because LaunchMobileSupport depends on the path and
        /// package ID that GetiTunesDir fills in.
        /// </summary>
        public override void Init()
        {
            GetiTunesDir();
            LaunchMobileSupport();

            // Environment variables are set only when a packaged install was found; any failure
            // there is logged and does not reach the caller.
            if (_iTunesKind == iTunesKind.Microsoft)
            {
                try
                {
                    SetiTunesComponentEnvironmentVariable();
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("Microsoft SetiTunesComponentEnvironmentVariable failed : " + e.ToString());
                }
            }
        }
    }
}

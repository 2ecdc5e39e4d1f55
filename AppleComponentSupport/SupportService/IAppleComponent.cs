using System;
using System.IO;

namespace AppleComponentSupport.SupportService
{
    /// <summary>
    /// Where the iTunes components come from.
    /// </summary>
    public enum iTunesKind
    {
        None,
        Microsoft
    }

    /// <summary>
    /// Low for iTunes before 12.10.9.3, whose driver is iTunesMobileDevice.dll; High for later
    /// ones, whose driver is MobileDevice.dll.
    /// </summary>
    public enum iTunesLevel
    {
        Low,
        High
    }

    /// <summary>
    /// An Apple driver component: Init finds the installed package and resolves the paths of the
    /// driver files, which the device loader reads back.
    /// </summary>
    public abstract class IAppleComponent
    {
        protected string _iTunesPath = "";
        protected iTunesKind _iTunesKind = iTunesKind.None;
        protected string _iTunesVersion = "";
        protected iTunesLevel _iTunesLevel = iTunesLevel.Low;
        protected string _coreFoundationFolder = "";
        protected string _airTrafficHostPath = "";
        protected string _iTunesMobileDevicePath = "";
        protected string _ATHPath = "";
        protected string _appleMobileBackup = "";
        protected bool _CopyingComponent;

        public string iTunesVersion
        {
            get { return _iTunesVersion; }
            protected set { _iTunesVersion = value; }
        }

        public string CoreFoundationFolder { get { return _coreFoundationFolder; } }
        public string iTunesMobileDevicePath { get { return _iTunesMobileDevicePath; } }

        public abstract void Init();

        /// <summary>
        /// Puts the CoreFoundation folder and the driver's folder first on the process's PATH, so
        /// that the Apple libraries and their dependencies are found when they load.
        /// </summary>
        protected void SetiTunesComponentEnvironmentVariable()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            string driverFolder = string.IsNullOrEmpty(_iTunesMobileDevicePath) ? "" : Path.GetDirectoryName(_iTunesMobileDevicePath);
            foreach (string folder in new[] { driverFolder, _coreFoundationFolder })
            {
                if (!string.IsNullOrEmpty(folder) && Array.IndexOf(path.Split(Path.PathSeparator), folder) < 0)
                {
                    path = folder + Path.PathSeparator + path;
                }
            }
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}

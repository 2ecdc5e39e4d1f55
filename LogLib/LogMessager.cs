using System;
using System.IO;

namespace LogLib
{
    /// <summary>
    /// Appends one dated line per call to the day's log file under the program folder's "Log"
    /// folder. A lock keeps lines from several threads whole; a write that fails is dropped, so
    /// logging never throws to the caller.
    /// </summary>
    public static class LogMessager
    {
        public enum LogMessageType
        {
            Info,
            Debug,
            Warn,
            Error,
            ERROR,
            Exception
        }

        private static readonly object _lock = new object();

        public static string LogFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Write(string message, LogMessageType type)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine);
            lock (_lock)
            {
                try
                {
                    string path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void WriteInfo(string message) { Write(message, LogMessageType.Info); }

        public static void WriteDebug(string message) { Write(message, LogMessageType.Debug); }

        public static void WriteWarn(string message) { Write(message, LogMessageType.Warn); }

        public static void WriteError(string message) { Write(message, LogMessageType.Error); }
    }
}

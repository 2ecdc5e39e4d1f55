using System;
using System.Runtime.InteropServices;

namespace Win32ApiLib
{
    /// <summary>
    /// Loads a native library by name and looks up its exported symbols through kernel32.
    /// The library handle is kept as an int, as the callers hold it.
    /// </summary>
    public static class DLLWrapper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int LoadLibraryA(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(int hModule, string lpProcName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
        private static extern bool FreeLibraryNative(int hModule);

        public static int LoadLibrary(string lpFileName)
        {
            return LoadLibraryA(lpFileName);
        }

        /// <summary>
        /// The address of the exported symbol, IntPtr.Zero when the handle or the name is unknown.
        /// </summary>
        public static IntPtr GetFunctionAddress(int dllModule, string functionName)
        {
            return GetProcAddress(dllModule, functionName);
        }

        public static bool FreeLibrary(int dllModule)
        {
            return FreeLibraryNative(dllModule);
        }
    }
}

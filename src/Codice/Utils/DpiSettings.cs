/*
 * Sets the DPI awareness of the current process on Windows and does nothing elsewhere. The two
 * public methods choose an awareness level and pass it to SetProcessDpi. SetProcessDpi first asks
 * DoesWin32MethodExist whether shcore.dll exports SetProcessDpiAwareness by loading the module and
 * looking up the export. If the export is found, that API is called with the chosen level.
 * Otherwise it falls back to the older user32 SetProcessDPIAware, which takes no level. Failures
 * are logged and never rethrown to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Codice.LogWrapper;

namespace Codice.Utils
{
    public static class DpiSettings
    {
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string methodName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string libFilename);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(DpiAwareness value);

        /// <summary>
        /// Values match the Windows PROCESS_DPI_AWARENESS constants passed to shcore.
        /// </summary>
        private enum DpiAwareness
        {
            Process_DPI_Unaware = 0,
            Process_System_DPI_Aware = 1,
            Process_Per_Monitor_DPI_Aware = 2
        };

        public static void MakeProcessDpiUnaware()
        {
            SetProcessDpi(DpiAwareness.Process_DPI_Unaware);
        }

        public static void MakeProcessDpiAware()
        {
            SetProcessDpi(DpiAwareness.Process_System_DPI_Aware);
        }

        private static void SetProcessDpi(DpiAwareness awareness)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            try
            {
                // The export is probed first because calling a missing shcore entry point through
                // DllImport would throw at call time.
                if (DoesWin32MethodExist("shcore.dll", "SetProcessDpiAwareness"))
                {
                    mLog.DebugFormat("Calling SetProcessDpiAwareness: {0}", awareness);
                    SetProcessDpiAwareness(awareness);
                }
                else
                {
                    mLog.Debug("Calling SetProcessDPIAware");
                    SetProcessDPIAware();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Cannot set DPI settings: {0}", ex.Message);
            }
        }

        [SecurityCritical]
        internal static bool DoesWin32MethodExist(string moduleName, string methodName)
        {
            IntPtr moduleHandle = LoadLibrary(moduleName);
            try
            {
                if (moduleHandle == IntPtr.Zero)
                {
                    mLog.WarnFormat("LoadLibrary failed. API must not be available {0}", methodName);
                    return false;
                }
                IntPtr methodHandle = GetProcAddress(moduleHandle, methodName);
                return (methodHandle != IntPtr.Zero);
            }
            finally
            {
                FreeLibrary(moduleHandle);
            }
        }

        static ILog mLog = LogManager.GetLogger("DPISettings");
    }
}

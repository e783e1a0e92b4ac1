using System;

namespace Codice.Utils
{
    /// <summary>
    /// Tells the operating system the process runs on.
    /// </summary>
    public static class PlatformIdentifier
    {
        public static bool IsWindows()
        {
            return OperatingSystem.IsWindows();
        }

        public static bool IsMac()
        {
            return OperatingSystem.IsMacOS();
        }
    }
}

using System.Runtime.InteropServices;

namespace Codice.Utils
{
    /// <summary>
    /// Readable operating system name and architecture, for logs and usage reports.
    /// </summary>
    public static class OSVersionName
    {
        public static string GetOSVersionName()
        {
            return RuntimeInformation.OSDescription;
        }

        public static string GetOSArchitectureType()
        {
            return RuntimeInformation.OSArchitecture.ToString();
        }
    }
}

/*
 * Reads the version of the assembly that holds this code and formats it as text, which
 * BuildEventModel stores as each event's build number.
 */
using System.Reflection;

namespace CodiceApp
{
    public static class ApplicationVersion
    {
        public static System.Version GetExecutingAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static string GetExecutingAssemblyVersionString()
        {
            return GetExecutingAssemblyVersion().ToString();
        }
    }
}

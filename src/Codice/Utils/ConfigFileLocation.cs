/*
 * Finds a configuration file. The application folder wins when the file exists there; otherwise
 * the path in the user configuration folder is returned, whether or not that file exists.
 */
using System.IO;

namespace Codice.Utils
{
    public static class ConfigFileLocation
    {
        public static string GetConfigFilePath(string configfileName)
        {
            string result = Path.Combine(
                ApplicationLocation.GetAppPath(),
                configfileName);

            if (File.Exists(result))
                return result;

            string sConfigFolder = UserConfigFolder.GetFolder();
            result = Path.Combine(sConfigFolder, configfileName);

            return result;
        }
    }
}

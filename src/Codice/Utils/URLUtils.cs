using System.IO;

namespace Codice.Utils
{
    public static class URLUtils
    {
        /// <summary>
        /// The first non-empty line of the config file (beside the application or in the user
        /// config folder), trimmed; null when there is no such file or line.
        /// </summary>
        public static string GetUrlFromConfigFile(string configFileName)
        {
            string file = ConfigFileLocation.GetConfigFilePath(configFileName);

            if (!File.Exists(file))
                return null;

            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length > 0)
                    return line.Trim();
            }

            return null;
        }
    }
}

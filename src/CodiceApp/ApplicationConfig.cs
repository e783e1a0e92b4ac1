/*
 * Resolves user configuration files. It prefers a folder named by directoryName under the event
 * storage path and falls back to the local user config folder when that folder does not exist.
 */
using System.Collections.Generic;

using Codice.Utils;

namespace CodiceApp
{
    public static class ApplicationConfig
    {
        internal static string GetConfigFileName(
            string eventStoragePath,
            string directoryName,
            string configfile)
        {
            string cloudUserConfigPath =  System.IO.Path.Combine(eventStoragePath, directoryName);
            if (System.IO.Directory.Exists(cloudUserConfigPath))  
            {
                return System.IO.Path.Combine(cloudUserConfigPath, configfile);
            }

            return UserConfigFolder.GetSubFolderFile(directoryName, configfile);
        }

        internal static List<string> GetConfigFileNameList(
            string eventStoragePath,
            string directoryName,
            string searchPattern)
        {
            List<string> files = new List<string>();
            string cloudUserConfigPath = System.IO.Path.Combine(eventStoragePath, directoryName);
            if (System.IO.Directory.Exists(cloudUserConfigPath))
            {
                // When the storage folder exists, its matches are returned even if there are none,
                // and the local folder is not searched.
                files.AddRange(System.IO.Directory.GetFiles(cloudUserConfigPath, searchPattern));
                return files;
            }

            string localUserConfigPath = System.IO.Path.Combine(UserConfigFolder.GetFolder(), directoryName);
            // A missing local folder gives an empty list rather than an exception.
            if (System.IO.Directory.Exists(localUserConfigPath))
            {
                files.AddRange(System.IO.Directory.GetFiles(localUserConfigPath, searchPattern)); 
            }

            return files;
        }
    }
}

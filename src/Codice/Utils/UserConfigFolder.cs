/*
 * Resolves the per-user folder where configuration files live. PLASTIC_HOME is used as is when it
 * is set. Otherwise the folder is a named folder under application data on Windows, or a
 * dot-prefixed one in the home directory elsewhere. The name comes from Initialize or defaults to
 * "plastic4". GetFolder and GetSubFolder create missing directories, so each lookup may write to
 * disk.
 */
using System;
using System.IO;

using Codice.Logger;

namespace Codice.Utils
{
    public static class UserConfigFolder
    {
        /// <summary>
        /// The value is read again on every lookup, so it affects only calls made after it is set.
        /// A null or empty value restores the "plastic4" default.
        /// </summary>
        public static void Initialize(string configSavingFolder)
        {
            mConfigSavingFolder = configSavingFolder;
        }

        public static string GetConfigSavingFolder()
        {
            if (string.IsNullOrEmpty(mConfigSavingFolder))
                return PLASTIC_CONFIG_SAVING_FOLDER;

            return mConfigSavingFolder;
        }

        public static string GetFolder()
        {
            string PlasticHome = PlasticHomeEnvironmentVariable.GetValue();
            // PLASTIC_HOME is not combined with the folder name; it is the config folder itself.
            string result = string.IsNullOrEmpty(PlasticHome) ?
                GetUserFolder(GetConfigSavingFolder()) : PlasticHome;

            if (!Directory.Exists(result))
                Directory.CreateDirectory(result);

            return result;
        }

        public static string GetConfigFile(string fileName)
        {
            string configFolder = GetFolder();

            return Path.Combine(configFolder, fileName);
        }

        public static string GetSubFolder(string subFolderName)
        {
            string configFolder = GetFolder();

            string subFolderPath = Path.Combine(configFolder, subFolderName);

            if (!Directory.Exists(subFolderPath))
                Directory.CreateDirectory(subFolderPath);

            return subFolderPath;
        }

        public static string GetSubFolderFile(string subFolder, string fileName)
        {
            string subFolderPath = GetSubFolder(subFolder);

            return Path.Combine(subFolderPath, fileName);
        }

        public static string GetUserFolder(string clientConfigSavingPath)
        {
            return GetUserFolderFromEnvironment(clientConfigSavingPath);
        }

        /// <summary>
        /// With the default name this gives "&lt;AppData&gt;\plastic4" on Windows and
        /// "&lt;home&gt;/.plastic4" elsewhere.
        /// </summary>
        static string GetUserFolderFromEnvironment(string clientConfigSavingPath)
        {
            if (PlatformIdentifier.IsWindows())
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), clientConfigSavingPath);

            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), GetNonWindowsPath(clientConfigSavingPath));
        }

        static string GetNonWindowsPath(string clientConfigSavingPath)
        {
            return String.Format(".{0}", clientConfigSavingPath);
        }

        static string mConfigSavingFolder;

        const string PLASTIC_CONFIG_SAVING_FOLDER =
            "plastic4";
    }
}

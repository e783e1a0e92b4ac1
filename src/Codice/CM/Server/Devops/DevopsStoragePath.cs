/*
 * Builds the file and folder paths for devops plugs and mergebots from one root, and turns plug or
 * mergebot names into file names. The root comes from Get, and each overload without a
 * devopsStoragePath argument calls Get again, so it checks the disk again on every call. The name
 * helpers all go through GetCleanFileName, so names that differ only in case, outer spaces or
 * invalid characters map to the same file.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// A static class containing methods that return whole path to file paths of Devops plugs accross the Plastic SCM Client environment
    /// </summary>
    public static class DevopsStoragePath
    {
        /// <summary>
        /// Prefers a devops folder under the server path when it already exists on disk. Otherwise
        /// it falls back to the devops folder under the storage folder, whose existence is not
        /// checked.
        /// </summary>
        public static string Get()
        {
            string devopsFolderInServerPath = Path.Combine(ServerPath.Get(), DEVOPS_FOLDER);
            if (Directory.Exists(devopsFolderInServerPath))
                return devopsFolderInServerPath;

            return Path.Combine(ServerPath.GetStorageFolder(), DEVOPS_FOLDER);
        }

        public static string GetConfigMergebotsAvailableFolder()
        {
            return GetConfigMergebotsAvailableFolder(Get());
        }

        public static string GetConfigMergebotsAvailableFolder(
            string devopsStoragePath)
        {
            // Layout: <root>\config\mergebots\available holds the definitions that
            // MergebotDefinitionStorage reads, and the start folder beside it holds the
            // per-mergebot configurations that MergebotConfigStorage reads.
            return Path.Combine(devopsStoragePath, CONFIG_FOLDER, MERGEBOTS_FOLDER, AVAILABLE_FOLDER);
        }

        public static string GetConfigMergebotsStartFolder(
            string devopsStoragePath)
        {
            return Path.Combine(devopsStoragePath, CONFIG_FOLDER, MERGEBOTS_FOLDER, START_FOLDER);
        }

        public static string GetConfigPlugsAvailableFolder()
        {
            return GetConfigPlugsAvailableFolder(Get());
        }

        public static string GetConfigPlugsAvailableFolder(
            string devopsStoragePath)
        {
            return Path.Combine(devopsStoragePath, CONFIG_FOLDER, PLUGS_FOLDER, AVAILABLE_FOLDER);
        }

        public static string GetConfigPlugsStartFolder(
            string devopsStoragePath)
        {
            return Path.Combine(devopsStoragePath, CONFIG_FOLDER, PLUGS_FOLDER, START_FOLDER);
        }

        public static string GetPidFolder(string devopsStoragePath)
        {
            // This is the same "run" folder that LostRunningClients scans for pid files and then
            // empties.
            return Path.Combine(devopsStoragePath, PID_FOLDER);
        }

        public static string GetDataMergebotsFolder()
        {
            return Path.Combine(Get(), DATA_FOLDER, MERGEBOTS_FOLDER);
        }

        public static string GetConfigApiKeysFolder()
        {
            return Path.Combine(Get(), CONFIG_FOLDER, APIKEYS_FOLDER);
        }

        public static string GetMergebotConfigFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            return string.Format("{0}.conf", cleanName);
        }

        public static string GetPlugConfigFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            return string.Format("{0}.plug.conf", cleanName);
        }

        /// <summary>
        /// DevopsLogFile uses this, so the log of a plug named "Trunk Bot" is
        /// "trunk-bot.control.log".
        /// </summary>
        public static string GetLogFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            return string.Format("{0}.control.log", cleanName);
        }

        public static string GetReportFileNameFromName(string name)
        {
            // Unlike the other helpers, this one adds no extension, so the cleaned name itself is
            // the file name.
            return GetCleanFileName(name);
        }

        internal static string GetPidFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            return string.Format("{0}.pid", cleanName);
        }

        static string GetCleanFileName(string name)
        {
            // Trimming happens before the check, so outer spaces vanish while inner spaces become
            // dashes.
            string lowerCasename = name.Trim().ToLowerInvariant();

            List<char> invalidFileNameChars = new List<char>(Path.GetInvalidFileNameChars());
            // Spaces count as invalid too, on top of the platform's invalid file name characters.
            invalidFileNameChars.Add(' ');

            // The check only skips the replace loop when nothing needs changing, and the result is
            // the same either way. Example: " My Bot " becomes "my bot" and then "my-bot".
            if (lowerCasename.IndexOfAny(invalidFileNameChars.ToArray()) != -1)
            {
                foreach (char invalidCharacter in invalidFileNameChars)
                {
                    lowerCasename = lowerCasename.Replace(
                        invalidCharacter,
                        INVALID_FILE_NAME_CHARACTER_REPLACEMENT);
                }
            }

            return lowerCasename;
        }

        const char INVALID_FILE_NAME_CHARACTER_REPLACEMENT = '-';

        const string APIKEYS_FOLDER = "apikeys";
        const string AVAILABLE_FOLDER = "available";
        const string START_FOLDER = "start";
        const string CONFIG_FOLDER = "config";
        const string DEVOPS_FOLDER = "devops";
        const string DATA_FOLDER = "data";
        const string MERGEBOTS_FOLDER = "mergebots";
        const string PLUGS_FOLDER = "plugs";
        const string PID_FOLDER = "run";
    }
}

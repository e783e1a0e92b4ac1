/*
 * Locates and loads the git sync configuration file, gitsync.conf, either through
 * ConfigFileLocation or inside a given folder, and returns a GitConfig. A missing file yields an
 * empty GitConfig rather than an error. Any failure inside GitConfigReader is logged with its
 * message and turned into a CmClientException keyed CORRUPT_CONFIGURATION_FILE that carries the
 * file path.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands.Sync.Settings.Git.Parsers;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    public class GitConfigManager
    {
        const string GIT_CONFIG_FILE_NAME = "gitsync.conf";

        internal static string GetConfigFile()
        {
            return ConfigFileLocation
                .GetConfigFilePath(GIT_CONFIG_FILE_NAME);
        }

        public static string GetConfigFile(string folder)
        {
            return Path.Combine(folder, GIT_CONFIG_FILE_NAME);
        }

        internal static GitConfig ReadGitConfig()
        {
            string fileConfigPath = GetConfigFile();
            return ReadGitConfig(fileConfigPath);
        }

        public static GitConfig ReadGitConfig(string fileConfigPath)
        {
            // A missing file is a normal case, and callers get a config with empty lists and no
            // email mappings.
            if (!File.Exists(fileConfigPath))
                return new GitConfig();

            try
            {
                return GitConfigReader.Read(fileConfigPath);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "An error occurred when reading the git configuration file: {0}. Error: {1}",
                    fileConfigPath,
                    e.Message);
                
                // The original exception is not chained, so only its message reaches the log.
                throw new CmClientException(
                    "CORRUPT_CONFIGURATION_FILE", fileConfigPath);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}

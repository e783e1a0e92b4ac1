/*
 * Stores sync settings as small text files in a storage folder. One file per sync type holds the
 * repository URL, and one file per type and branch holds that branch's settings joined by '|'.
 * Both getters return null when their file does not exist.
 */
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class SettingsStorage
    {
        internal static SyncSettings GetRepositorySettings(string storagePath, string type)
        {
            string repoSettingsFile = Path.Combine(
                storagePath,
                string.Format(REPO_SETTINGS_FILE, type));

            // Only the URL is read back, and the file holds nothing else.
            if (!File.Exists(repoSettingsFile))
                return null;

            string repoContents = File.ReadAllText(repoSettingsFile);

            SyncSettings repoSettings = new SyncSettings(repoContents);
            repoSettings.Type = type;

            return repoSettings;
        }

        internal static SyncSettings GetBranchSettings(
            string storagePath, long branchId, string type)
        {
            // For type "git" and branch 42 the file is "git.42.branch.conf".
            string branchSettingsFile = Path.Combine(
                storagePath,
                string.Format(BRANCH_SETTINGS_FILE, type, branchId));

            if (!File.Exists(branchSettingsFile))
                return null;

            string content = File.ReadAllText(branchSettingsFile);

            return ParseBranchSettings(type, content);
        }

        internal static void SaveRepositorySettings(string storagePath, SyncSettings settings)
        {
            string file = Path.Combine(storagePath, string.Format(REPO_SETTINGS_FILE, settings.Type));

            string url = settings.Repository.Url;
            File.WriteAllText(file, url);
        }

        internal static void SaveBranchSettings(string storagePath, long branchId, SyncSettings settings)
        {
            string file = Path.Combine(storagePath,
                string.Format(BRANCH_SETTINGS_FILE, settings.Type, branchId));

            // Field order must match ParseBranchSettings. A '|' inside the URL or root path would
            // shift the fields on read.
            string serializedSettings = string.Format(
                "{0}|{1}|{2}|{3}",
                settings.Repository.Url,
                settings.RootPath,
                settings.LastSyncedCset,
                settings.LastForeignCset);

            File.WriteAllText(file, serializedSettings);
        }

        internal static SyncSettings ParseBranchSettings(string type, string content)
        {
            // Content with fewer than four fields throws. The third field must parse as a Guid and
            // the fourth as an int, or parsing throws.
            string[] tokens = content.Split('|');
            SyncSettings settings = new SyncSettings(tokens[0]);
            settings.RootPath = tokens[1];
            settings.LastSyncedCset = new System.Guid(tokens[2]);
            settings.LastForeignCset = int.Parse(tokens[3]);
            settings.Type = type;
            return settings;
        }

        const string REPO_SETTINGS_FILE = "{0}.repository.conf";
        const string BRANCH_SETTINGS_FILE = "{0}.{1}.branch.conf";
    }
}

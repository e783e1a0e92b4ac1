/*
 * Builds the git server settings from a gitserver.conf file that sits next to the executing
 * assembly. GetConfiguration reads the file through ConfigurationFileLoader and maps each known
 * key onto a GitServerConfData, using defaults for keys that are missing or unparsable. The result
 * is cached in a static field, and that cached value is returned when the file is absent or
 * loading fails. The file's existence is what IsEnabled reports.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using Codice.LogWrapper;
using Codice.Utils;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.BaseCommands.Sync.Settings.Git.Parsers;

namespace Codice.GitRepo.Config
{
    public class GitServerConfData
    {
        public string StorageBaseDirectory;
        public int MappingInterval;
        public int MappingCsetsLimitBeforeDumping;
        public bool SkipUnresolvedXlink;

        public List<string> BranchesToForceMap;

        public List<string> ReposToExport;

        public List<string> SubmoduleUrlsToIgnore;

        public List<string> XlinkReposToIgnore;

        public List<GitRepositoryMapping> RepositoryMappings;

        public long TxtMatchingMaxSizeInBytes;

        public string DebugPackFiles;

        public string OrganizationName;

        public bool UseHttpBasicAuthentication;

        /// <summary>
        /// Both ports start at DISABLED_PORT, so a protocol counts as enabled only when its port
        /// key is present in the file.
        /// </summary>
        public GitServerConfData()
        {
            HttpPort = DISABLED_PORT;
            TcpPort = DISABLED_PORT;

            BranchesToForceMap = new List<string>();
            ReposToExport = new List<string>();
            SubmoduleUrlsToIgnore = new List<string>();
            XlinkReposToIgnore = new List<string>();
            RepositoryMappings = new List<GitRepositoryMapping>();
        }

        public bool IsHttpProtocolEnabled()
        {
            return HttpPort != DISABLED_PORT;
        }

        public bool IsTcpProtocolEnabled()
        {
            return TcpPort != DISABLED_PORT;
        }

        /// <summary>
        /// An empty export list means every repository is exported. Once any export.repo line is
        /// present, only the listed names are exported.
        /// </summary>
        internal bool IsExported(string repName)
        {
            if (ReposToExport.Count == 0)
                return true;

            return ReposToExport.Contains(repName);
        }

        const int DISABLED_PORT = -1;

        public int HttpPort;
        public int TcpPort;
    }

    public static class GitServerConf
    {
        public static bool IsEnabled()
        {
            string confPath = GetGitServerConfigFilePath();
            return File.Exists(confPath);
        }

        public static void SetGitServerConfigFilePathForTesting(string path)
        {
            mGitServerConfPath = path;
        }

        /// <summary>
        /// If the file is missing, this returns the last cached data, which is null until a load
        /// has succeeded. If loading throws, the error is logged and the previous cached data is
        /// returned unchanged.
        /// </summary>
        public static GitServerConfData GetConfiguration()
        {
            string confPath = GetGitServerConfigFilePath();

            if (!File.Exists(confPath))
                return mData;

            try
            {
                mData = LoadConfiguration(confPath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error getting the git server conf. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }

            return mData;
        }

        static GitServerConfData LoadConfiguration(string fileName)
        {
            mLog.Debug("Loading git server configuration");
            return GetConfigData(fileName);
        }

        static GitServerConfData GetConfigData(string fileName)
        {
            GitServerConfData result = new GitServerConfData();

            ConfigurationFileLoader loader = new ConfigurationFileLoader();
            loader.Load(fileName);

            // Single-valued keys take the first value in the file. A missing storage directory
            // falls back to the "gitserver" folder under the user config folder.
            result.StorageBaseDirectory = loader.HasEntryDefined(STORAGE_BASE_DIRECTORY_KEY) ?
                loader.GetEntryValue(STORAGE_BASE_DIRECTORY_KEY) :
                GetDefaultStorageFolder();

            if (loader.HasIntEntryDefined(HTTP_PORT_KEY))
                result.HttpPort = loader.GetIntEntryValue(HTTP_PORT_KEY);

            if (loader.HasBoolEntryDefined(HTTP_BASIC_AUTH_KEY))
                result.UseHttpBasicAuthentication = loader.GetBoolEntryValue(HTTP_BASIC_AUTH_KEY);

            if (loader.HasIntEntryDefined(TCP_PORT_KEY))
                result.TcpPort = loader.GetIntEntryValue(TCP_PORT_KEY);

            // The server always has at least one protocol. If neither port key is set, TCP is
            // enabled on 9418.
            if (!result.IsHttpProtocolEnabled() && !result.IsTcpProtocolEnabled())
                result.TcpPort = DEFAULT_TCP_PORT;

            // The file gives the interval in seconds and it is stored in milliseconds. For
            // example, 60 becomes 60000; when the key is missing the default is 300000.
            result.MappingInterval = loader.HasIntEntryDefined(MAPPING_INTERVAL_KEY) ?
                loader.GetIntEntryValue(MAPPING_INTERVAL_KEY) * 1000 :
                DEFAULT_MAPPING_INTERVAL;

            result.MappingCsetsLimitBeforeDumping = loader.HasIntEntryDefined(MAPPING_CSETS_LIMIT_BEFORE_DUMPING_KEY) ?
                loader.GetIntEntryValue(MAPPING_CSETS_LIMIT_BEFORE_DUMPING_KEY) :
                DEFAULT_MAPPING_CSETS_BLOCK_SIZE;

            result.SkipUnresolvedXlink = loader.HasBoolEntryDefined(UNRESOLVED_XLINK_SKIP_KEY) ?
                loader.GetBoolEntryValue(UNRESOLVED_XLINK_SKIP_KEY) :
                DEFAULT_UNRESOLVED_XLINK_SKIP;

            // The file gives the size in kilobytes and it is stored in bytes. For example, 500
            // becomes 512000, which matches the default.
            result.TxtMatchingMaxSizeInBytes = loader.HasIntEntryDefined(TXT_MATCHING_MAX_SIZE_IN_KB_KEY) ?
                loader.GetIntEntryValue(TXT_MATCHING_MAX_SIZE_IN_KB_KEY) * 1024 :
                DEFAULT_TXT_MATCHING_MAX_SIZE_IN_BYTES;

            // List-valued keys take every value for repeated lines. The loader's own list replaces
            // the empty list created in the constructor.
            if (loader.HasEntryDefined(BRANCH_TO_FORCE_MAP_KEY))
                result.BranchesToForceMap = loader.GetEntryValues(BRANCH_TO_FORCE_MAP_KEY);

            if (loader.HasEntryDefined(ORGANIZATION_NAME_KEY))
                result.OrganizationName = loader.GetEntryValue(ORGANIZATION_NAME_KEY);

            if (loader.HasEntryDefined(EXPORT_REPO_KEY))
                result.ReposToExport = loader.GetEntryValues(EXPORT_REPO_KEY);

            if (loader.HasEntryDefined(IGNORE_SUBMODULE_URL_KEY))
                result.SubmoduleUrlsToIgnore = loader.GetEntryValues(IGNORE_SUBMODULE_URL_KEY);

            if (loader.HasEntryDefined(IGNORE_XLINK_REPO_KEY))
                result.XlinkReposToIgnore = loader.GetEntryValues(IGNORE_XLINK_REPO_KEY);

            // Every repository.mapping line is passed together to GitRepositoryMappingParser,
            // which turns the raw strings into mapping objects.
            if (loader.HasEntryDefined(REPOSITORY_MAPPING_KEY))
                result.RepositoryMappings = GitRepositoryMappingParser.GetRepositoryMappings(
                    loader.GetEntryValues(REPOSITORY_MAPPING_KEY));

            if (loader.HasEntryDefined(DEBUG_PACKFILES))
                result.DebugPackFiles = loader.GetEntryValue(DEBUG_PACKFILES);

            return result;
        }

        static string GetDefaultStorageFolder()
        {
            return Path.Combine(UserConfigFolder.GetFolder(), DEFAULT_STORAGE_FOLDER);
        }

        /// <summary>
        /// The path is resolved once and then cached. A value set earlier through
        /// SetGitServerConfigFilePathForTesting takes precedence because it is already non-null.
        /// </summary>
        static string GetGitServerConfigFilePath()
        {
            if (mGitServerConfPath == null)
                mGitServerConfPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), GIT_SERVER_CONF_FILE);

            return mGitServerConfPath;
        }

        /// <summary>
        /// Both static fields are shared by every caller in the process. mData holds the last
        /// configuration that loaded successfully.
        /// </summary>
        static string mGitServerConfPath;
        static GitServerConfData mData;

        const string STORAGE_BASE_DIRECTORY_KEY = "storage.baseDirectory";
        const string HTTP_PORT_KEY = "http.port";
        const string HTTP_BASIC_AUTH_KEY = "http.basicauth";
        const string TCP_PORT_KEY = "tcp.port";
        const string MAPPING_INTERVAL_KEY = "mapping.interval";
        const string MAPPING_CSETS_LIMIT_BEFORE_DUMPING_KEY = "mapping.csetsLimitBeforeDumping";
        const string UNRESOLVED_XLINK_SKIP_KEY = "unresolvedxlink.skip";

        const string BRANCH_TO_FORCE_MAP_KEY = "branch.toForceMap";

        const string EXPORT_REPO_KEY = "export.repo";
        const string IGNORE_SUBMODULE_URL_KEY = "ignore.submoduleUrl";

        const string IGNORE_XLINK_REPO_KEY = "ignore.xlinkRepo";
        const string REPOSITORY_MAPPING_KEY = "repository.mapping";

        const string TXT_MATCHING_MAX_SIZE_IN_KB_KEY = "diff.matching.txt.maxSizeInKB";

        const string DEBUG_PACKFILES = "debug.packfiles";

        const string ORGANIZATION_NAME_KEY = "organization.name";

        public const string DEFAULT_STORAGE_FOLDER = "gitserver";
        public const int DEFAULT_TCP_PORT = 9418;
        public const int DEFAULT_MAPPING_INTERVAL = 300000; // five minutes
        public const int DEFAULT_MAPPING_CSETS_BLOCK_SIZE = 0; // disabled
        public const bool DEFAULT_UNRESOLVED_XLINK_SKIP = false;

        // One file less than 500 Kb unless it's overwritten in the conf.
        public const long DEFAULT_TXT_MATCHING_MAX_SIZE_IN_BYTES = 512000;

        const string GIT_SERVER_CONF_FILE = "gitserver.conf";

        static readonly ILog mLog = LogManager.GetLogger("GitServerConf");
    }
}

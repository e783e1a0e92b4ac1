/*
 * Maps the server's Jet storage layout onto a parallel shared folder holding lock, control, data,
 * config and run files, and builds paths into it. The share folder is a 'share' sibling of the Jet
 * folder, or sits under the server storage folder if it can't be created; one instance is kept
 * statically for Get. Paths go per organization ('org_N' when the id is nonzero) and per
 * repository ('repositories' for RepId.Invalid, else 'rep_' plus the id), wrapped in prefix and
 * suffix. Most getters create the folder they return or that holds the returned file.
 */
using System;
using System.IO;
using System.Linq;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class ShareFolder
    {
        /// <summary>
        /// Creates 'jet' and 'share' under path and uses no prefix or suffix; unlike
        /// BuildFromJetPath it doesn't store the instance, so Get keeps failing until Set is
        /// called.
        /// </summary>
        public static ShareFolder BuildForTesting(string path) 
        {
            string jet_path = Path.Combine(path, "jet");
            string share_folder = Path.Combine(path, SHARE_FOLDER);

            EnsureDirectoryExists.Create(jet_path);
            EnsureDirectoryExists.Create(share_folder);

            return new ShareFolder(jet_path, share_folder, string.Empty, string.Empty);
        }

        public static ShareFolder BuildFromJetPath(
            string jetPath,
            string prefix,
            string suffix)
        {
            // Trimming a trailing separator makes GetDirectoryName return the parent of the Jet
            // folder, whereas '/srv/jet/' would give '/srv/jet' itself. It also keeps mJetPath
            // without that separator, which GetSharePathPartsFromJetRep relies on.
            jetPath = GetCleanJetPath(jetPath);

            string jet_path_parent = Path.GetDirectoryName(jetPath);
            string share_folder = Path.Combine(jet_path_parent, SHARE_FOLDER);

            try
            {
                EnsureDirectoryExists.Create(share_folder);
            }
            catch
            {
                //We need to check here whether File Share feature is configured
                //in order to fallback to old behavior. Otherwise, if the FileShare
                //location is incorrect, the read only services will keep using
                //the Jet path without complaining, and will suffer outdated
                //replies during TTL
                share_folder = Path.Combine(ServerPath.GetStorageFolder(), SHARE_FOLDER);
            }

            // The instance is stored for Get whichever share location was chosen.
            mInstance = new ShareFolder(jetPath, share_folder, prefix, suffix);
            return mInstance;
        }

        public static void Set(ShareFolder shareFolder)
        {
            mInstance = shareFolder;
        }

        public static ShareFolder Get()
        {
            if (mInstance == null)
                throw new Exception("The multi-instance shared storage was not initialized. The IsMultiInstanceServer (server.conf) setting only works with the Jet backend.");

            return mInstance;
        }

        ShareFolder(
            string jetPath,
            string sharedFolder,
            string prefix,
            string suffix)
        {
            mJetPath = jetPath;
            mPrefix = prefix;
            mSuffix = suffix;
            mShareFolder = sharedFolder;
        }

        public string GetEditionControlPathFromJetFilePath(string path)
        {
            return GetControlPathFromJetFilePath(
                path, EDITION_EXT);
        }

        public string GetLastWriteControlPathFromJetFilePath(string path)
        {
            return GetControlPathFromJetFilePath(
                path, LAST_WRITE_EXT);
        }

        /// <summary>
        /// Uses the same mapping as the control paths but with a 'lock' folder and a '.lck'
        /// extension, e.g. '/srv/jet/r1/a/f' gives '/srv/share/r1/lock/a/f.lck'; the parent
        /// directory of that file is created.
        /// </summary>
        public string GetLockPathFromJetFilePath(string path)
        {
            SharePathParts share_path_parts =
                GetSharePathPartsFromJetRep(path);

            string path_to_write = Path.Combine(share_path_parts.BasePath,
                LOCK_FOLDER) + share_path_parts.RelativePath + LOCK_EXT;

            EnsureDirectoryExists.Create(
                Path.GetDirectoryName(path_to_write));

            return path_to_write;
        }

        public string GetServerLockPathForObject(string name)
        {
            // Organization 0 and RepId.Invalid put server-wide locks under 'lock' in the share
            // root's 'repositories' folder, with prefix and suffix applied.
            return GetLockPathForRepObject(
                0, RepId.Invalid, name);
        }

        public string GetOrganizationLockPathForObject(
            uint orgId,
            string name)
        {
            return GetLockPathForRepObject(
                orgId, RepId.Invalid, name);
        }

        public string GetLockPathForRepObject(
            uint orgId,
            RepId repId,
            string name)
        {
            // The result is the organization folder, then the repository folder, then 'lock', then
            // the name plus '.lck'; the lock folder is created first.
            string path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId),  LOCK_FOLDER);

            EnsureDirectoryExists.Create(path);

            return Path.Combine(path, name) + LOCK_EXT;
        }

        public string GetControlPathForCache(
            uint orgId,
            string name)
        {
            return GetControlPathForRepCache(
                orgId, RepId.Invalid, name);
        }

        public string GetControlPathForRepCache(
            uint orgId,
            RepId repId,
            string name)
        {
            // Cache control files go under 'control/cache' in the repository folder, which is
            // created here.
            string path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId),
                CONTROL_FOLDER, "cache");

            EnsureDirectoryExists.Create(path);

            return Path.Combine(path, name);
        }

        public string GetServerDataPath(string fileName)
        {
            // Server-wide data sits in a prefixed and suffixed 'data' folder directly under the
            // share root, not under any organization or repository folder.
            return Path.Combine(GetBaseFolder(
                mShareFolder, DATA_FOLDER), fileName);
        }

        public string GetDataPathForRepObject(uint orgId,
            RepId repId, string fileName)
        {   
            string path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId),  DATA_FOLDER);

            EnsureDirectoryExists.Create(path);

            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Scans the organization folder's subfolders for one whose 'data' folder holds a file
        /// matching fileName, strips prefix and suffix, and maps the name back. 'repositories'
        /// gives RepId.Invalid and true, and 'rep_' plus a parsable id gives that id. Folders
        /// failing the prefix or suffix check, or whose id parses to Invalid, are skipped.
        /// Subfolder order comes from the file system, so with several matches the winner isn't
        /// fixed; a missing organization folder makes GetDirectories throw.
        /// </summary>
        public bool TryGetFirstRepIdInDataPath(uint orgId, string fileName, out RepId repId)
        {
            repId = RepId.Invalid;

            DirectoryInfo di = new DirectoryInfo(GetFolderPathForOrganization(orgId, mShareFolder));

            foreach (DirectoryInfo repDir in di.GetDirectories())
            {
                var dataDir = repDir.GetDirectories(DATA_FOLDER).FirstOrDefault();

                if ((dataDir == null)
                    || (dataDir.GetFiles(fileName).Length <= 0))
                    continue;

                string repName = GetCleanRepositoryFolderName(repDir, mPrefix, mSuffix);

                if (repName == null)
                    continue;

                if (repName == REPOSITORIES_FOLDER)
                {
                    repId = RepId.Invalid;
                    return true;
                }

                if (!repName.StartsWith(REP_FOLDER))
                    continue;

                repId = RepIdFromString.Get(repName.Substring(REP_FOLDER.Length));

                if (!repId.Equals(RepId.Invalid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when a configured prefix or suffix is missing; e.g. prefix 'p_' and suffix
        /// '_s' turn 'p_rep_7_s' into 'rep_7'.
        /// </summary>
        static string GetCleanRepositoryFolderName(
            DirectoryInfo repDir,
            string prefix,
            string suffix)
        {
            string repName = repDir.Name;

            if (!String.IsNullOrEmpty(prefix))
            {
                if (!repName.StartsWith(prefix))
                    return null;    // not a proper repository

                repName = repName.Substring(prefix.Length);
            }

            if (!String.IsNullOrEmpty(suffix))
            {
                if (!repName.EndsWith(suffix))
                    return null;    // not a proper repository

                repName = repName.Substring(
                    0, repName.Length - suffix.Length);
            }

            return repName;
        }

        public string GetRootShareFolder()
        {
            return mShareFolder;
        }

        public string GetRepositoryShareFolder(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetFolderPathForOrganization(orgId, mShareFolder),
                GetFolderNameFromRepId(repId));
        }

        public string GetConfigFolder()
        {
            return GetBaseFolder(mShareFolder, CONF_FOLDER);
        }

        public string GetRunFolder()
        {
            return GetBaseFolder(mShareFolder, RUN_FOLDER);
        }

        public string GetTransactionFolder(uint orgId, RepId repId)
        {
            var path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId),
                DATA_FOLDER, "transaction");

            EnsureDirectoryExists.Create(path);

            return path;
        }

        string GetControlPathFromJetFilePath(string path, string extension)
        {
            SharePathParts share_path_parts =
                GetSharePathPartsFromJetRep(path);
            
            string path_to_write = Path.Combine(share_path_parts.BasePath,
                CONTROL_FOLDER) + share_path_parts.RelativePath + extension;

            EnsureDirectoryExists.Create(
                Path.GetDirectoryName(path_to_write));

            return path_to_write;
        }

        static string GetCleanJetPath(string jetPath)
        {
            // The root separator alone is kept, since trimming it would leave an empty path.
            if (jetPath == SEPARATOR_STRING)
                return jetPath;

            if (!jetPath.EndsWith(SEPARATOR_STRING))
                return jetPath;

            return jetPath.Substring(0, jetPath.Length - 1);
        }

        string GetFolderNameFromRepId(RepId repId)
        {
            return mPrefix + GetRawFolderNameFromRepId(repId) + mSuffix;
        }

        static string GetFolderPathForOrganization(uint orgId, string path)
        {
            // Organization 0 maps to the given path itself; any other id gets a subfolder, e.g. 12
            // gives 'org_12'.
            if (orgId != 0)
                return Path.Combine(path, ORG_SLOT_PREFIX + orgId);

            return path;
        }

        static string GetRawFolderNameFromRepId(RepId repId)
        {
            if (repId.Equals(RepId.Invalid))
                return REPOSITORIES_FOLDER;

            // Built from RepId's string form, which TryGetFirstRepIdInDataPath reads back with
            // RepIdFromString.
            return REP_FOLDER + repId;
        }

        /// <summary>
        /// Strips the Jet root and splits the rest at the separator that ends its first segment, or
        /// its second when the first starts with 'org_'. E.g. with Jet root '/srv/jet' and share
        /// folder '/srv/share', '/srv/jet/org_3/r1/a/b' gives base '/srv/share/org_3/r1' and
        /// relative '/a/b'. The path must start with the Jet root and have a separator after the
        /// segments kept in the base.
        /// </summary>
        SharePathParts GetSharePathPartsFromJetRep(string path)
        {
            path = path.Substring(mJetPath.Length);

            int index = path.IndexOf(Path.DirectorySeparatorChar, 1);

            if (String.Compare(path, 1, ORG_SLOT_PREFIX, 0, ORG_SLOT_PREFIX.Length) == 0)
                index = path.IndexOf(Path.DirectorySeparatorChar, index + 1);

            SharePathParts share_path_parts;

            share_path_parts.RelativePath = path.Substring(index);

            string path_prefix = path.Substring(0, index);

            // Plain concatenation works here because the prefix begins with a separator, which
            // stays in place because the Jet path was trimmed of its trailing separator.
            share_path_parts.BasePath = mShareFolder + path_prefix;

            return share_path_parts;
        }

        string GetBaseFolder(string basePath, string name)
        {
            // E.g. prefix 'p_' and no suffix turn 'config' into 'p_config' under the share root.
            string path = Path.Combine(basePath, mPrefix + name + mSuffix);

            EnsureDirectoryExists.Create(path);

            return path;
        }

        struct SharePathParts
        {
            internal string BasePath;
            internal string RelativePath;
        }

        const string ORG_SLOT_PREFIX = "org_";

        string mJetPath;
        string mShareFolder;
        string mPrefix;
        string mSuffix;

        /// <summary>
        /// Marked volatile so that an instance stored by BuildFromJetPath or Set on one thread is
        /// seen by Get on other threads.
        /// </summary>
        static volatile ShareFolder mInstance;

        static readonly string SEPARATOR_STRING = Path.DirectorySeparatorChar.ToString();

        const string CONTROL_FOLDER = "control";
        const string LOCK_FOLDER = "lock";        
        const string DATA_FOLDER = "data";
        const string CONF_FOLDER = "config";
        const string RUN_FOLDER = "run";        

        const string REPOSITORIES_FOLDER = "repositories";
        const string REP_FOLDER = "rep_";

        const string LOCK_EXT = ".lck";
        const string EDITION_EXT = ".edition";
        const string LAST_WRITE_EXT = ".lastwrite";

        const string SHARE_FOLDER = "share";
    }
}

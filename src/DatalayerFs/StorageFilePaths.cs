/*
 * Builds every on-disk path the file-based storages use, starting from a base directory, an
 * optional separate blob directory, and a prefix and suffix wrapped around top-level names.
 * Repository-scoped paths go through static helpers: GetRepositoryDirectoryName builds the
 * repository folder name, GetRepositoryDirectoryPath places it under a root and an optional
 * organization folder, and GetRepositoryFilePath appends a storage subfolder and a file name.
 * Organization-wide files live in a repositories folder, either at the base path or inside the
 * organization folder. GetFixedRootFilePath and GetRepositoryBlobDataNumFiles are the only methods
 * that touch the disk; the first can rename a legacy file, the second lists the blob folder.
 * Fields are set only in the constructor.
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace DatalayerFs
{
    /// <summary>
    /// Provide all file paths used by the different storages
    /// </summary>
    public class StorageFilePaths
    {
        /// <summary>
        /// Stores the roots and name decorations used by every path method; nothing is created or
        /// checked on disk here, so paths can be computed for directories that do not exist yet.
        /// </summary>
        public StorageFilePaths(
            string path,
            string blobPath,
            string prefix,
            string suffix)
        {
            mBasePath = path;
            // A null or empty blob path makes blob files share the base directory, so
            // GetRepositoryBlobDataFile and GetRepositoryBlobIndexFile then resolve under the same
            // root as the metadata files.
            mBlobPath = string.IsNullOrEmpty(blobPath) ? mBasePath : blobPath;
            // Prefix and suffix wrap only top-level names: root files, the repositories folder and
            // each repository folder. Organization folders, storage subfolders and the file names
            // inside them are never decorated.
            mPrefix = prefix;
            mSuffix = suffix;
        }

        /// <summary>
        /// Returns the base path exactly as given to the constructor, with no normalization.
        /// </summary>
        public string GetBaseDirectory()
        {
            return mBasePath;
        }

        /// <summary>
        /// Resolves a file directly under the base directory, with the prefix and suffix wrapped
        /// around the whole file name including its extension; for example prefix "a_", suffix "_b"
        /// and "x.dat" give base/a_x.dat_b. If only an undecorated file of the same name exists, it
        /// may be renamed to the decorated name before the path is returned.
        /// </summary>
        public string GetFixedRootFilePath(string fileName)
        {
            string result = Path.Combine(
                mBasePath, mPrefix + fileName + mSuffix);
            // With no decoration the new and old names are the same path, so there is nothing to
            // migrate and no disk check is made.
            if (String.IsNullOrEmpty(mPrefix) && String.IsNullOrEmpty(mSuffix))
                return result;
            // The decorated file already exists, so any leftover undecorated file is ignored and
            // left in place.
            if (File.Exists(result))
                return result;

            // File.Exists is false for directories, so when fileName names a folder, as for the
            // backup schedule folder, the method returns here without moving anything.
            string oldName = Path.Combine(mBasePath, fileName);
            if (!File.Exists(oldName))
                return result;

            // An undecorated repositories directory under the base path means the undecorated
            // layout is still in use, so the old file is not moved and only the decorated path is
            // returned.
            string repositories = Path.Combine(mBasePath, REPOSITORIES_STORAGE_NAME);
            if (Directory.Exists(repositories))
                return result;

            // Should be a few bytes on disk left after crash upgrade,
            // so fine to move it to a new file name
            File.Move(oldName, result);
            // After the move the undecorated file no longer exists, so later calls return early at
            // the File.Exists(result) check.
            return result;
        }

        /// <summary>
        /// Builds the file name from the date formatted as year-month-day with a .dat extension, so
        /// every moment of the same day maps to the same file and the time part is dropped.
        /// </summary>
        internal string GetBackupScheduleFile(DateTime utcDate)
        {
            string fileName = string.Format(
                BACKUP_SCHEDULE_FILE, utcDate);

            // GetBackupScheduleFolder returns a path already rooted at mBasePath, so only the
            // file name is appended and the base path is not repeated.
            return Path.Combine(GetBackupScheduleFolder(), fileName);
        }

        /// <summary>
        /// Goes through GetFixedRootFilePath, so the folder name carries the prefix and suffix;
        /// because the target is a folder, the rename branch is never taken.
        /// </summary>
        internal string GetBackupScheduleFolder()
        {
            return GetFixedRootFilePath(BACKUP_SCHEDULE_STORAGE_NAME);
        }

        /// <summary>
        /// Organization-wide files sit directly in the folder returned by GetRepositoriesDirectory;
        /// the other GetRepositories methods below follow the same pattern with a different file
        /// name.
        /// </summary>
        internal string GetRepositoriesFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), REPOSITORY_FILE);
        }

        public string GetDeletedRepositoriesFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), DELETED_REPOSITORY_FILE);
        }

        internal string GetRepositoriesTriggersFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), TRIGGERS_FILE);
        }

        internal string GetRepositoriesAclFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), ACL_FILE);
        }

        internal string GetRepositoriesAclEntryFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), ACL_ENTRIES_FILE);
        }

        internal string GetRepositoriesAclInheritanceEntryFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), ACL_INHERITED_ENTRIES_FILE);
        }

        internal string GetRepositoriesSeidFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), SEID_FILE);
        }

        internal string GetRepositoriesInfoFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), INFO_FILE);
        }

        /// <summary>
        /// Passes orgId 0, so this file always lives in the repositories folder at the base path,
        /// never inside an organization folder.
        /// </summary>
        internal string GetRepositoriesObjectIdFile()
        {
            return Path.Combine(GetRepositoriesDirectory(0), OBJECT_ID_FILE);
        }

        /// <summary>
        /// Organization 0 means no organization: the decorated repositories folder sits at the base
        /// path. Any other id inserts an undecorated org folder, so orgId 7 with empty prefix and
        /// suffix gives base/org_7/repositories.
        /// </summary>
        internal string GetRepositoriesDirectory(uint orgId)
        {
            string repsFolder = mPrefix + REPOSITORIES_STORAGE_NAME + mSuffix;
            if (orgId != 0)
                return Path.Combine(
                    mBasePath, GetOrganizationFolderName(orgId), repsFolder);

        	return Path.Combine(mBasePath, repsFolder);
        }

        /// <summary>
        /// Returns the repository's own folder under the base path, never under the blob path, even
        /// when a separate blob path is set.
        /// </summary>
        public string GetRepositoryBaseMetadataPath(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix);
        }

        /// <summary>
        /// Same layout as GetRepositoryBaseMetadataPath, but the repository folder name is preceded
        /// by the deleted marker.
        /// </summary>
        public string GetDeletedRepositoryBaseMetadataPath(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetDeletedRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix);
        }

        public string GetRepositoryInfoFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix), INFO_FILE);
        }

        /// <summary>
        /// Unlike GetRepositoryInfoFile, which resolves info.dat, this resolves repository.dat;
        /// both sit directly in the repository folder rather than in a storage subfolder.
        /// </summary>
        public string GetRepositoryInternalInfoFile(
            uint orgId, RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix), 
                REPOSITORY_INTERNAL_INFO_FILE);
        }

        /// <summary>
        /// Security files are grouped in a security subfolder of the repository folder; the methods
        /// that follow differ only in the subfolder and file name constants they pass.
        /// </summary>
        internal string GetRepositoryAclFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix, 
                SECURITY_STORAGE_NAME, ACL_FILE);
        }

        internal string GetRepositoryAclEntryFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix, 
                SECURITY_STORAGE_NAME, ACL_ENTRIES_FILE);
        }

        internal string GetRepositoryAclInheritanceEntryFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                SECURITY_STORAGE_NAME, ACL_INHERITED_ENTRIES_FILE);
        }

        internal string GetRepositorySeidFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                SECURITY_STORAGE_NAME, SEID_FILE);
        }

        internal string GetRepositoryAttributesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                ATTRIBUTES_STORAGE_NAME, ATTRIBUTES_FILE);
        }

        /// <summary>
        /// The names.dat file name is shared by the attributes, branches, labels, links and trees
        /// subfolders, so only the subfolder tells these files apart.
        /// </summary>
        internal string GetRepositoryAttributeNamesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                ATTRIBUTES_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryAttributeRealizationsFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                ATTRIBUTES_STORAGE_NAME, ATTRIBUTE_REALIZATIONS_FILE);
        }

        internal string GetRepositoryAttributeRealizationValuesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                ATTRIBUTES_STORAGE_NAME, ATTRIBUTE_REALIZATION_VALUES_FILE);
        }

        /// <summary>
        /// Changesets, branches, labels and items each get their own subfolder; the branch and
        /// label subfolders also hold a names file.
        /// </summary>
        internal string GetRepositoryChangesetsFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                CHANGESETS_STORAGE_NAME, CHANGESETS_FILE);
        }

        internal string GetRepositoryBranchesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                BRANCHES_STORAGE_NAME, BRANCHES_FILE);
        }

        internal string GetRepositoryBranchNamesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                BRANCHES_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryLabelsFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                LABELS_STORAGE_NAME, LABELS_FILE);
        }

        internal string GetRepositoryLabelNamesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                LABELS_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryItemsFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                ITEMS_STORAGE_NAME, ITEMS_FILE);
        }

        internal string GetRepositoryMoveRealizationsFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                ITEMS_STORAGE_NAME, MOVE_REALIZATIONS_FILE);
        }

        /// <summary>
        /// Revisions use a separate index (.idx) and data (.dat) file in the same subfolder; trees
        /// and blobs follow the same index and data split.
        /// </summary>
        internal string GetRepositoryRevisionsIndexFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                REVISIONS_STORAGE_NAME, REVISIONS_INDEX_FILE);
        }

        internal string GetRepositoryRevisionsDataFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                REVISIONS_STORAGE_NAME, REVISIONS_DATA_FILE);
        }

        internal string GetRepositoryLinksFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                LINKS_STORAGE_NAME, LINKS_FILE);
        }

        internal string GetRepositoryLinkNamesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                LINKS_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryLinkRealizationsFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                LINKS_STORAGE_NAME, LINK_REALIZATIONS_FILE);
        }

        internal string GetRepositoryRevisionMergesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                LINKS_STORAGE_NAME, REVISION_MERGES_FILE);
        }

        /// <summary>
        /// The trees subfolder holds the child item index and data files, the xlinks file and the
        /// item names file.
        /// </summary>
        public string GetRepositoryChildItemIndexFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                TREES_STORAGE_NAME, TREES_INDEX_FILE);
        }

        public string GetRepositoryChildItemDataFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                TREES_STORAGE_NAME, TREES_FILE);
        }

        public string GetRepositoryXlinkDataFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                TREES_STORAGE_NAME, XLINKS_FILE);
        }

        public string GetRepositoryItemNameFile(
            uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                TREES_STORAGE_NAME, NAMES_FILE);
        }

        /// <summary>
        /// Blob files resolve under mBlobPath rather than mBasePath. File 0 is blobs.dat; any other
        /// number n is placed between "blobs." and ".dat", so numFile 3 gives blobs.3.dat.
        /// </summary>
        public string GetRepositoryBlobDataFile(uint orgId, Codice.CM.Common.RepId repId, uint numFile)
        {
            if (numFile == 0)
                return GetRepositoryFilePath(orgId, repId, mBlobPath, mPrefix, mSuffix,
                    BLOB_STORAGE_NAME, BLOBS_DATA_ZERO_FILE);

            return GetRepositoryFilePath(orgId, repId, mBlobPath, mPrefix, mSuffix,
                BLOB_STORAGE_NAME, BLOBS_DATA_N_FILE_PREFIX + numFile + BLOBS_DATA_EXTENSION);
        }

        /// <summary>
        /// Counts files in the repository's blobs folder under the blob path that match
        /// "blobs*.dat", which takes in blobs.dat and each blobs.n.dat but not blobs.idx.
        /// Directory.GetFiles throws when the folder does not exist. The result is the number of
        /// matching files found, not the highest file number.
        /// </summary>
        internal uint GetRepositoryBlobDataNumFiles(
            uint orgId, RepId repId)
        {
            string[] files = Directory.GetFiles(
                Path.Combine(GetRepositoryDirectoryPath(orgId, repId, mBlobPath, mPrefix, mSuffix), BLOB_STORAGE_NAME), 
                BLOBS_DATA_NAME_WITHOUT_EXTENSION + "*" + BLOBS_DATA_EXTENSION);

            return (uint)files.Length;
        }

        /// <summary>
        /// The blob index also resolves under mBlobPath, in the same blobs subfolder as the data
        /// files.
        /// </summary>
        public string GetRepositoryBlobIndexFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBlobPath, mPrefix, mSuffix,
                BLOB_STORAGE_NAME, BLOBS_INDEX_FILE);
        }

        /// <summary>
        /// Replication references, sources, logs and log mappings share a replica subfolder of the
        /// repository folder.
        /// </summary>
        internal string GetRepositoryReferencesFile(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                REPLICA_STORAGE_NAME, REFERENCES_FILE);
        }

        internal string GetRepositoryReplicationSourcesFile(
            uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                REPLICA_STORAGE_NAME, REPLICATION_SOURCES_FILE);
        }

        internal string GetRepositoryReplicationLogFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                REPLICA_STORAGE_NAME, REPLICATION_LOG_FILE);
        }

        /// <summary>
        /// Secured paths live in the security subfolder alongside the ACL, ACL entry and SEID
        /// files.
        /// </summary>
        internal string GetRepositorySecuredPathsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                SECURITY_STORAGE_NAME, SECURED_PATHS_FILE);
        }

        internal string GetRepositoryReplicationLogMappingFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                REPLICA_STORAGE_NAME, REPLICATION_LOG_MAPPING_FILE);
        }

        /// <summary>
        /// Code review data is split across several files in one codereview subfolder: reviews,
        /// users, progress, progress detail, titles, comments and comment specs.
        /// </summary>
        public string GetRepositoryReviewsFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEWS_FILE);
        }

        public string GetRepositoryReviewUsersFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEW_USERS_FILE);
        }

        internal string GetRepositoryReviewProgressFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEW_PROGRESS_FILE);
        }

        internal string GetRepositoryReviewProgressDetailFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEW_PROGRESS_DETAIL_FILE);
        }

        internal string GetRepositoryReviewTitlesFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEW_TITLES_FILE);
        }

        public string GetRepositoryReviewCommentsFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEW_COMMENTS_FILE);
        }

        internal string GetRepositoryReviewCommentSpecsFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                CODE_REVIEW_STORAGE_NAME, REVIEW_COMMENT_SPECS_FILE);
        }

        /// <summary>
        /// The id files below sit directly in the repository folder, not in a storage subfolder,
        /// each under its own .id name.
        /// </summary>
        internal string GetRepositoryObjectIdFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix), OBJECT_ID_FILE);
        }

        internal string GetRepositoryAclIdFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix), ACL_ID_FILE);
        }

        internal string GetRepositoryChangesetIdFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix), CHANGESET_ID_FILE);
        }

        internal string GetRepositoryShelveIdFile(
            uint orgId, Codice.CM.Common.RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix), SHELVE_ID_FILE);
        }

        /// <summary>
        /// Gives the same result as GetRepositoryBaseMetadataPath, with internal access.
        /// </summary>
        internal string GetRepositoryDirectory(uint orgId, Codice.CM.Common.RepId repId)
        {
            return GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix);
        }

        /// <summary>
        /// The write activity folder sits inside the repository folder and carries no prefix or
        /// suffix.
        /// </summary>
        public string GetRepositoryWritingActivityFolder(uint orgId, RepId repId)
        {
            return Path.Combine(GetRepositoryDirectoryPath(
                orgId, repId, mBasePath, mPrefix, mSuffix),
                WRITE_ACTIVITY_STORAGE_NAME);
        }

        /// <summary>
        /// Uses the same day-based name format as the backup schedule file, so each calendar day of
        /// the given date maps to one file in the repository's write activity folder.
        /// </summary>
        public string GetRepositoryWritingActivityFile(
            uint orgId, RepId repId, DateTime utcDate)
        {
            string fileName = string.Format(
                BACKUP_SCHEDULE_FILE, utcDate);

            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix,
                WRITE_ACTIVITY_STORAGE_NAME, fileName);
        }

        /// <summary>
        /// A module repository appends its module id after an underscore: with empty prefix and
        /// suffix, Id 5 gives rep_5, and module id 2 gives rep_5_2. The prefix and suffix wrap the
        /// whole name.
        /// </summary>
        static string GetRepositoryDirectoryName(
            Codice.CM.Common.RepId repId, string prefix, string suffix)
        {
            if (repId.IsModule())
                return string.Format("{0}{1}{2}_{3}{4}",
                    prefix,
                    REP_STORAGE_NAME,
                    repId.Id, repId.ModuleId,
                    suffix);

            return prefix + REP_STORAGE_NAME + repId.Id + suffix;
        }

        /// <summary>
        /// Static and root-agnostic so one layout serves both roots; the instance methods pass
        /// mBasePath for metadata files and mBlobPath for blob files.
        /// </summary>
        static string GetRepositoryFilePath(
            uint orgId, Codice.CM.Common.RepId repId,
            string basePath, string prefix, string suffix, string folder, string file)
        {
            return Path.Combine(Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, basePath, prefix, suffix),
                folder), file);
        }

        /// <summary>
        /// Organization 0 puts the repository folder right under the root (root/rep_5); any other
        /// id nests it in the organization folder (root/org_7/rep_5).
        /// </summary>
        static string GetRepositoryDirectoryPath(
            uint orgId, Codice.CM.Common.RepId repId,
            string basePath, string prefix, string suffix)
        {
            string repFolder = GetRepositoryDirectoryName(repId, prefix, suffix);
            if (orgId != 0)
                return Path.Combine(
                    basePath, GetOrganizationFolderName(orgId), repFolder);

            return Path.Combine(basePath, repFolder);
        }

        /// <summary>
        /// The deleted marker goes before the prefix, so prefix "a_" and repository 5 give
        /// deleted_a_rep_5, at the same level as live repository folders.
        /// </summary>
        static string GetDeletedRepositoryDirectoryPath(
            uint orgId, RepId repId,
            string basePath, string prefix, string suffix)
        {
            string repFolder = DELETED_REP_STORAGE_NAME +
                GetRepositoryDirectoryName(repId, prefix, suffix);
            if (orgId != 0)
                return Path.Combine(
                    basePath, GetOrganizationFolderName(orgId), repFolder);

            return Path.Combine(basePath, repFolder);
        }

        /// <summary>
        /// Organization folder names take no prefix or suffix; orgId 7 gives org_7.
        /// </summary>
        static string GetOrganizationFolderName(uint orgId)
        {
            return ORG_STORAGE_NAME + orgId.ToString();
        }

        /// <summary>
        /// Folder-name markers; the org and rep markers are followed directly by the numeric id
        /// with no separator.
        /// </summary>
        internal const string ORG_STORAGE_NAME = "org_";
        internal const string REP_STORAGE_NAME = "rep_";
        public const string DELETED_REP_STORAGE_NAME = "deleted_";

        internal const string BACKUP_SCHEDULE_STORAGE_NAME = "backupschedule";
        internal const string REPOSITORIES_STORAGE_NAME = "repositories";
        private const string BLOB_STORAGE_NAME = "blobs";
        private const string REPLICA_STORAGE_NAME = "replica";
        internal const string CODE_REVIEW_STORAGE_NAME = "codereview";
        internal const string ATTRIBUTES_STORAGE_NAME = "attributes";
        private const string REVISIONS_STORAGE_NAME = "revisions";
        internal const string BRANCHES_STORAGE_NAME = "branches";
        internal const string CHANGESETS_STORAGE_NAME = "changesets";
        internal const string LABELS_STORAGE_NAME = "labels";
        internal const string ITEMS_STORAGE_NAME = "items";
        internal const string LINKS_STORAGE_NAME = "links";
        internal const string SECURITY_STORAGE_NAME = "security";
        private const string WRITE_ACTIVITY_STORAGE_NAME = "writeactivity";

        /// <summary>
        /// Composite format with a single date placeholder, used by string.Format in both
        /// date-based file methods.
        /// </summary>
        private const string BACKUP_SCHEDULE_FILE = "{0:yyyy-MM-dd}.dat";

        private const string INFO_FILE = "info.dat";
        private const string REPOSITORY_FILE = "repositories.dat";
        private const string DELETED_REPOSITORY_FILE = "deletedrepositories.dat";
        private const string REPOSITORY_INTERNAL_INFO_FILE = "repository.dat";
        private const string TRIGGERS_FILE = "triggers.dat";
        private const string SEID_FILE = "seids.dat";
        internal const string ACL_FILE = "acls.dat";
        internal const string ACL_ENTRIES_FILE = "aclentries.dat";
        internal const string ACL_INHERITED_ENTRIES_FILE = "aclinhentries.dat";

        internal const string ATTRIBUTES_FILE = "attributes.dat";
        internal const string ATTRIBUTE_REALIZATIONS_FILE = "attributereals.dat";
        private const string ATTRIBUTE_REALIZATION_VALUES_FILE = "attributerealvalues.dat";

        internal const string TREES_STORAGE_NAME = "trees";
		private const string TREES_FILE = "trees.dat";
		private const string TREES_INDEX_FILE = "trees.idx";
        private const string NAMES_FILE = "names.dat";
        private const string XLINKS_FILE = "xlinks.dat";

        private const string REVISIONS_INDEX_FILE = "revisions.idx";
		internal const string REVISIONS_DATA_FILE = "revisions.dat";
        
		private const string BLOBS_INDEX_FILE = "blobs.idx";
        /// <summary>
        /// blobs.dat for file 0 and blobs.n.dat for later files both match the "blobs*.dat" pattern
        /// built from these constants in GetRepositoryBlobDataNumFiles.
        /// </summary>
        private const string BLOBS_DATA_NAME_WITHOUT_EXTENSION = "blobs";
        private const string BLOBS_DATA_EXTENSION = ".dat";
        private const string BLOBS_DATA_ZERO_FILE = "blobs.dat";
        private const string BLOBS_DATA_N_FILE_PREFIX = "blobs.";

        internal const string ITEMS_FILE = "items.dat";
        internal const string MOVE_REALIZATIONS_FILE = "moverealizations.dat";

        internal const string BRANCHES_FILE = "branches.dat";

        internal const string CHANGESETS_FILE = "changesets.dat";

        internal const string LABELS_FILE = "labels.dat";

        internal const string LINKS_FILE = "links.dat";
        internal const string LINK_REALIZATIONS_FILE = "linkrealizations.dat";
        internal const string REVISION_MERGES_FILE = "revisionmerges.dat";

        private const string SECURED_PATHS_FILE = "securedpaths.dat";

        internal const string REFERENCES_FILE = "references.dat";
        private const string REPLICATION_SOURCES_FILE = "replicationsources.dat";
        internal const string REPLICATION_LOG_FILE = "replicationlogs.dat";
        private const string REPLICATION_LOG_MAPPING_FILE = "objectreplicationlogs.dat";

        /// <summary>
        /// Id files use a .id extension and sit directly in the repository folder.
        /// </summary>
        private const string OBJECT_ID_FILE = "object.id";
        private const string ACL_ID_FILE = "acl.id";
        private const string CHANGESET_ID_FILE = "cset.id";
        private const string SHELVE_ID_FILE = "shelve.id";

        internal const string REVIEWS_FILE = "reviews.dat";
        private const string REVIEW_TITLES_FILE = "reviewtitles.dat";
        internal const string REVIEW_COMMENTS_FILE = "reviewcomments.dat";
        internal const string REVIEW_USERS_FILE = "reviewusers.dat";
        private const string REVIEW_PROGRESS_FILE = "reviewprogress.dat";
        private const string REVIEW_PROGRESS_DETAIL_FILE = "reviewprogressdetail.dat";
        private const string REVIEW_COMMENT_SPECS_FILE = "reviewcommentspecs.dat";

        /// <summary>
        /// Root for all metadata paths and for the organization and repositories folders.
        /// </summary>
        string mBasePath;
        /// <summary>
        /// Root for blob data and index files only; equals mBasePath when no blob path was given.
        /// </summary>
        string mBlobPath;

        /// <summary>
        /// Wrapped around root file names, the repositories folder and repository folder names; may
        /// be null or empty, in which case names are left as they are.
        /// </summary>
        string mPrefix;
        string mSuffix;
    }
}

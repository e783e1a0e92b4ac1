/*
 * Hands out the storage files for organization-wide and per-repository metadata, caching each one
 * by full path so repeated requests return the same open instance. StorageFilePaths supplies the
 * paths. Fixed-row tables go to a memory-mapped cache together with their row size, and other
 * files go to a locked-file cache. Both caches share the JetMode and ShareFolder given at
 * construction, and each serializes access with its own lock. The class also remembers the newest
 * blob data file per repository, pins the blob file size on first use of a storage, and refuses
 * work when free disk space is 100 MB or less.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.DiskFreeSpace;
using DatalayerFs.Serializers;

using Codice.LogWrapper;

namespace DatalayerFs
{
    /// <summary>
    /// Every getter resolves a path and delegates to one of two caches, so two calls with the same
    /// arguments return the same object. Memory-mapped files stay cached until a Close method
    /// evicts them; locked files stay cached for the life of this object.
    /// </summary>
    public class StorageFiles
    {
        public StorageFilePaths Paths { get { return mFilePaths; } }
        /// <summary>
        /// ValidateBlobDataSize compares this configured maximum against the value recorded in the
        /// storage info file.
        /// </summary>
        internal long BlobDataFileSize { get { return mBlobDataFileMaxSize; } }
        /// <summary>
        /// True only when the constructor received a non-null IGetOrganizationId.
        /// </summary>
        internal bool UseOrganizations { get { return mGetOrganizationId != null; } }
        public bool IsHighPerformanceModeEnabled
        {
            get { return mJetMode == JetMode.HighPerformance; }
        }

        internal JetMode Mode { get { return mJetMode; } }

        /// <summary>
        /// Both caches get the same jetMode and shareFolder, so memory-mapped and locked files are
        /// opened under one mode. Nothing is opened on disk here; files open lazily on the first
        /// getter call for their path.
        /// </summary>
        public StorageFiles(
            StorageFilePaths filePaths,
            long blobDataFileMaxSize,
            JetMode jetMode,
            ShareFolder shareFolder,
            IGetOrganizationId getOrganizationId)
        {
            mFilePaths = filePaths;
            mBlobDataFileMaxSize = blobDataFileMaxSize;
            mJetMode = jetMode;

            mMemoryFilesCache = new MemoryMappedStorageFilesCache(jetMode, shareFolder);
            mLockedFilesCache = new LockedStorageFilesCache(jetMode, shareFolder);
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// Only checks that the repository's base metadata directory exists; the files inside it
        /// are not inspected.
        /// </summary>
        internal bool ExistsRepositoryStorage(
            uint orgId,
            RepId repId)
        {
            return Directory.Exists(
                mFilePaths.GetRepositoryBaseMetadataPath(orgId, repId));
        }

        /// <summary>
        /// Same directory check as ExistsRepositoryStorage, but against the location used for
        /// deleted repositories.
        /// </summary>
        internal bool ExistsDeletedRepositoryStorage(
            uint orgId,
            RepId repId)
        {
            return Directory.Exists(
                mFilePaths.GetDeletedRepositoryBaseMetadataPath(orgId, repId));
        }

        /// <summary>
        /// Closes and evicts every memory-mapped file, then logs the elapsed milliseconds measured
        /// with Environment.TickCount. Locked files are left in their cache.
        /// </summary>
        public void CloseAllFiles()
        {
            int iStart = Environment.TickCount;
            mMemoryFilesCache.CloseAllFiles();
            mLog.DebugFormat(
                "Jet closed all files in {0} ms",
                (Environment.TickCount - iStart));
        }

        /// <summary>
        /// Like CloseAllFiles but limited to one organization's memory-mapped files. For orgId 0
        /// the cache returns without closing anything.
        /// </summary>
        public void CloseAllOrganizationFiles(uint orgId)
        {
            int iStart = Environment.TickCount;
            mMemoryFilesCache.CloseAllOrganizationFiles(orgId);
            mLog.DebugFormat(
                "Jet closed all files of organization {0} in {1} ms",
                orgId, (Environment.TickCount - iStart));
        }

        /// <summary>
        /// fullPath must equal the cached key string exactly; a path that is not cached is ignored.
        /// </summary>
        public void CloseFile(string fullPath)
        {
            mMemoryFilesCache.CloseFile(fullPath);
        }

        /// <summary>
        /// Evicts every memory-mapped file whose cached path starts with directoryPath.
        /// </summary>
        public void CloseAllFilesInDirectory(string directoryPath)
        {
            mMemoryFilesCache.CloseAllFilesInDirectory(directoryPath);
        }

        /// <summary>
        /// Unlike the other getters, the path is used exactly as given and opened with the
        /// configuration format version instead of the data format version.
        /// </summary>
        public LockedStorageFile GetBackupScheduleFile(string fullPath)
        {
            return mLockedFilesCache.Get(
                fullPath, LockedStorageFile.CONFIG_FORMAT_VERSION);
        }

        /// <summary>
        /// The path depends on orgId, so each organization's repositories file is a separate cache
        /// entry.
        /// </summary>
        public LockedStorageFile GetRepositoriesFile(uint orgId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoriesFile(orgId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetDeletedRepositoriesFile(uint orgId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetDeletedRepositoriesFile(orgId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoriesTriggersFile(uint orgId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoriesTriggersFile(orgId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// ACL tables are memory-mapped with the fixed row size of their row type. The entry and
        /// inheritance-entry files below follow the same pattern, each with its own row struct.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoriesAclFile(uint orgId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoriesAclFile(orgId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AclRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoriesAclEntryFile(uint orgId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoriesAclEntryFile(orgId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AclEntryRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoriesAclInheritanceEntryFile(uint orgId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoriesAclInheritanceEntryFile(orgId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AclInheritanceEntryRow.StructSize);
        }

        /// <summary>
        /// Named, variable-content files such as this one go to the locked cache, which needs no
        /// row size.
        /// </summary>
        public LockedStorageFile GetRepositoriesSeidFile(uint orgId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoriesSeidFile(orgId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoriesInfoFile(uint orgId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoriesInfoFile(orgId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// The path is resolved without an organization id, so every caller gets the same cached
        /// file.
        /// </summary>
        public LockedStorageFile GetRepositoriesObjectIdFile()
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoriesObjectIdFile(),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// From here on, files are per repository; orgId and repId together determine the path and
        /// therefore the cache entry.
        /// </summary>
        public LockedStorageFile GetRepositoryInfoFile(
            uint orgId,
            RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryInfoFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoryInternalInfoFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryInternalInfoFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// Repository-level ACL files reuse the same row types as the organization-level ACL files
        /// above.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryAclFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryAclFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AclRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryAclEntryFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryAclEntryFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AclEntryRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryAclInheritanceEntryFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AclInheritanceEntryRow.StructSize);
        }

        public LockedStorageFile GetRepositorySeidFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositorySeidFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// Attribute rows are fixed-size and memory-mapped, while the attribute names file below is
        /// a locked file.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryAttributesFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryAttributesFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AttributeRow.StructSize);
        }

        public LockedStorageFile GetRepositoryAttributeNamesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryAttributeNamesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryAttributeRealizationsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryAttributeRealizationsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                AttributeRealizationRow.StructSize);
        }

        public LockedStorageFile GetRepositoryAttributeRealizationValuesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// Each memory-mapped table is paired with the StructSize of its row type; passing another
        /// row size here would change how the file is built on a cache miss.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryChangesetsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryChangesetsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ChangesetRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryBranchesFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryBranchesFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                BranchRow.StructSize);
        }

        /// <summary>
        /// Branch names live in a separate locked file from the fixed-size branch rows.
        /// </summary>
        public LockedStorageFile GetRepositoryBranchNamesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryBranchNamesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryLabelsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryLabelsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                LabelRow.StructSize);
        }

        public LockedStorageFile GetRepositoryLabelNamesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryLabelNamesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryItemsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryItemsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ItemRow.StructSize);
        }

        public LockedStorageFile GetRepositoryMoveRealizationsFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryMoveRealizationsFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// The revisions index uses the generic id/offset row layout, which the child item index
        /// and replication log mapping files share. The revision rows themselves are in the data
        /// file below.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryRevisionsIndexFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryRevisionsIndexFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                IdOffsetIndexRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionsDataFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryRevisionsDataFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                RevisionRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryLinksFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryLinksFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                LinkRow.StructSize);
        }

        public LockedStorageFile GetRepositoryLinkNamesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryLinkNamesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryLinkRealizationsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryLinkRealizationsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                LinkRealizationRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionMergesFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryRevisionMergesFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                RevisionMergeRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryChildItemIndexFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryChildItemIndexFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                IdOffsetIndexRow.StructSize);
        }

        /// <summary>
        /// Child item data rows are variable-sized, so the cache receives VariableStructSize
        /// instead of a fixed row length.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryChildItemDataFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryChildItemDataFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                Serializers.Tree.ChildItemDataRow.VariableStructSize);
        }

        /// <summary>
        /// Xlink data is opened as a locked file, not a memory-mapped table.
        /// </summary>
        public LockedStorageFile GetRepositoryXlinkDataFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryXlinkDataFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoryItemNameFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryItemNameFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// Returns the highest blob data file number, reading the file count from disk only on the
        /// first call and caching count minus one. For example, three files on disk yields 2.
        /// </summary>
        internal uint GetRepositoryBlobDataLastFileNumber(
            uint orgId, RepId repId)
        {
            // Holding the lock across lookup and first fill means concurrent callers see the same
            // starting number.
            lock (mLastBlobFileByRepLock)
            {
                uint iNumFile;
                if (mLastBlobFileByRep.TryGetValue(repId, out iNumFile))
                    return iNumFile;

                iNumFile = mFilePaths.GetRepositoryBlobDataNumFiles(
                    orgId, repId) - 1;
                mLastBlobFileByRep[repId] = iNumFile;
                return iNumFile;
            }
        }

        /// <summary>
        /// The cached number only ever moves forward. With 3 cached, numFile 2 is ignored and 4
        /// replaces it. With nothing cached, numFile is stored directly without consulting the
        /// disk.
        /// </summary>
        internal void UpdateRepositoryBlobDataLastFileNumber(
            uint orgId, RepId repId, uint numFile)
        {
            lock (mLastBlobFileByRepLock)
            {
                uint iNumFile;
                if (mLastBlobFileByRep.TryGetValue(repId, out iNumFile))
                {
                    if (iNumFile >= numFile)
                        return;
                }

                mLastBlobFileByRep[repId] = numFile;
            }
        }

        /// <summary>
        /// Each fileNumber selects a separate numbered blob data file, so each becomes its own
        /// locked file and cache entry.
        /// </summary>
        internal LockedStorageFile GetRepositoryBlobDataFile(
            uint orgId, RepId repId, uint fileNumber)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryBlobDataFile(orgId, repId, fileNumber),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// The blob index is a fixed-row memory-mapped table sized by BlobIndex.StructSize.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryBlobIndexFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryBlobIndexFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                BlobIndex.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryReferencesFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReferencesFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ReferenceRow.StructSize);
        }

        /// <summary>
        /// Replication sources are stored in a locked file, while the replication log below is a
        /// memory-mapped table.
        /// </summary>
        public LockedStorageFile GetRepositoryReplicationSourcesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryReplicationSourcesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryReplicationLogFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReplicationLogFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ReplicationLogRow.StructSize);
        }

        public LockedStorageFile GetRepositorySecuredPathsFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositorySecuredPathsFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryReplicationLogMappingFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReplicationLogMappingFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                IdOffsetIndexRow.StructSize);
        }

        /// <summary>
        /// Reviews and review comments are built with DATA_FORMAT_VERSION_2, while the other review
        /// files use DATA_FORMAT_VERSION. The version only reaches MemoryMappedStorageFile.Build on
        /// a cache miss.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryReviewsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReviewsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION_2,
                ReviewRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryReviewUsersFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReviewUsersFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ReviewUserRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryReviewProgressFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReviewProgressFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ReviewProgressRow.StructSize);
        }

        public IMemoryMappedStorageFile GetRepositoryReviewProgressDetailFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReviewProgressDetailFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                ReviewProgressDetailRow.StructSize);
        }

        /// <summary>
        /// Review titles and comment specs are locked files kept beside the fixed-size review
        /// tables.
        /// </summary>
        public LockedStorageFile GetRepositoryReviewTitlesFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryReviewTitlesFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public IMemoryMappedStorageFile GetRepositoryReviewCommentsFile(
            uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryReviewCommentsFile(orgId, repId),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION_2,
                ReviewCommentRow.StructSize);
        }

        /// <summary>
        /// The path depends on utcDate, so each distinct path produced for a date becomes its own
        /// cached memory-mapped file that stays open until it is closed.
        /// </summary>
        public IMemoryMappedStorageFile GetRepositoryWritingActivityFile(
            uint orgId, RepId repId, DateTime utcDate)
        {
            return mMemoryFilesCache.Get(
                mFilePaths.GetRepositoryWritingActivityFile(orgId, repId, utcDate),
                MemoryMappedStorageFile.DATA_FORMAT_VERSION,
                RepositoryWritingActivityRow.StructSize);
        }

        public LockedStorageFile GetRepositoryReviewCommentSpecsFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        /// <summary>
        /// The object, ACL, changeset and shelve id files below all follow the same locked-file
        /// pattern, one per repository.
        /// </summary>
        public LockedStorageFile GetRepositoryObjectIdFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryObjectIdFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoryAclIdFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryAclIdFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoryChangesetIdFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryChangesetIdFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

        public LockedStorageFile GetRepositoryShelveIdFile(
            uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(
                mFilePaths.GetRepositoryShelveIdFile(orgId, repId),
                LockedStorageFile.DATA_FORMAT_VERSION);
        }

    /// <summary>
    /// Memory-mapped files keyed by full path; this is the only cache the Close methods evict from.
    /// </summary>
    private readonly MemoryMappedStorageFilesCache mMemoryFilesCache;
        /// <summary>
        /// Locked files keyed by full path; nothing in this class removes entries from it.
        /// </summary>
        private readonly LockedStorageFilesCache mLockedFilesCache;

        private readonly StorageFilePaths mFilePaths;
        private readonly long mBlobDataFileMaxSize;

        private readonly JetMode mJetMode;
        private readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// Last blob data file number per repository, filled lazily and only raised; guarded by
        /// mLastBlobFileByRepLock.
        /// </summary>
        private Dictionary<RepId, uint> mLastBlobFileByRep =
            new Dictionary<RepId, uint>();
        private object mLastBlobFileByRepLock = new object();

        /// <summary>
        /// Resolved through GetFixedRootFilePath, so one record covers the whole storage.
        /// </summary>
        private const string STORAGE_INFO_FILE_NAME = "info.dat";

        /// <summary>
        /// On first run the info file is absent, so the configured size is written and accepted.
        /// Later runs read the recorded size and throw if it differs; for example, a storage
        /// recorded with 100 and configured with 200 fails. An equal value returns without writing.
        /// </summary>
        internal void ValidateBlobDataSize()
        {
            string storageInfoFilePath =
                mFilePaths.GetFixedRootFilePath(STORAGE_INFO_FILE_NAME);

            if (!File.Exists(storageInfoFilePath))
            {
                StorageInfoSerializer.WriteStorageInfo(
                    mBlobDataFileMaxSize, storageInfoFilePath);
                return;
            }

            if (mBlobDataFileMaxSize ==
                StorageInfoSerializer.ReadBlobDataSize(storageInfoFilePath))
                return;

            throw new Exception(
                "The BlobData file size cannot be changed on existing storage");
        }

        /// <summary>
        /// 100 MB expressed in bytes: 100 * 1024 * 1024 = 104,857,600.
        /// </summary>
        const ulong MIN_DISK_FREE_SPACE_IN_MB = 100;
        const ulong MIN_DISK_FREE_SPACE_IN_BYTES =
           MIN_DISK_FREE_SPACE_IN_MB * 1024 * 1024;

        /// <summary>
        /// Throws only when free space was read successfully and is 104,857,600 bytes or less.
        /// Exactly that amount fails because the comparison is strictly greater. Any error while
        /// measuring is logged at info level and treated as enough space.
        /// </summary>
        public void EnsureMinDiskFreeSpace()
        {
            ulong freeSpace = 0;
            try
            {
                freeSpace = DiskFreeSpaceChecker.GetDiskFreeSpace(
                    mFilePaths.GetBaseDirectory());
                if (freeSpace > MIN_DISK_FREE_SPACE_IN_BYTES)
                    return;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The available storage free disk space cannot be checked. Error:{0}",
                    ex.Message);
                return;
            }

            // freeSpace here holds the value that was measured, since the catch path has already
            // returned.
            mLog.DebugFormat(
                "There is not enough free disk space. Jet storage requires at least " +
                    "100 MB and there are only {0} bytes", freeSpace);

            throw new Exception(
                "There is not enough free disk space to complete the operation. " +
                    "Jet storage requires at least 100 MB of free space to work properly.");
        }

        /// <summary>
        /// Static logger shared by all instances of this class.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }

    /// <summary>
    /// Path-keyed cache of open memory-mapped files. Every operation holds mLock, so building,
    /// lookup and eviction never overlap.
    /// </summary>
    internal class MemoryMappedStorageFilesCache
    {
        internal MemoryMappedStorageFilesCache(
            JetMode jetMode, ShareFolder shareFolder)
        {
            mJetMode = jetMode;
            mShareFolder = shareFolder;
        }

        /// <summary>
        /// Building happens inside the lock, which blocks other callers during a slow open but
        /// guarantees one instance per path. fsVersion and structSize only matter on a miss; a
        /// later call with different values still gets the existing file.
        /// </summary>
        internal IMemoryMappedStorageFile Get(
            string path, short fsVersion, int structSize)
        {
            lock (mLock)
            {
                IMemoryMappedStorageFile file;
                if (mCache.TryGetValue(path, out file))
                    return file;

                file = MemoryMappedStorageFile.Build(
                    path, fsVersion, structSize, mJetMode, mShareFolder);
                mCache.Add(path, file);
                return file;
            }
        }

        /// <summary>
        /// Each file is closed before the dictionary is cleared, so no evicted instance is left
        /// open.
        /// </summary>
        internal void CloseAllFiles()
        {
            lock (mLock)
            {
                foreach (IMemoryMappedStorageFile file in mCache.Values)
                {
                    file.Close();
                }

                mCache.Clear();
            }
        }

        /// <summary>
        /// Matches any cached path containing the organization's directory segment. For example,
        /// orgId 7 gives \org_7\ on Windows and /org_7/ elsewhere; the separators on both sides
        /// keep org_7 from matching org_70.
        /// </summary>
        internal void CloseAllOrganizationFiles(uint orgId)
        {
            if (orgId == 0) // legacy domains do not have files per organization
                return;

            string orgDir = string.Format("{0}org_{1}{0}", Path.DirectorySeparatorChar, orgId);

            lock (mLock)
            {
                // Matches are gathered first, because removing from a Dictionary while enumerating
                // its keys throws InvalidOperationException.
                HashSet<string> pathsOfOrganizationFilesToRemove = new HashSet<string>();
                foreach (string path in mCache.Keys)
                {
                    if (path.Contains(orgDir))
                        pathsOfOrganizationFilesToRemove.Add(path);
                }

                foreach (string pathOfOrganizationFileToRemove in
                    pathsOfOrganizationFilesToRemove)
                {
                    mCache[pathOfOrganizationFileToRemove].Close();
                    mCache.Remove(pathOfOrganizationFileToRemove);
                }
            }
        }

        /// <summary>
        /// Looks up before closing, so an unknown path returns without side effects.
        /// </summary>
        internal void CloseFile(string path)
        {
            lock (mLock)
            {
                IMemoryMappedStorageFile file;
                if (!mCache.TryGetValue(path, out file))
                    return;

                file.Close();
                mCache.Remove(path);
            }
        }

        /// <summary>
        /// Matching files are closed during enumeration, but removal waits for the second loop,
        /// because changing the Dictionary while enumerating it throws.
        /// </summary>
        internal void CloseAllFilesInDirectory(string directoryPath)
        {
            lock (mLock)
            {
                List<string> keysToRemove = new List<string>();
                foreach (string key in mCache.Keys)
                {
                    if (key.StartsWith(directoryPath))
                    {
                        mCache[key].Close();
                        keysToRemove.Add(key);
                    }
                }

                foreach (string key in keysToRemove)
                {
                    mCache.Remove(key);
                }
            }
        }

        readonly JetMode mJetMode;
        readonly ShareFolder mShareFolder;
        object mLock = new object();
        Dictionary<string, IMemoryMappedStorageFile> mCache =
            new Dictionary<string, IMemoryMappedStorageFile>();
    }

    /// <summary>
    /// Path-keyed cache of locked files with the same one-instance-per-path rule as the
    /// memory-mapped cache, but with no eviction.
    /// </summary>
    internal class LockedStorageFilesCache
    {
        internal LockedStorageFilesCache(
            JetMode mode,
            ShareFolder shareFolder)
        {
            // Only MultiInstance changes how files are built; every other mode uses the plain
            // build.
            mbIsMultiInstanceMode = mode == JetMode.MultiInstance;
            mShareFolder = shareFolder;
        }

        /// <summary>
        /// fsVersion only matters when the path is not yet cached.
        /// </summary>
        internal LockedStorageFile Get(string path, short fsVersion)
        {
            lock (mLock)
            {
                LockedStorageFile file;
                if (mCache.TryGetValue(path, out file))
                    return file;

                file = Build(path, fsVersion);
                mCache.Add(path, file);
                return file;
            }
        }

        /// <summary>
        /// In multi-instance mode, each file also gets a last-write control path and a lock path
        /// that ShareFolder derives from the file's own path.
        /// </summary>
        LockedStorageFile Build(string path, short fsVersion)
        {
            if (!mbIsMultiInstanceMode)
                return LockedStorageFile.Build(path, fsVersion);

            return LockedStorageFile.BuildForMultiInstance(
                path,
                fsVersion,
                mShareFolder.GetLastWriteControlPathFromJetFilePath(path),
                mShareFolder.GetLockPathFromJetFilePath(path));
        }

        bool mbIsMultiInstanceMode;
        ShareFolder mShareFolder;

        object mLock = new object();
        Dictionary<string, LockedStorageFile> mCache =
            new Dictionary<string, LockedStorageFile>();
    }
}

/*
 * Creates, registers, renames, removes, restores and reconnects repositories in a file-based store
 * kept per organization, where each organization has a set of repositories-level files and each
 * repository has its own metadata directory of storage files. The current organization is looked
 * up through the organization-id provider on each call, so one instance serves whichever
 * organization is current. Creation writes a per-repository internal info row and info file, and a
 * separate step adds the row to the organization's repositories file. Removal either drops rows
 * outright or, when the deleted-repositories file is in use, archives them with a timestamp and
 * moves the storage directory aside so it can be restored later. Security ids come from a fresh
 * seid store built over the shared caches, locks and sequences on each lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.WritingActivity;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Caches;
using RepositoryWriter = DatalayerFs.Serializers.RepositoryWriter;

namespace DatalayerFs
{
    public class RepositoryStore : IRepositoryStore
    {
        /// <summary>
        /// Uses organization id 0 to build the repositories-level files for a storage that has no
        /// organizations.
        /// </summary>
        public static void CreateRepositoriesContentsWithoutOrganization(StorageFilePaths storageFilePaths)
        {
            CreateRepositoriesContents(0, storageFilePaths);
        }

        /// <summary>
        /// Creates the empty repositories-level files for one organization, each with its format
        /// version. The repositories object id file is the only one whose path does not take the
        /// organization id, so every organization shares it. It is created and seeded with 1 only
        /// when absent, so a later organization does not reset the id sequence already in use.
        /// </summary>
        internal static void CreateRepositoriesContents(uint orgId,
            StorageFilePaths storageFilePaths)
        {
            LockedStorageFile.Create(storageFilePaths.GetRepositoriesFile(orgId),
                FS_VERSION);
            LockedStorageFile.Create(storageFilePaths.GetRepositoriesSeidFile(orgId),
                FS_VERSION);

            MemoryMappedStorageFile.Create(storageFilePaths.GetRepositoriesAclFile(orgId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(storageFilePaths.GetRepositoriesAclEntryFile(orgId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(storageFilePaths.GetRepositoriesAclInheritanceEntryFile(orgId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(storageFilePaths.GetRepositoriesInfoFile(orgId),
                FS_VERSION);
            LockedStorageFile.Create(storageFilePaths.GetRepositoriesTriggersFile(orgId),
                FS_VERSION);

            // Returning here when the file exists keeps the shared id sequence going; re-seeding
            // would hand out repository ids that are already taken.
            string repObjectIdPath = storageFilePaths.GetRepositoriesObjectIdFile();
            if (File.Exists(repObjectIdPath))
                return;
            InitValueInIdFile(repObjectIdPath, 1);
        }

        /// <summary>
        /// Only stores the collaborators; no files are opened or created here.
        /// </summary>
        internal RepositoryStore(ISequences sequences, StorageFiles storageFiles,
            SeidCache seidCache, TreeCache treeCache,
            CachesContainer cachesContainer,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock,
            UpgradeManager upgradeManager,
            IGetOrganizationId getOrganizationId,
            RegisterWritingActivity registerWritingActivity,
            bool useDeletedReposFile)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mTreeCache = treeCache;
            mCachesContainer = cachesContainer;
            mSeidActivator = seidActivator;
            mSeidCreationLock = seidCreationLock;
            mUpgradeManager = upgradeManager;
            mGetOrganizationId = getOrganizationId;
            mRegisterWritingActivity = registerWritingActivity;
            mUseDeletedReposFile = useDeletedReposFile;
        }

        /// <summary>
        /// Returns false when the repositories directory exists and its info file has been written,
        /// and true after it builds the storage. The info file is the completion marker: a
        /// directory without it counts as unfinished and is rebuilt.
        /// </summary>
        bool IRepositoryStore.CreateRepositoriesData()
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            if (IsStorageCreated(organizationId) &&
                InfoFileSerializer.IsInfoWritten(
                    mStorageFiles.Paths.GetRepositoriesInfoFile(organizationId)))
            {
                mLog.Info("Repositories storage already exists and it is correctly initialized");
                return false;
            }

            // Recreates every repositories-level file; this runs on a fresh or unfinished storage
            // only, because of the check above.
            CreateRepositoriesContents(organizationId, mStorageFiles.Paths);

            mUpgradeManager.InitJetVersion();

            InfoFileSerializer.Write(new InfoData(INFO_FS_VERSION),
                mStorageFiles.GetRepositoriesInfoFile(organizationId));

            // The info file is written before the default permissions.
            WritePermissions(organizationId);

            return true;
        }

        /// <summary>
        /// A root repository takes the next free id from the sequence with module id 0. A module
        /// keeps the parent's id and gets the next free module id under it. The repository's
        /// storage files are created and its internal info row is saved, but the row is not written
        /// to the organization's repositories file; RegisterNewRepository does that.
        /// </summary>
        RepositoryInfo IRepositoryStore.CreateRepository(string repositoryName,
            Module module, Codice.CM.Common.RepId parentRepId, Codice.CM.Common.SEID owner)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            Codice.CM.Common.RepId newRepId = module == null ?
                GetNewRepId() : new Codice.CM.Common.RepId(parentRepId.Id,
                GetNewModuleId(orgId, parentRepId.Id));

            CreateRepositoryContents(orgId, newRepId, mStorageFiles.Paths);

            Guid repGuid = Guid.NewGuid();
            // For a module the row records the parent's module id and stores only the module part
            // of the name; for a root repository the parent module id is 0.
            RepositoryRow repositoryRow = new RepositoryRow(newRepId.Id, newRepId.ModuleId,
                module == null ? 0 : parentRepId.ModuleId,
                GetRepositorySeidId(newRepId, owner),
                repGuid.ToByteArray(),
                module == null ? repositoryName : module.ModuleName);

            // The owner in this row is the seid from the repository's own seid file, not the
            // repositories-level one.
            SaveRepositoryInfo(orgId, newRepId, ref repositoryRow,
                new InfoData(INFO_FS_VERSION));

            // The returned info carries the name as passed in, even for a module, whose row holds
            // only the module name.
            return new RepositoryInfo(newRepId, repositoryName, null, repGuid, owner);
        }

        /// <summary>
        /// Writes the row for an already created repository into the organization's repositories
        /// file. Unlike CreateRepository, the owner is resolved against the repositories-level seid
        /// file, so the same user can have different seid ids in the two files.
        /// </summary>
        void IRepositoryStore.RegisterNewRepository(
            RepositoryInfo repInfo, Module module, Codice.CM.Common.RepId parentRepId)
        {
            RepositoryRow repositoryRow = new RepositoryRow(
                repInfo.Id.Id, repInfo.Id.ModuleId,
                module == null ? 0 : parentRepId.ModuleId,
                GetRepositoriesSeidId(repInfo.Owner),
                repInfo.GUID.ToByteArray(),
                module == null ? repInfo.Name : module.ModuleName);

            RepositoryWriter.Write(ref repositoryRow,
                mStorageFiles.GetRepositoriesFile(
                    Organizations.GetOrganizationId(mGetOrganizationId)));
        }

        /// <summary>
        /// The name check runs first, so renaming to a name already in use fails with
        /// REP_ALREADY_EXISTS whether the target is a module or not. A module goes through
        /// RenameModule, which checks the new name against the module's parent. A root repository
        /// cannot take a module-style name, because that would turn it into a module.
        /// </summary>
        void IRepositoryStore.RenameRepository(Codice.CM.Common.RepId repId, string newName)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            RepositoryRow repExists = RepositoryQuery.GetRepositoryByName(
                orgId, newName, mStorageFiles);

            if (!RepositoryRow.IsEmpty(ref repExists))
            {
                throw new CmException("REP_ALREADY_EXISTS",
                    newName, ServerSettings.Get().GetFullServer());
            }

            if (repId.IsModule())
            {
                RenameModule(Organizations.GetOrganizationId(mGetOrganizationId),
                    repId, newName);
                return;
            }

            if (Module.IsModule(newName))
            {
                throw new Exception(
                    "Root repositories cannot be converted into modules");
            }

            RepositoryWriter.RenameRepository(repId, newName,
                mStorageFiles.GetRepositoriesFile(orgId));
        }

        /// <summary>
        /// A directory name with the deleted prefix is treated as an undelete; for example
        /// "__DELETED__foo" restores the repository under the name "foo". Any other name reconnects
        /// existing storage as a new entry.
        /// </summary>
        void IRepositoryStore.AddRepositoryFromDb(string repositoryDirName, string repositoryName)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            if (repositoryName.StartsWith(DELETED_PREFIX))
            {
                var rootRepName = repositoryName.Substring(DELETED_PREFIX.Length);
                RestoreRepository(organizationId, repositoryDirName, rootRepName);
                mLog.InfoFormat("Undeleted repository dir {0} with name {1}",
                    repositoryDirName, rootRepName);
                return;
            }

            AddRepositoryFromFs(organizationId, repositoryDirName, repositoryName);
        }

        /// <summary>
        /// Without the deleted-repositories file the rows are dropped and the storage directory is
        /// left in place. With it, the rows are archived with the current time and every affected
        /// repository is moved aside. The seid activator is cleared in both paths.
        /// </summary>
        void IRepositoryStore.RemoveRepository(Codice.CM.Common.RepId repId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            var repositoriesFile = mStorageFiles.GetRepositoriesFile(organizationId);
            if (!mUseDeletedReposFile)
            {
                RemoveRepository(repId, repositoriesFile);
                mSeidActivator.Clear();
                return;
            }

            EnsureDeletedRepositoriesFileExists(organizationId);
            var deletedReposFile = mStorageFiles.GetDeletedRepositoriesFile(organizationId);

            // Removing a root repository can return more than one row, each with its own module
            // id, so the loop below handles every repository that was removed, not only repId.
            var repsToRename = RemoveRepositoryUsingDeletedReposFile(repId,
                repositoriesFile, deletedReposFile, SystemDateTime.GetDateTime());

            foreach (var repIdToRename in repsToRename)
            {
                // The writing-activity register is optional and may be null.
                if (mRegisterWritingActivity != null)
                    mRegisterWritingActivity.Clean(organizationId, repIdToRename);
                // A move that keeps failing is logged and skipped, and the loop still drops that
                // repository's cache container.
                RenameDeletedRepositoryStorageWithRetries(organizationId,
                    repIdToRename, MAX_MOVE_RETRIES, MOVE_RETRY_INTERVAL);
                mCachesContainer.RemoveRepositoryContainer(organizationId, repIdToRename);
            }

            mSeidActivator.Clear();
        }

        /// <summary>
        /// Lowers the stored first timestamp in the changesets, branches and items files to the
        /// given time; a later time leaves them unchanged. The cached tree of changeset 0 is then
        /// dropped so it is rebuilt from the updated data.
        /// </summary>
        void IRepositoryStore.ResetRepositoryDate(Codice.CM.Common.RepId repId, DateTime timestamp)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            UpdateFirstTimestamp(timestamp, CHANGESET_TIMESTAMP_OFFSET,
                mStorageFiles.GetRepositoryChangesetsFile(organizationId, repId));
            UpdateFirstTimestamp(timestamp, BRANCH_TIMESTAMP_OFFSET,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId));
            UpdateFirstTimestamp(timestamp, ITEM_TIMESTAMP_OFFSET,
                mStorageFiles.GetRepositoryItemsFile(organizationId, repId));

            ClearCsetZeroCachedTree(repId);
        }

        /// <summary>
        /// True when the organization's repositories directory exists, whether or not its info file
        /// was written.
        /// </summary>
        bool IRepositoryStore.RepositoriesDatabaseExists()
        {
            return IsStorageCreated(Organizations.GetOrganizationId(mGetOrganizationId));
        }

        /// <summary>
        /// Resolves or creates the owner's seid in the repository's own seid file, forcing user
        /// creation. A new seid store is built per call over the shared caches and lock.
        /// </summary>
        int GetRepositorySeidId(Codice.CM.Common.RepId repId, Codice.CM.Common.SEID owner)
        {
            SeidStore seidStore = new SeidStore(mSequences, mStorageFiles, mSeidCache,
                mSeidActivator, mSeidCreationLock, mGetOrganizationId);
            return seidStore.GetOrCreateSeid(
                Organizations.GetOrganizationId(mGetOrganizationId),
                repId, owner, UserCreationControl.Active.Force);
        }

        /// <summary>
        /// Same as GetRepositorySeidId but against the organization's repositories-level seid file.
        /// </summary>
        int GetRepositoriesSeidId(Codice.CM.Common.SEID owner)
        {
            SeidStore seidStore = new SeidStore(mSequences, mStorageFiles, mSeidCache,
                mSeidActivator, mSeidCreationLock, mGetOrganizationId);
            return seidStore.GetOrCreateRepositoriesSeid(
                Organizations.GetOrganizationId(mGetOrganizationId),
                owner, UserCreationControl.Active.Force);
        }

        /// <summary>
        /// Skips any id from the sequence whose metadata directory already exists on disk, so a new
        /// repository never reuses storage left behind on disk. The existence check uses the
        /// organization the repository belongs to.
        /// </summary>
        Codice.CM.Common.RepId GetNewRepId()
        {
            Codice.CM.Common.RepId newRepId;

            do
            {
                newRepId = new Codice.CM.Common.RepId((uint)mSequences.GetNextRepositoriesObjectId());
            } while (ExistsRepositoryStorage(
                Organizations.GetOrganizationId(mGetOrganizationId), newRepId));

            return newRepId;
        }

        /// <summary>
        /// Looks up the last module under the parent in the repositories file and starts from its
        /// module id plus one. It then skips any module id whose metadata directory is still on
        /// disk. For example, with last module 3 and a leftover directory for module 4, the result
        /// is 5.
        /// </summary>
        uint GetNewModuleId(uint orgId, uint parentId)
        {
            RepositoryRow result = RepositoryReader.Select(
                new SelectLastRepositoryModule(parentId),
                mStorageFiles.GetRepositoriesFile(orgId));

            uint newModuleId = result.ModuleId + 1;

            while (ExistsRepositoryStorage(orgId, new Codice.CM.Common.RepId(parentId, newModuleId)))
                newModuleId++;

            return newModuleId;
        }

        /// <summary>
        /// Checks only that the metadata directory exists, not its contents.
        /// </summary>
        bool ExistsRepositoryStorage(uint orgId, Codice.CM.Common.RepId repId)
        {
            return Directory.Exists(
                mStorageFiles.Paths.GetRepositoryBaseMetadataPath(orgId, repId));
        }

        /// <summary>
        /// Moves a directory kept under the deleted-repositories location back to the live metadata
        /// path. It does nothing when no such directory exists, which covers storage that was never
        /// moved aside.
        /// </summary>
        void RestoreDeletedRepositoryStorage(uint orgId, Codice.CM.Common.RepId repId)
        {
            var deletedRepPath = mStorageFiles.Paths.GetDeletedRepositoryBaseMetadataPath(orgId, repId);
            var deletedRepDir = new DirectoryInfo(deletedRepPath);
            if (!deletedRepDir.Exists)
            {
                return;
            }

            var repPath = mStorageFiles.Paths.GetRepositoryBaseMetadataPath(orgId, repId);
            deletedRepDir.MoveTo(repPath);
        }

        /// <summary>
        /// Moves a live metadata directory to the deleted location, retrying on any exception. With
        /// the constants below this is up to 10 tries with a 10 ms sleep after each failure. If
        /// every try fails, the method logs an error and returns without throwing.
        /// </summary>
        void RenameDeletedRepositoryStorageWithRetries(uint orgId, Codice.CM.Common.RepId repId,
            int maxRetries, int retryInterval)
        {
            var repPath = mStorageFiles.Paths.GetRepositoryBaseMetadataPath(orgId, repId);
            var repDir = new DirectoryInfo(repPath);

            var deletedRepPath = mStorageFiles.Paths.GetDeletedRepositoryBaseMetadataPath(orgId, repId);

            for (int i = 0; i < maxRetries; ++i)
            {
                try
                {
                    // Closing the store's open files in the directory first keeps their handles
                    // from blocking the move.
                    mStorageFiles.CloseAllFilesInDirectory(repPath);
                    repDir.MoveTo(deletedRepPath);
                }
                catch
                {
                    System.Threading.Thread.Sleep(retryInterval);
                    continue;
                }

                return;
            }

            mLog.ErrorFormat("Could not rename deleted repository {0} (orgId: {1}) after {2} retries",
                repId, orgId, maxRetries);
        }

        /// <summary>
        /// Uses organization id 0 to build a repository's files for a storage that has no
        /// organizations.
        /// </summary>
        public static void CreateRepositoryContentsWithoutOrganization(
            Codice.CM.Common.RepId repId, StorageFilePaths storageFilePaths)
        {
            CreateRepositoryContents(0, repId, storageFilePaths);
        }

        /// <summary>
        /// Creates every storage file of one repository, each with the format version its kind
        /// expects. Reviews and review comments use the align-8 memory-mapped version. The blob
        /// index, first blob data file, child item data and index, item name and xlink data files
        /// are created only when missing, so reconnecting over existing storage keeps their
        /// contents. The other files are created unconditionally.
        /// </summary>
        internal static void CreateRepositoryContents(uint orgId, Codice.CM.Common.RepId repId,
            StorageFilePaths storageFilePaths)
        {
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryItemsFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryMoveRealizationsFile(orgId, repId),
                FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryRevisionsIndexFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryRevisionsDataFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryBranchesFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryBranchNamesFile(orgId, repId),
                FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryChangesetsFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryLabelsFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryLabelNamesFile(orgId, repId),
                FS_VERSION);

            CreateMemoryMappedFileIfDoesNotExist(
                storageFilePaths.GetRepositoryBlobIndexFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            // Only blob data file index 0 is created here.
            CreateLockedFileIfDoesNotExist(
                storageFilePaths.GetRepositoryBlobDataFile(orgId, repId, 0),
                FS_VERSION);
            CreateMemoryMappedFileIfDoesNotExist(
                storageFilePaths.GetRepositoryChildItemDataFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            CreateMemoryMappedFileIfDoesNotExist(
                storageFilePaths.GetRepositoryChildItemIndexFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            CreateLockedFileIfDoesNotExist(
                storageFilePaths.GetRepositoryItemNameFile(orgId, repId),
                FS_VERSION);
            CreateLockedFileIfDoesNotExist(
                storageFilePaths.GetRepositoryXlinkDataFile(orgId, repId),
                FS_VERSION);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositorySeidFile(orgId, repId),
                FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryAclFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryAclEntryFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryLinksFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryLinkNamesFile(orgId, repId),
                FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryLinkRealizationsFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryRevisionMergesFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReferencesFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryAttributesFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryAttributeNamesFile(orgId, repId),
                FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryAttributeRealizationsFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                FS_VERSION);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryReplicationSourcesFile(orgId, repId),
                FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReplicationLogFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReplicationLogMappingFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositorySecuredPathsFile(orgId, repId),
                FS_VERSION);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewsFile(orgId, repId),
                MEMORY_MAPPED_ALIGN8_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewUsersFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewProgressFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewProgressDetailFile(orgId, repId),
                MEMORY_MAPPED_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewTitlesFile(orgId, repId),
                FS_VERSION);
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewCommentsFile(orgId, repId),
                MEMORY_MAPPED_ALIGN8_FS_VERSION);
            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                FS_VERSION);

            // Each id file is created and then seeded with its starting value through the
            // sequencer.
            InitValueInIdFile(storageFilePaths.GetRepositoryObjectIdFile(orgId, repId), 1);
            InitValueInIdFile(storageFilePaths.GetRepositoryAclIdFile(orgId, repId), 0);
            InitValueInIdFile(storageFilePaths.GetRepositoryChangesetIdFile(orgId, repId), 0);
            InitValueInIdFile(storageFilePaths.GetRepositoryShelveIdFile(orgId, repId), -2);
        }

        /// <summary>
        /// Creates the locked file and writes the starting value into it; used for both
        /// repository-level and repositories-level id files.
        /// </summary>
        static void InitValueInIdFile(string path, int value)
        {
            LockedStorageFile.Create(path, FS_VERSION);
            Sequencer.InitIdFile(value, LockedStorageFile.Build(path, FS_VERSION));
        }

        /// <summary>
        /// Leaves an existing file untouched, so its data survives.
        /// </summary>
        static void CreateMemoryMappedFileIfDoesNotExist(string filePath, short fsVersion)
        {
            if (File.Exists(filePath))
                return;
            MemoryMappedStorageFile.Create(filePath, fsVersion);
        }

        /// <summary>
        /// An IOException is ignored when the file exists afterwards, so a second creator racing on
        /// the same path does not fail. It is rethrown when the file is still absent.
        /// </summary>
        static void CreateLockedFileIfDoesNotExist(string filePath, short fsVersion)
        {
            if (File.Exists(filePath))
                return;

            try
            {
                LockedStorageFile.Create(filePath, fsVersion);
            }
            catch (IOException)
            {
                if (!File.Exists(filePath))
                    throw;
            }
        }

        /// <summary>
        /// Rewrites the repository's internal info file from scratch with the single row. A failure
        /// rolls the reset back and rethrows, and the info file is then not touched. On success the
        /// row's owner id is copied into the info data before the info file is written, so both
        /// files name the same owner.
        /// </summary>
        void SaveRepositoryInfo(uint orgId, Codice.CM.Common.RepId repId,
            ref RepositoryRow repData, InfoData infoData)
        {
            LockedStorageFile lFile = mStorageFiles.GetRepositoryInternalInfoFile(orgId, repId);
            var binWriter = lFile.AcquireBinaryWriterForReset();
            try
            {
                RepositoryWriter.WriteSingleRepository(ref repData, binWriter);
                lFile.CommitForReset(binWriter, false);
            }
            catch
            {
                lFile.RollbackForReset(binWriter);
                throw;
            }

            infoData.OwnerId = repData.OwnerId;
            InfoFileSerializer.Write(infoData,
                mStorageFiles.GetRepositoryInfoFile(orgId, repId));
        }

        /// <summary>
        /// The directory's existence alone marks the storage as created; the info file is checked
        /// separately where it matters.
        /// </summary>
        bool IsStorageCreated(uint orgId)
        {
            return Directory.Exists(mStorageFiles.Paths.GetRepositoriesDirectory(orgId));
        }

        /// <summary>
        /// Seeds the organization's repositories-level security. It writes seid row 0 for the
        /// everybody group, ACL 0 with creator id -1, and one ACL entry that grants all permissions
        /// with nothing denied or overridden.
        /// </summary>
        void WritePermissions(uint orgId)
        {
            SeidRow sr = new SeidRow(0, SEIDConsts.EVERYBODY_SEID.Data,
                SEIDConsts.EVERYBODY_SEID.IsGroup, true);
            SeidWriter.Write(sr, mStorageFiles.GetRepositoriesSeidFile(orgId));

            AclRow ar = new AclRow();
            ar.Id = 0;
            ar.CreatorId = -1;
            AclWriter.Write(ref ar, mStorageFiles.GetRepositoriesAclFile(orgId));

            AclEntry aclEntry = new AclEntry();
            aclEntry.Perm.Granted = Permissions.ALL_PERMISSIONS;
            aclEntry.Perm.Denied = Permissions.NO_PERMISSIONS;
            aclEntry.Perm.OverrideGranted = Permissions.NO_PERMISSIONS;
            aclEntry.Perm.OverrideDenied = Permissions.NO_PERMISSIONS;
            AclEntryWriter.Write(0, 0, new AclEntry[] { aclEntry }, new int[] { 0 },
                mStorageFiles.GetRepositoriesAclEntryFile(orgId));
        }

        /// <summary>
        /// Builds the row for reconnected storage. The GUID is kept from the repository's internal
        /// info when there is one. A plain name gives a root row with parent module id 0. A
        /// module-style name must resolve to an existing parent repository, whose module id becomes
        /// the parent module id while the row stores only the module part of the name.
        /// </summary>
        RepositoryRow BuildAddedRepositoryData(
            Codice.CM.Common.RepId repId, string name, int ownerId)
        {
            byte[] parentGuid = GetGuidFromRepositoryInternalInfo(repId);
            if (!Module.IsModule(name))
            {
                return new RepositoryRow(repId.Id, repId.ModuleId, 0,
                    ownerId, parentGuid, name);
            }

            Module module = Module.FromString(name);
            RepositoryRow parentRepRow = RepositoryQuery.GetRepositoryByName(
                Organizations.GetOrganizationId(mGetOrganizationId), module.GetParentRepo(), mStorageFiles);

            if (RepositoryRow.IsEmpty(ref parentRepRow))
            {
                throw new Exception(string.Format(
                    "Unable to find parent repository {0}. Repository {1} cannot be added.",
                    module.GetParentRepo(), name));
            }

            return new RepositoryRow(repId.Id, repId.ModuleId,
                parentRepRow.ModuleId, ownerId, parentGuid, module.ModuleName);
        }

        /// <summary>
        /// Reads the first row of the internal info file; an empty file gets a new random GUID, so
        /// that repository's identity changes on reconnect.
        /// </summary>
        byte[] GetGuidFromRepositoryInternalInfo(Codice.CM.Common.RepId repId)
        {
            var fromFs = RepositoryReader.ReadAll(
                mStorageFiles.GetRepositoryInternalInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId), repId));

            if (fromFs.Count == 0)
                return Guid.NewGuid().ToByteArray();

            return fromFs[0].Guid;
        }

        /// <summary>
        /// Keeps an existing info file's data when one was written, otherwise starts from the
        /// current info version.
        /// </summary>
        InfoData BuildAddedRepositoryInfo(uint orgId, Codice.CM.Common.RepId repId)
        {
            LockedStorageFile lFile = mStorageFiles.GetRepositoryInfoFile(orgId, repId);
            if (!InfoFileSerializer.IsInfoWritten(lFile.FilePath))
                return new InfoData(INFO_FS_VERSION);

            return InfoFileSerializer.Read(lFile);
        }

        /// <summary>
        /// The new name must be module-style with a non-empty module part. Its repository part must
        /// equal the name of the root row with this repository's id and module id 0, so a module
        /// cannot move to another repository. The parent named in the new name must exist, and its
        /// module id becomes the module's new parent.
        /// </summary>
        void RenameModule(uint orgId, Codice.CM.Common.RepId repId, string newName)
        {
            if (!Module.IsModule(newName))
                throw new CmException("RENAME_MODULE_WITHOUT_MODULE_NAME");

            Module newRname = Module.FromString(newName);

            if (string.IsNullOrEmpty(newRname.ModuleName))
                throw new CmException("INVALID_MODULE_NAME", newName);

            LockedStorageFile reposFile = mStorageFiles.GetRepositoriesFile(orgId);
            RepositoryRow parentRepoExists =
                RepositoryReader.ReadFirst(new FindByRepositoryId(repId.Id, 0), reposFile);

            if (RepositoryRow.IsEmpty(ref parentRepoExists))
                throw new CmException("PARENT_REPOSITORY_DOES_NOT_EXIST");

            if (parentRepoExists.Name != newRname.RepoName)
                throw new CmException("RENAME_MODULE_DIFFERENT_REP");

            RepositoryRow parentRepo = RepositoryQuery.GetRepositoryByName(
                orgId, newRname.GetParentRepo(), mStorageFiles);

            if (RepositoryRow.IsEmpty(ref parentRepo))
                throw new CmException("PARENT_REPOSITORY_DOES_NOT_EXIST");

            RepositoryWriter.RenameModule(repId, parentRepo.ModuleId,
                newRname.ModuleName, reposFile);
        }

        /// <summary>
        /// Edits the file in place through its mapped pointer and always releases the pointer, even
        /// when the write throws. The stored value is read as a long of ticks at fieldOffset past
        /// the file header. For changesets that is 28 + 10 = 38 bytes into the file. The value is
        /// overwritten only when it is later than the given time, so it can only move earlier.
        /// </summary>
        static unsafe void UpdateFirstTimestamp(
            DateTime timestamp, int fieldOffset, IMemoryMappedStorageFile file)
        {
            byte* startPointer = file.AcquireEditPointer();

            try
            {
                long* timestampPointer = (long*)(startPointer + fieldOffset +
                    FILE_HEADER_SIZE);

                if (*timestampPointer > timestamp.Ticks)
                    *timestampPointer = timestamp.Ticks;

            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Returns quietly when the repository has no tree cache to update or changeset 0 has no
        /// cached root revision.
        /// </summary>
        void ClearCsetZeroCachedTree(Codice.CM.Common.RepId repId)
        {
            RepositoryTreeCache repTreeCache;
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(
                    Organizations.GetOrganizationId(mGetOrganizationId), repId, out repTreeCache))
            {
                return;
            }

            int csetZeroRootRevision;
            if (!repTreeCache.TryGetChangesetRootRevision(0, out csetZeroRootRevision))
                return;

            repTreeCache.CleanChangeset(0, csetZeroRootRevision);
        }

        /// <summary>
        /// Removes only the rows from the repositories file; a module removes its single row, and a
        /// root repository removes through its id alone.
        /// </summary>
        void RemoveRepository(Codice.CM.Common.RepId repId, LockedStorageFile repositoriesFile)
        {
            if (repId.IsModule())
            {
                RepositoryWriter.RemoveModule(repId, repositoriesFile);
                return;
            }
            RepositoryWriter.RemoveRepository(repId.Id, repositoriesFile);
        }

        /// <summary>
        /// Returns the ids of every removed repository so the caller can move their storage. Each
        /// removed row is copied to the deleted-repositories file with the given time: one row for
        /// a module, and all rows RepositoryWriter returns for a root repository.
        /// </summary>
        List<Codice.CM.Common.RepId> RemoveRepositoryUsingDeletedReposFile(
            Codice.CM.Common.RepId repId,
            LockedStorageFile repositoriesFile,
            LockedStorageFile deletedRepositoriesFile,
            DateTime utcNow)
        {
            if (repId.IsModule())
            {
                RepositoryRow removedRow = RepositoryWriter.RemoveModule(repId, repositoriesFile);
                DeletedRepositoryRow deletedRepositoryRow = new DeletedRepositoryRow(removedRow, utcNow);
                DeletedRepositoryWriter.Write(ref deletedRepositoryRow, deletedRepositoriesFile);

                return new List<Codice.CM.Common.RepId>() { repId };
            }

            var removedRows = RepositoryWriter.RemoveRepository(repId.Id, repositoriesFile);
            var deletedReposRows = removedRows
                .Select(r => new DeletedRepositoryRow(r, utcNow)).ToList();
            DeletedRepositoryWriter.WriteAll(deletedReposRows, deletedRepositoriesFile);
            return removedRows.Select(r => new Codice.CM.Common.RepId(r.Id, r.ModuleId)).ToList();
        }

        /// <summary>
        /// The checks run before anything is changed. The data must exist in either the live or the
        /// deleted location, and neither the id nor the name may already be in use. The repository
        /// must have a record in the deleted file. A module also needs its parent module row,
        /// identified by the parent module id stored in that record. Only then is the directory
        /// moved back, the deleted record turned back into a repositories row, and the internal
        /// info rewritten.
        /// </summary>
        void RestoreRepository(uint orgId, string repIdStr, string repositoryName)
        {
            Codice.CM.Common.RepId repId = RepIdParser.GetRepIdFromDirName(repIdStr);

            if (!mStorageFiles.ExistsRepositoryStorage(
                    orgId, repId) && !mStorageFiles.ExistsDeletedRepositoryStorage(orgId, repId))
            {
                throw new Exception(string.Format(
                    "The data for repository '{0}' no longer exists on disk!", repositoryName));
            }

            var repositoriesFile = mStorageFiles.GetRepositoriesFile(orgId);
            var repsFi = new FindByRepositoryId(repId.Id, repId.ModuleId);
            RepositoryRow repToCheck = RepositoryReader.ReadFirst(repsFi, repositoriesFile);
            if (!RepositoryRow.IsEmpty(ref repToCheck))
            {
                throw new Exception(string.Format(
                    "A repository with the same id ({0}) already exists!", repId));
            }

            repToCheck = RepositoryQuery.GetRepositoryByName(
                orgId, repositoryName, mStorageFiles);
            if (!RepositoryRow.IsEmpty(ref repToCheck))
            {
                throw new Exception(string.Format(
                    "A repository with the same name ('{0}') already exists!", repositoryName));
            }

            // The deleted-repositories file may not exist yet when removals never used it;
            // creating it empty lets the lookup below report a missing record instead of failing
            // on the file.
            EnsureDeletedRepositoriesFileExists(orgId);

            var deletedRepositoriesFile = mStorageFiles.GetDeletedRepositoriesFile(orgId);
            var deletedRepsFi = new FindDeletedByRepositoryId(repId.Id, repId.ModuleId);
            var deletedRepInfo = DeletedRepositoryReader.ReadFirst(deletedRepsFi,
                deletedRepositoriesFile);

            if (DeletedRepositoryRow.IsEmpty(ref deletedRepInfo))
            {
                throw new Exception(string.Format(
                    "Could not find the repository '{0}' among the deleted ones!", repositoryName));
            }

            if (repId.IsModule())
            {
                repsFi = new FindByRepositoryId(repId.Id, deletedRepInfo.ParentModuleId);
                repToCheck = RepositoryReader.ReadFirst(repsFi, repositoriesFile);
                if (RepositoryRow.IsEmpty(ref repToCheck))
                {
                    throw new Exception(string.Format(
                        "The parent module of '{0}' (a repository with RepId {1}) doesn't exist. " +
                        "Undelete that repository first, then try again!",
                        repositoryName, new Codice.CM.Common.RepId(
                            repId.Id, deletedRepInfo.ParentModuleId)));
                }
            }

            RestoreDeletedRepositoryStorage(orgId, repId);

            var removedRow = DeletedRepositoryWriter.RemoveRepository(
                repId.Id, repId.ModuleId, deletedRepositoriesFile);
            RepositoryRow repRow = new RepositoryRow(removedRow);
            RepositoryWriter.Write(ref repRow, repositoriesFile);

            InfoData infoData = BuildAddedRepositoryInfo(orgId, repId);
            SaveRepositoryInfo(orgId, repId, ref repRow, infoData);
        }

        /// <summary>
        /// Reconnects a metadata directory that already sits in the live location. The id comes
        /// from the directory name and must not already be registered, and the name must be free.
        /// The storage is upgraded and its users are added to the seid activator before the owner
        /// is resolved.
        /// </summary>
        void AddRepositoryFromFs(uint orgId, string repositoryDirName, string repositoryName)
        {
            Codice.CM.Common.RepId repId = RepIdParser.GetRepIdFromDirName(repositoryDirName);
            if (!mStorageFiles.ExistsRepositoryStorage(orgId, repId))
                throw new Exception(string.Format("Repository {0} doesn't exist", repositoryDirName));

            LockedStorageFile repositoriesFile = mStorageFiles.GetRepositoriesFile(orgId);

            var repsFi = new FindByRepositoryId(repId.Id, repId.ModuleId);
            RepositoryRow repToCheck = RepositoryReader.ReadFirst(repsFi, repositoriesFile);
            if (!RepositoryRow.IsEmpty(ref repToCheck))
                throw new Exception(string.Format("Repository with ID {0} already exists.", repId));

            repToCheck = RepositoryQuery.GetRepositoryByName(
                orgId, repositoryName, mStorageFiles);

            if (!RepositoryRow.IsEmpty(ref repToCheck))
                throw new Exception(string.Format("Repository with name {0} already exists.", repositoryName));

            mUpgradeManager.UpgradeRepository(repId);
            mSeidActivator.AddUsersFromReconnectedRepo(orgId, repId);

            // The owner is the user of the current call context.
            SEID owner = CmCallContext.Current.GetUser();
            RepositoryRow repRow = BuildAddedRepositoryData(
                repId, repositoryName, GetRepositorySeidId(repId, owner));

            InfoData infoData = BuildAddedRepositoryInfo(orgId, repId);
            // The internal info is saved with the repository-level owner seid.
            SaveRepositoryInfo(orgId, repId, ref repRow, infoData);

            // The owner id is then replaced with the repositories-level seid before the row goes
            // into the repositories file, matching what RegisterNewRepository writes.
            repRow.OwnerId = GetRepositoriesSeidId(owner);

            RepositoryWriter.Write(ref repRow, repositoriesFile);
        }

        /// <summary>
        /// Creates the file empty when missing and tolerates a concurrent creator.
        /// </summary>
        void EnsureDeletedRepositoriesFileExists(uint orgId)
        {
            CreateLockedFileIfDoesNotExist(mStorageFiles.Paths.GetDeletedRepositoriesFile(orgId),
                FS_VERSION);
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");

        readonly StorageFiles mStorageFiles;
        readonly ISequences mSequences;
        readonly SeidCache mSeidCache;
        readonly TreeCache mTreeCache;
        readonly CachesContainer mCachesContainer;
        readonly SeidActivator mSeidActivator;
        readonly ILockPerOrganization mSeidCreationLock;
        readonly UpgradeManager mUpgradeManager;
        readonly IGetOrganizationId mGetOrganizationId;
        readonly RegisterWritingActivity mRegisterWritingActivity;
        /// <summary>
        /// Chooses between dropping rows outright and archiving them in the deleted-repositories
        /// file on removal.
        /// </summary>
        readonly bool mUseDeletedReposFile;

        /// <summary>
        /// Used by the storage move after removal: up to this many tries, sleeping
        /// MOVE_RETRY_INTERVAL milliseconds between them.
        /// </summary>
        const int MAX_MOVE_RETRIES = 10;
        const int MOVE_RETRY_INTERVAL = 10;

        /// <summary>
        /// Name prefix that marks a repository name passed to AddRepositoryFromDb as one to
        /// restore.
        /// </summary>
        const string DELETED_PREFIX = "__DELETED__";

        const short FS_VERSION = 1;
        const short MEMORY_MAPPED_FS_VERSION = 1;
        /// <summary>
        /// Format version used for the review and review comment files.
        /// </summary>
        const short MEMORY_MAPPED_ALIGN8_FS_VERSION = 2;
        const int INFO_FS_VERSION = 2;

        /// <summary>
        /// Byte offsets of the stored timestamp within each file's data, counted after
        /// FILE_HEADER_SIZE bytes of header.
        /// </summary>
        const int CHANGESET_TIMESTAMP_OFFSET = 28;
        const int BRANCH_TIMESTAMP_OFFSET = 28;
        const int ITEM_TIMESTAMP_OFFSET = 24;
        const int FILE_HEADER_SIZE = 10;
    }
}

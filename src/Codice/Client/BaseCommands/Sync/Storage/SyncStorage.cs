/*
 * Gives one repository's sync process a single entry point to its stored mappings: changesets,
 * revisions, and references for branches and tags. Each kind lives in its own store under the same
 * per-repository folder, and settings go through SettingsStorage. BuildSyncStorage creates the
 * three stores and initializes them before returning, so lookups work on a fully loaded instance.
 * Saving pushed or pulled changesets with string or GitCommit data flushes the changeset and
 * revision caches when either store asks for it, and Close flushes both.
 * GetReadonlyChangesetStorage builds only the changeset store, for reading.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common.Threading;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class SyncStorage
    {
        public IRevisionTranslator RevisionResolver;

        /// <summary>
        /// Resolves the folder, creating it if needed, and reads the settings without building any
        /// store.
        /// </summary>
        public static SyncSettings LoadRepositorySettings(string type, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.
                GetRepositoryStorageFolder(type, repGuid);

            return SettingsStorage.GetRepositorySettings(
                repStorageFolder, type);
        }

        public static IReadonlyChangesetStorage GetReadonlyChangesetStorage(
            string type, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.
                GetRepositoryStorageFolder(type, repGuid);

            // 0 == writingBlock: if it is readonly, nobody is going to write
            var storage = new ChangesetStorage(repStorageFolder, 0);
            // Only the changeset store is initialized; reference and revision data are not loaded
            // on this path.
            storage.Initialize();
            return storage;
        }

        public static SyncStorage BuildSyncStorage(string type, Guid repGuid)
        {
            // This uses a changeset write block of 0, the same value the read-only path passes.
            return BuildSyncStorage(type, repGuid, 0);
        }

        public static SyncStorage BuildSyncStorage(string type, Guid repGuid,
            int csetsWriteBlock)
        {
            SyncStorage result = new SyncStorage(type, repGuid, csetsWriteBlock);

            // Initialization follows construction so the instance is fully loaded before it is
            // returned.
            result.LoadMappings();

            return result;
        }

        public void SaveRepositorySettings(SyncSettings settings)
        {
            SettingsStorage.SaveRepositorySettings(mRepStorageFolder, settings);
        }

        public void SaveBranchSettings(long branchId, SyncSettings settings)
        {
            SettingsStorage.SaveBranchSettings(
                mRepStorageFolder, branchId, settings);
        }

        public SyncSettings LoadRepositorySettings()
        {
            return SettingsStorage.GetRepositorySettings(mRepStorageFolder, mType);
        }

        public SyncSettings LoadBranchSettings(long branchId)
        {
            return SettingsStorage.GetBranchSettings(
                mRepStorageFolder, branchId, mType);
        }

        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            // Tag and branch mappings go to the same reference store with only the id as key, so
            // ids are not told apart by kind.
            return mReferenceStorage.GetMapping(markerId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
        }

        public IList<long> GetRelevantReferenceChangesets()
        {
            return mReferenceStorage.GetAllReferencedChangesets();
        }

        public void SaveBranchMapping(long brId, string reference, long csetId)
        {
            mReferenceStorage.SaveMapping(brId, reference, csetId);
        }

        public void SaveTagMapping(long markerId, string reference, long csetId)
        {
            mReferenceStorage.SaveMapping(markerId, reference, csetId);
        }

        public string GetRevisionMapping(long objId)
        {
            // A missing mapping yields ForeignRevision.NO_REVISION instead of null.
            string sha = mRevisionStorage.GetForeignRevision(objId);
            if (sha != null)
                return sha;

            return Codice.Foreign.ForeignRevision.NO_REVISION;
        }

        public long GetRevisionMapping(string rev)
        {
            return mRevisionStorage.GetRevisionId(rev);
        }

        public void SaveRevisionMapping(long revId, string sha)
        {
            mRevisionStorage.SaveRevisionMapping(revId, sha);
        }

        public long GetChangesetMapping(string commit)
        {
            return mChangesetStorage.GetChangesetId(commit);
        }

        public string GetChangesetMapping(long csetId)
        {
            return mChangesetStorage.GetForeignRevision(csetId);
        }

        public bool HasChangesetMapping(long csetId)
        {
            return mChangesetStorage.HasChangesetMapping(csetId);
        }

        public void SavePushedChangesetMapping(long csetId, int commit)
        {
            // Unlike the string overload, this one stores the number as text and does not check
            // whether a flush is needed.
            mChangesetStorage.SavePushedChangesetMapping(
                csetId, commit.ToString());
        }

        public void SavePushedChangesetMapping(long csetId, string commit)
        {
            mChangesetStorage.SavePushedChangesetMapping(csetId, commit);
            FlushIfNeeded();
        }

        public void SavePulledChangesetMapping(long csetId, int rev)
        {
            // This stores the number as text through SaveChangesetMapping with no flush check,
            // unlike the GitCommit overload.
            mChangesetStorage.SaveChangesetMapping((int)csetId, rev.ToString());
        }

        public void SavePulledChangesetMapping(long csetId, GitCommit commit)
        {
            mChangesetStorage.SavePulledChangesetMapping(csetId, commit);
            FlushIfNeeded();
        }

        public void ReadExtendedGitCommitInfo(
            long csetId, GitCommit result)
        {
            mChangesetStorage.ReadExtendedGitCommitInfo(csetId, result);
        }

        public List<string> GetAllSortedChangesetMappings()
        {
            return mChangesetStorage.GetAllSortedChangesetMappings();
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            return mChangesetStorage.GetAllChangesetIdsMapped();
        }

        public List<MappingWarning> GetMappingWarnings()
        {
            return mChangesetStorage.MappingWarnings;
        }

        public void Close()
        {
            // Revisions are flushed before changesets, and the reference store is not flushed
            // here.
            mRevisionStorage.FlushCaches();
            mChangesetStorage.FlushCaches();
        }

        public ChangesetStorage GetChangesetStorage()
        {
            return mChangesetStorage;
        }

        public string GetObjectsFolder()
        {
            // The folder is created on first request, under the repository storage folder.
            string objectsFolderPath = Path.Combine(mRepStorageFolder, "objects");
            if (!Directory.Exists(objectsFolderPath))
                Directory.CreateDirectory(objectsFolderPath);

            return objectsFolderPath;
        }

        internal ReferenceStorage GetReferenceStorage()
        {
            return mReferenceStorage;
        }

        internal RevisionStorage GetRevisionStorage()
        {
            return mRevisionStorage;
        }

        internal string GetStorageFolder()
        {
            return mRepStorageFolder;
        }

        SyncStorage(string type, Guid repGuid, int csetsWriteBlock)
        {
            mType = type;
            // Resolving the folder also creates it on disk.
            mRepStorageFolder = SyncStorageFolder.
                GetRepositoryStorageFolder(type, repGuid);

            mChangesetStorage = new ChangesetStorage(
                mRepStorageFolder, csetsWriteBlock);
            mReferenceStorage = new ReferenceStorage(
                mRepStorageFolder);
            mRevisionStorage = new RevisionStorage(
                mRepStorageFolder);
        }

        void FlushIfNeeded()
        {
            // If either store needs a flush, both are flushed, revisions first, so the two caches
            // are written together.
            if (!mChangesetStorage.NeedToFlushCaches() &&
                !mRevisionStorage.NeedToFlushCaches())
                return;

            mRevisionStorage.FlushCaches();
            mChangesetStorage.FlushCaches();
        }

        void LoadMappings()
        {
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
            mRevisionStorage.Initialize();
        }

        string mType;
        string mRepStorageFolder;

        ChangesetStorage mChangesetStorage;
        ReferenceStorage mReferenceStorage;
        RevisionStorage mRevisionStorage;
    }

    /// <summary>
    /// Entry returned by GetMappingWarnings that pairs a changeset id with a foreign and a
    /// PlasticRev revision string; its fields are internal.
    /// </summary>
    public class MappingWarning
    {
        internal long CsetId;
        internal string ForeignRev;
        internal string PlasticRev;
    }
}

/*
 * Opens the sync mapping files of one repository for lookups only. Build creates the changeset and
 * reference stores over the repository's storage folder and loads both before returning. Every
 * query is then answered from their in-memory maps.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class ReadonlySyncStorage
    {
        public IRevisionTranslator RevisionResolver;

        private ReadonlySyncStorage(
            string type, Guid repGuid,
            int csetsWriteBlock,
            bool bIsReadonly)
        {
            mRepStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(type, repGuid);
            mChangesetStorage = new ChangesetStorage(mRepStorageFolder, csetsWriteBlock);
            mReferenceStorage = new ReferenceStorage(mRepStorageFolder);
        }

        /// <summary>
        /// Passes a write block of 0, which ChangesetStorage replaces with its default.
        /// </summary>
        public static ReadonlySyncStorage Build(string type, Guid repGuid)
        {
            ReadonlySyncStorage newStorage = new ReadonlySyncStorage(
                type, repGuid, 0, true);

            newStorage.LoadMappings();
            return newStorage;
        }

        /// <summary>
        /// Tags and branches are looked up in the same reference store, so their ids share one key
        /// space.
        /// </summary>
        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            return mReferenceStorage.GetMapping(markerId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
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

        public List<long> GetAllChangesetIdsMapped()
        {
            return mChangesetStorage.GetAllChangesetIdsMapped();
        }

        /// <summary>
        /// Creates the objects subfolder on first request and returns its path.
        /// </summary>
        public string GetObjectsFolder()
        {
            string storageFolder = Path.Combine(mRepStorageFolder, OBJECTS_FOLDER);
            if (!Directory.Exists(storageFolder))
                Directory.CreateDirectory(storageFolder);

            return storageFolder;
        }

        /// <summary>
        /// Both stores must be initialized before any mapping query.
        /// </summary>
        void LoadMappings()
        {
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
        }

        string mRepStorageFolder;

        ChangesetStorage mChangesetStorage;
        ReferenceStorage mReferenceStorage;

        const string OBJECTS_FOLDER = "objects";
    }
}

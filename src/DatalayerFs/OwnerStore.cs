/*
 * Records owner changes for the repository server, for repositories and for repository objects.
 * Each setter first turns the SEID into a numeric id through SeidStore, creating one if needed
 * with DontForce. It then writes that id into the matching storage file and returns it. Object
 * owners are written into the first of OwnerQuery's seven ACL files that holds the object, with
 * the secured paths file as the fallback. A changeset owner is also pushed to the cached revisions
 * of that changeset.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using ChangesetReader = DatalayerFs.Serializers.ChangesetReader;
using RepositoryWriter = DatalayerFs.Serializers.RepositoryWriter;

namespace DatalayerFs
{
    class OwnerStore: IOwnerStore
    {
        /// <summary>
        /// The SeidStore is built here from the same collaborators and is used only by this
        /// instance.
        /// </summary>
        internal OwnerStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            TreeCache treeCache,
            ILockPerOrganization seidCreationLock,
            IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mSeidStore = new SeidStore(sequences, storageFiles, seidCache, seidActivator, seidCreationLock, getOrganizationId);
            mSeidCache = seidCache;
            mTreeCache = treeCache;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// The server owner goes into the repositories info file, while a repository owner goes
        /// into that repository's row in the repositories file.
        /// </summary>
        long IOwnerStore.SetRepositoryServerOwner(SEID owner)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            int ownerId = mSeidStore.GetOrCreateRepositoriesSeid(orgId, owner, UserCreationControl.Active.DontForce);
            InfoFileSerializer.UpdateOwner(ownerId, mStorageFiles.GetRepositoriesInfoFile(orgId));
            return ownerId;
        }

        long IOwnerStore.SetRepositoryOwner(RepId repId, SEID owner)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            int ownerId = mSeidStore.GetOrCreateRepositoriesSeid(orgId, owner, UserCreationControl.Active.DontForce);
            RepositoryWriter.UpdateOwner(repId, ownerId, mStorageFiles.GetRepositoriesFile(orgId));
            return ownerId;
        }

        /// <summary>
        /// Searches the files in OwnerQuery's order and stops at the first one that holds the
        /// object. Only a hit in the changesets file also updates the revisions. If no file holds
        /// it, the secured-path update is tried, and the owner id is returned whether or not
        /// anything was written.
        /// </summary>
        long IOwnerStore.SetRepObjectOwner(RepId repId, long objId, SEID owner)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.DontForce);
            IMemoryMappedStorageFile[] aclDataFiles = OwnerQuery.GetOwnerObjectFiles(orgId, repId, mStorageFiles);
            for (int i = 0; i < aclDataFiles.Length; i++)
            {
                if (TryUpdateOwnerId(objId, ownerId, OwnerQuery.StructSizes[i], aclDataFiles[i]))
                {
                    if (i == OwnerQuery.CHANGESETS_OWNER_OBJECT_FILE_INDEX)
                        UpdateChangesetRevisionsOwner(repId, (int)objId, ownerId, aclDataFiles[i]);

                    return ownerId;
                }
            }

            TryUpdateSecuredPathOwner(repId, (int)objId, ownerId);
            return ownerId;
        }

        /// <summary>
        /// Does nothing when TreeCache gives no cache to update for this repository. Otherwise it
        /// reads the changeset row by object id to get its ChangesetId, then reads every revision
        /// of that changeset and sets each cached revision's owner to the SEID resolved from
        /// ownerId.
        /// </summary>
        void UpdateChangesetRevisionsOwner(RepId repId, int objId, int ownerId, IMemoryMappedStorageFile csetStorageFile)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            RepositoryTreeCache repTreeCache;
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId, out repTreeCache))
                return;

            SEID ownerSeid = mSeidCache.GetRepositorySeid(orgId, repId, ownerId);
            ChangesetRow row = ChangesetReader.ReadFirst(
                new FindByChangesetObjectId(objId), csetStorageFile);
            var revisions = RevisionReader.Read(
                new FindByRevisionChangesetId(row.ChangesetId),
                mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            foreach (RevisionRow revision in revisions)
            {
                repTreeCache.UpdateRevisionOwner(revision.Id, ownerSeid);
            }
        }

        /// <summary>
        /// Does nothing when no secured path has this id. Otherwise it sets the row's OwnerId and
        /// writes the row back in place.
        /// </summary>
        void TryUpdateSecuredPathOwner(RepId repId, int objId, int ownerId)
        {
            LockedStorageFile csetOwnerStorage = mStorageFiles.GetRepositorySecuredPathsFile(
                Organizations.GetOrganizationId(mGetOrganizationId), repId);
            SecuredPathRow row = SecuredPathReader.ReadFirst(
                new FindBySecuredPathId(objId), csetOwnerStorage);
            if (SecuredPathRow.IsEmpty(ref row))
                return;

            row.OwnerId = ownerId;
            SecuredPathWriter.Update(ref row, csetOwnerStorage);
        }

        /// <summary>
        /// ReadOffset returns -1 when the object is not in this file. Otherwise the offset locates
        /// the record whose owner field gets overwritten.
        /// </summary>
        bool TryUpdateOwnerId(long objId, int ownerId, int structSize, IMemoryMappedStorageFile file)
        {
            long aclObjectOffset = AclObjectReader.ReadOffset((int)objId, structSize, file);
            if (aclObjectOffset == -1)
                return false;

            AclObjectWriter.UpdateObjectOwner(aclObjectOffset, ownerId, file);
            return true;
        }

        StorageFiles mStorageFiles;
        SeidStore mSeidStore;
        SeidCache mSeidCache;
        TreeCache mTreeCache;
        readonly IGetOrganizationId mGetOrganizationId;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

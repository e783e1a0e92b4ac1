/*
 * Creates, updates and deletes secured-path rows in a repository's secured-paths storage file for
 * the current organization, updating the ACL id cache after create and update. Creation takes a
 * new repository object id from the sequences and resolves the owner to a seid through an internal
 * SeidStore built from the same sequences, storage files, seid cache and creation lock given to
 * this class. Update and delete first load the existing row by id and throw if it is absent.
 */
using System;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace DatalayerFs
{
    /// <summary>
    /// Handles secured paths operations.
    /// </summary>
    internal class SecuredPathStore : ISecuredPathStore
    {
        internal SecuredPathStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclIdCache aclIdCache,
            ILockPerOrganization seidCreationLock,
            IGetOrganizationId getOrganizationId)
        {
            mSequencer = sequences;
            mStorageFiles = storageFiles;
            // The SeidStore is created here rather than injected, so it shares this store's
            // sequence source, cache and per-organization creation lock.
            mSeidStore = new SeidStore(
                sequences,
                storageFiles,
                seidCache,
                seidActivator,
                seidCreationLock,
                getOrganizationId);
            mSeidCache = seidCache;
            mAclIdCache = aclIdCache;
            mGetOrganizationId = getOrganizationId;
        }

        long ISecuredPathStore.CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            long aclId,
            SEID owner)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            // The new row gets an object id from the repository sequence, an owner seid created if
            // missing with forced activation, the creation time in ticks and an empty
            // affected-branch list.
            SecuredPathRow securedPath = new SecuredPathRow(
                mSequencer.GetNextRepositoryObjectId(orgId, repId),
                mSeidStore.GetOrCreateSeid(
                    orgId,
                    repId,
                    owner,
                    UserCreationControl.Active.Force),
                (int)aclId,
                SystemDateTime.GetDateTime().Ticks,
                path,
                tag,
                new int[0]);

            SecuredPathWriter.Write(
                ref securedPath,
                mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            // Runs after the write so the cache holds the ACL id of the row now stored.
            mAclIdCache.UpdateRepositoryObjectAclId(
                orgId, repId, securedPath.Id, securedPath.AclId);

            return securedPath.Id;
        }

        void ISecuredPathStore.UpdateSecuredPath(
            SecuredPathInfo securedPathInfo,
            SecuredPathBranchEntry[] securedPathBranchEntries)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            LockedStorageFile securedPathsFile =
                mStorageFiles.GetRepositorySecuredPathsFile(
                    orgId, securedPathInfo.RepId);

            // Throws when the id is unknown, so an update never inserts a new row.
            SecuredPathRow securedPath = GetExistingSecuredPath(
                (int)securedPathInfo.Id, securedPathsFile);

            // Only path, tag and optionally the branch list come from the caller; the stored ACL
            // id is kept and is the one pushed to the cache below.
            securedPath.Path = securedPathInfo.Path;
            securedPath.Tag = securedPathInfo.Tag;

            // Null leaves the stored branch list unchanged, while an empty array clears it;
            // entries for branches 5 and 8 store [5, 8].
            if (securedPathBranchEntries != null)
            {
                securedPath.AffectedBranches = new int[securedPathBranchEntries.Length];
                for (int i = 0; i < securedPathBranchEntries.Length; ++i)
                {
                    securedPath.AffectedBranches[i] = (int) securedPathBranchEntries[i].BranchId;
                }
            }

            SecuredPathWriter.Update(ref securedPath, securedPathsFile);

            mAclIdCache.UpdateRepositoryObjectAclId(
                orgId, securedPathInfo.RepId, securedPath.Id, securedPath.AclId);
        }

        void ISecuredPathStore.DeleteSecuredPath(
            SecuredPathInfo securedPathInfo)
        {
            LockedStorageFile securedPathsFile =
                mStorageFiles.GetRepositorySecuredPathsFile(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    securedPathInfo.RepId);

            // The lookup runs first so that deleting an unknown id throws instead of silently
            // doing nothing.
            SecuredPathWriter.Delete(
                GetExistingSecuredPath((int)securedPathInfo.Id, securedPathsFile).Id,
                securedPathsFile);
        }

        void ISecuredPathStore.RemoveBranchReferences(
            RepId repId,
            long brId)
        {
            // Delegates entirely to SecuredPathWriter, passing the branch id as an int.
            SecuredPathWriter.DeleteBranchReferences(
                (int)brId,
                mStorageFiles.GetRepositorySecuredPathsFile(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    repId));
        }

        /// <summary>
        /// Shared by update and delete; the message names the id, for example "Secured path with ID
        /// 42 not found."
        /// </summary>
        SecuredPathRow GetExistingSecuredPath(int id, LockedStorageFile file)
        {
            SecuredPathRow securedPath = SecuredPathReader.ReadFirst(
                new FindBySecuredPathId(id), file);

            if (SecuredPathRow.IsEmpty(ref securedPath))
            {
                throw new Exception(
                    string.Format(
                        "Secured path with ID {0} not found.", id));
            }

            return securedPath;
        }

        ISequences mSequencer;
        StorageFiles mStorageFiles;

        SeidStore mSeidStore;
        SeidCache mSeidCache;

        AclIdCache mAclIdCache;

        IGetOrganizationId mGetOrganizationId;
    }
}

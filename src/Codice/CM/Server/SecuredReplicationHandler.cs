/*
 * Guards another replication handler in a chain by checking the caller's rights before forwarding
 * each call to it. Chain stores the first handler offered under the IReplicationHandler name, and
 * service lifecycle calls pass through when that handler is also a service. Calls that start or
 * read replication data first check view, read or replicate-read rights on a repository, and a
 * failed check throws before anything is forwarded. Transfer and transaction calls keyed by a
 * transaction id forward without checks. Several methods return null or do nothing while no
 * handler is chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Replication;

namespace Codice.CM.Server
{
    /// <summary>
    /// IChain supplies the handler it guards, and IReplicationHandler lets callers use it in that
    /// handler's place. MarshalByRefObject lets callers in another application domain reach it by
    /// reference.
    /// </summary>
    public class SecuredReplicationHandler: MarshalByRefObject, IChain, IReplicationHandler, ICmService
    {
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it is not collected by
        /// lease expiry.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        #region ICMService implementation

        /// <summary>
        /// Lifecycle calls are forwarded only when the chained handler also implements ICmService.
        /// Otherwise, including when nothing is chained, they do nothing.
        /// </summary>
        public void SetGarage(ServiceGarage garage)
        {
            if (mChained is ICmService)
                ((ICmService)mChained).SetGarage(garage);
        }

        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        #endregion

        #region IChain implementation

        public void Chain(
            Object dst, 
            string interfaceName)
        {
            // Only the first handler offered for IReplicationHandler is kept, and later calls or
            // other interface names are ignored. A dst that is not an IReplicationHandler throws
            // InvalidCastException.
            if (interfaceName == "IReplicationHandler" && 
                mChained == null)
                mChained = (IReplicationHandler)dst;
        }

        #endregion

        #region IReplicationHandler implementation

        public Guid StartGetPackage(
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams)
        {
            // Two checks run before anything starts: view on the repository, then replicate-read
            // on the requested branch. Either failure throws and nothing is forwarded.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                repInfo.Id, Permissions.view);

            ReplicationPermissionChecker.CheckReplicateReadPermission(
                repInfo.Id, branch);

            return mChained.StartGetPackage(
                repInfo, branch, replicationParams);
        }

        /// <summary>
        /// Calls keyed only by a transaction id forward to the chained handler without any
        /// permission check here.
        /// </summary>
        public ReplicationStatus GetStatus(Guid tr,
            ReplicationStatus.RequestSource source)
        {
            return mChained.GetStatus(tr, source);
        }

        public void Cancel(Guid tr)
        {
            mChained.Cancel(tr);
        }

        /// <summary>
        /// The Big variants take a long offset instead of an int, so they can address data past the
        /// int limit of 2,147,483,647 bytes.
        /// </summary>
        public byte[] GetPackage(Guid tr, int offset, int size)
        {
            return mChained.GetPackage(tr, offset, size);
        }

        public byte[] GetBigPackage(Guid tr, long offset, int size)
        {
            return mChained.GetBigPackage(tr, offset, size);
        }

        public void SendPackage(Guid tr, int offset, byte[] data)
        {
            mChained.SendPackage(tr, offset, data);
        }

        public void SendBigPackage(Guid tr, long offset, byte[] data)
        {
            mChained.SendBigPackage(tr, offset, data);
        }

        public Guid StartImportPackage(RepId repId)
        {
            // Starting an import needs only view on the repository.
            ReplicationPermissionChecker.CheckRepositoryPermission(repId,
                Permissions.view);

            return mChained.StartImportPackage(repId);
        }

        public void ImportPackage(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan)
        {
            // The view check repeats at import time, so StartImportPackage and ImportPackage are
            // each checked on their own.
            ReplicationPermissionChecker.CheckRepositoryPermission(repId,
                Permissions.view);

            mChained.ImportPackage(repId, translationMode, translationTable, timespan);
        }

        public Guid GetObjectGuid(RepId repId, long objId)
        {
            // These object lookups use the private CheckRepositoryPermission below instead of
            // ReplicationPermissionChecker, and both demand view.
            SecuredReplicationHandler.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetObjectGuid(repId, objId);
        }

        public long GetObjectId(RepId repId, Guid objGuid)
        {
            SecuredReplicationHandler.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetObjectId(repId, objGuid);
        }

        public List<long> GetObjectIdsFromSerializedGuids(
            RepId repId, SerializedGuids guids)
        {
            // Unwraps the serialized list and goes through GetObjectIdsFromGuids, so the same view
            // check applies.
            return GetObjectIdsFromGuids(repId, guids.Data);
        }

        public List<long> GetObjectIdsFromGuids(RepId repId, List<Guid> guids)
        {
            SecuredReplicationHandler.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetObjectIdsFromGuids(repId, guids);
        }

        public ReplicatedBranchChangesets GetChangesetsOnBranch(
            RepId repId, Guid brId)
        {
            // Listing a branch's changesets requires read, not view.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                repId, Permissions.read);

            return mChained.GetChangesetsOnBranch(repId, brId);
        }

        public ReplicatedChangesetInfo ResolveChangeset(RepId repId, Guid csId)
        {
            SecuredReplicationHandler.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.ResolveChangeset(repId, csId);
        }

        public Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            SerializedCredentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Maps the bool to FetchOptions (true to FetchAcls, false to None) so the checks in
            // the options overload apply.
            return StartFetch(
                srcRepInfo,
                srcBranchInfo,
                dstRepId,
                srcAuth,
                bFetchAcLs? FetchOptions.FetchAcls : FetchOptions.None,
                translationMode,
                translationTable);
        }

        public Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            SerializedCredentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Fetching with NoData is limited to administrators. The flag is tested by masking, so
            // NoData combined with other flags also triggers the check. It runs before the view
            // check, so a non-administrator gets this error first.
            if ((options & FetchOptions.NoData) == FetchOptions.NoData
                && !SecurityManager.SecurityFactory.IsAdministrator(
                    CmCallContext.Current.GetUser()))
            {
                throw new CmException("ONLY_ADMIN_CAN_FETCH_WITH_NO_DATA");
            }

            ReplicationPermissionChecker.CheckRepositoryPermission(
                dstRepId, Permissions.view);

            // Hydrate adds a check against the source branch on top of view on the destination
            // repository.
            if ((options & FetchOptions.Hydrate) == FetchOptions.Hydrate)
            {
                ReplicationPermissionChecker.CheckHydratePermission(
                    dstRepId, srcBranchInfo);
            }

            return mChained.StartFetch(
                srcRepInfo,
                srcBranchInfo,
                dstRepId,
                srcAuth,
                options,
                translationMode,
                translationTable);
        }

        public Guid StartPush(
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            SerializedCredentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Push checks rights on the local source repository. The destination repository and
            // dstAuth are passed on unchecked.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                srcRepId, Permissions.view);

            // A null source branch skips the replicate-read check and leaves only the view check.
            if (srcBranchInfo != null)
            {
                ReplicationPermissionChecker.CheckReplicateReadPermission(
                    srcRepId, srcBranchInfo.GUID);
            }

            // bFetchAcLs and bCheckConflicts go through unchanged, with no extra check for either.
            return mChained.StartPush(
                srcRepId,
                srcBranchInfo,
                dstRepInfo,
                dstAuth,
                bFetchAcLs,
                bCheckConflicts,
                translationMode,
                translationTable);
        }

        public PendingChangesets GetPendingChangesets(
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            SerializedCredentials dstAuth)
        {
            // Only replicate-read on the source branch is checked; no separate view check runs.
            ReplicationPermissionChecker.CheckReplicateReadPermission(
                srcRepId, srcBranch);

            return mChained.GetPendingChangesets(
                srcRepId, srcBranch, dstRepInfo, dstAuth);
        }

        /// <summary>
        /// Finishing a transaction forwards without a check.
        /// </summary>
        public void Finish(Guid tr)
        {
            mChained.Finish(tr);
        }

        public void ReplicationSetObjectData(
            Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            // Object data is written into repId without a permission check here, unlike the import
            // calls.
            mChained.ReplicationSetObjectData(tr, repId, data, bCheckDataExists);
        }

        public IList GetReplicationSourcesForObjectsLongArray(
            RepId repId, LongArray objIds)
        {
            // Unwraps the array and forwards it through GetReplicationSourcesForObjects, which
            // checks no permission.
            return GetReplicationSourcesForObjects(repId, objIds.Data);
        }

        public IList GetReplicationSourcesForObjects(RepId repId, IList iobjids)
        {
            return mChained.GetReplicationSourcesForObjects(repId, iobjids);
        }

        public IList GetPushedFileRevisions(Guid tr)
        {
            return mChained.GetPushedFileRevisions(tr);
        }

        public int KeepTransactionAlive()
        {
            return mChained.KeepTransactionAlive();
        }

        public void RestoreTransactionAlive(int originalTrTimeOut)
        {
            mChained.RestoreTransactionAlive(originalTrTimeOut);
        }

        public SerializedBranchesHeads GetBranchesHeads(
            RepId repId,
            BranchesFilter filter)
        {
            // With nothing chained, this returns null before any permission check, so the caller
            // gets neither an error nor data.
            if (mChained == null)
            {
                return null;
            }

            ReplicationPermissionChecker.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetBranchesHeads(repId, filter);
        }

        public SerializedGuids GetExistingCsets(
            RepId repId,
            SerializedGuids csGuids)
        {
            if (mChained == null)
            {
                return null;
            }

            ReplicationPermissionChecker.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetExistingCsets(repId, csGuids);
        }

        public SerializedBranchesCandidates GetBranchesCandidates(
            RepId repId,
            SerializedGuids branches,
            Guid excludedReplicationSource)
        {
            if (mChained == null)
            {
                return null;
            }

            ReplicationPermissionChecker.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetBranchesCandidates(
                repId, branches, excludedReplicationSource);
        }

        public SerializedBranchesCandidates FilterBranchesCandidates(
            RepId repId,
            SerializedBranchesCandidates branchesCandidates)
        {
            if (mChained == null)
            {
                return null;
            }

            ReplicationPermissionChecker.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.FilterBranchesCandidates(
                repId, branchesCandidates);
        }

        public SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(
            RepId repId,
            SerializedSyncNewObjectsInfoRequest request)
        {
            if (mChained == null)
            {
                return null;
            }

            ReplicationPermissionChecker.CheckRepositoryPermission(
                repId, Permissions.view);

            return mChained.GetNewObjectsInfo(repId, request);
        }

        public SerializedReplicationSyncStatus GetReplicationSyncStatus(
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter)
        {
            if (mChained == null)
            {
                return null;
            }

            // Only the local repository is checked. The remote repository and remoteAuth are
            // passed as they are.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                repInfo.Id, Permissions.view);

            return mChained.GetReplicationSyncStatus(
                    repInfo, remoteRepInfo, remoteAuth, filter);
        }

        /// <summary>
        /// Returns null when nothing is chained, like the methods above, but checks no permission
        /// before forwarding.
        /// </summary>
        public PushedFileList GetPushedFiles(Guid trId)
        {
            if (mChained == null)
            {
                return null;
            }

            return mChained.GetPushedFiles(trId);
        }

        public void ContactServer(String server)
        {
            // Does nothing when nothing is chained, and forwards without a permission check.
            if (mChained == null)
            {
                return;
            }

            mChained.ContactServer(server);
        }

        #endregion

        #region non PermissionChecked

        /// <summary>
        /// Asks the security factory's checker for the right on repId and returns when it is
        /// granted. Otherwise it throws the security handler's ACL exception, naming the repository
        /// and the permission's enum name.
        /// </summary>
        static void CheckRepositoryPermission(RepId repId, Permissions permission)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                repId, permission))
                return;

            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepository(repId), permission.ToString());
        }

        /// <summary>
        /// Set once by Chain and null until then. Every forwarding method without a null guard
        /// relies on it being set first.
        /// </summary>
        private IReplicationHandler mChained;

        #endregion
    }
}

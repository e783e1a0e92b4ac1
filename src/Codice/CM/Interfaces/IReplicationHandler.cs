/*
 * Declares replication between repositories. The Start methods return a Guid, and the transfer
 * calls take a Guid named tr, the same type. Data moves in chunks through GetPackage and
 * SendPackage, which take int offsets, or through their Big variants, which take long offsets.
 * GetStatus, Cancel and Finish also take tr. Further calls map object ids to Guids and back, list
 * branch heads and candidate branches, and report sync status.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Interfaces

{
    public interface IReplicationHandler
    {
        Guid StartGetPackage(
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParameters);

        Guid StartImportPackage(RepId repId);

        void ImportPackage(
            RepId dstRepId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan);

        /// <summary>
        /// The two StartFetch overloads differ only in a bool bFetchAcLs versus a FetchOptions
        /// value.
        /// </summary>
        Guid StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo,
            RepId dstRepId, SerializedCredentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable);

        Guid StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo,
            RepId dstRepId, SerializedCredentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable);

        /// <summary>
        /// This mirrors StartFetch: the source is a RepId and the destination a RepositoryInfo with
        /// its credentials. Only push has a bCheckConflicts flag.
        /// </summary>
        Guid StartPush(
            RepId srcRepId, BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo, SerializedCredentials dstAuth,
            bool bFetchAcLs, bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable);

        PendingChangesets GetPendingChangesets(
            RepId srcRepId, Guid srcBranch,
            RepositoryInfo dstRepInfo, SerializedCredentials dstAuth);

        /// <summary>
        /// An int offset tops out at int.MaxValue, 2,147,483,647, so GetBigPackage and
        /// SendBigPackage take long offsets to reach further into a package.
        /// </summary>
        byte[] GetPackage(Guid tr, int offset, int size);

        byte[] GetBigPackage(
            Guid tr, long offset, int size);

        void SendPackage(Guid tr, int offset, byte[] data);

        void SendBigPackage(
            Guid tr, long offset, byte[] data);

        ReplicationStatus GetStatus(
            Guid tr, ReplicationStatus.RequestSource source);

        void Cancel(Guid tr);

        void Finish(Guid tr);

        void ReplicationSetObjectData(
            Guid tr, RepId repId, DataPacket data, bool bCheckDataExists);

        /// <summary>
        /// GetObjectGuid and GetObjectId look up in opposite directions, and the list forms accept
        /// either SerializedGuids or a List&lt;Guid&gt;.
        /// </summary>
        Guid GetObjectGuid(RepId repId, long objId);

        long GetObjectId(RepId repId, Guid objGuid);

        List<long> GetObjectIdsFromSerializedGuids(
            RepId repId, SerializedGuids guids);

        List<long> GetObjectIdsFromGuids(
            RepId repId, List<Guid> guids);

        ReplicatedBranchChangesets GetChangesetsOnBranch(
            RepId repId, Guid brId);

        ReplicatedChangesetInfo ResolveChangeset(RepId repId, Guid csId);

        IList GetReplicationSourcesForObjectsLongArray(
            RepId repId, LongArray objIds);

        IList GetReplicationSourcesForObjects(
            RepId repId, IList objIds);

        IList GetPushedFileRevisions(Guid tr);

        /// <summary>
        /// The int returned here is what RestoreTransactionAlive takes back as originalTrTimeOut,
        /// so a caller keeps it until the restore.
        /// </summary>
        int KeepTransactionAlive();

        void RestoreTransactionAlive(int originalTrTimeOut);

        SerializedBranchesHeads
            GetBranchesHeads(RepId repId, BranchesFilter filter);

        SerializedGuids
            GetExistingCsets(
                RepId repId, SerializedGuids csGuids);

        /// <summary>
        /// The candidates result can be passed back into FilterBranchesCandidates, which takes and
        /// returns the same type.
        /// </summary>
        SerializedBranchesCandidates GetBranchesCandidates(
            RepId repId, SerializedGuids branches,
            Guid excludedReplicationSource);

        SerializedBranchesCandidates FilterBranchesCandidates(
            RepId repId, SerializedBranchesCandidates branchesCandidates);

        SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(
            RepId repId,
            SerializedSyncNewObjectsInfoRequest request);

        /// <summary>
        /// This takes unserialized Credentials, unlike the Start methods, which take
        /// SerializedCredentials.
        /// </summary>
        SerializedReplicationSyncStatus GetReplicationSyncStatus(
            RepositoryInfo repInfo, RepositoryInfo remoteRepInfo, Credentials remoteAuth,
            BranchesFilter filter);

        PushedFileList GetPushedFiles(Guid trId);

        void ContactServer(string server);
    }
}

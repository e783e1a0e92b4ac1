/*
 * Turns each IReplicationHandler call into one request and reply with a PlasticServer. A sending
 * method builds a new request message from its arguments and an empty response message. It hands
 * both to the shared IInvokeMethod with a PlasticMethods identifier, then returns one field of the
 * response, or nothing when the response is a VoidMessage. The server and invoker are fixed in the
 * constructor and are the only state, so calls do not depend on each other here. The int-offset
 * package methods, the bool StartFetch and the serialized-guid and LongArray variants adapt their
 * arguments and forward to a sibling method instead of sending their own request.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IReplicationHandler: each method sends the request that
    /// ReplicationHandlerStub reads and returns the field of its reply.
    /// </summary>
    public class ReplicationHandlerProxy : IReplicationHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Stores the target server and the invoker without checking them; every interface method
        /// below sends through this pair.
        /// </summary>
        public ReplicationHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Sends only the transaction guid; the VoidMessage reply means nothing comes back beyond
        /// completion of Invoke.
        /// </summary>
        void IReplicationHandler.Cancel(Guid tr)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = tr;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.Cancel, msg, res);
        }

        /// <summary>
        /// The server name travels as a plain StringMessage; no result is returned.
        /// </summary>
        void IReplicationHandler.ContactServer(string server)
        {
            StringMessage msg = new StringMessage();
            msg.Str = server;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ContactServer, msg, res);
        }

        /// <summary>
        /// Sends the candidates with the repository id and returns the candidate set carried back
        /// in the reply, not the instance passed in.
        /// </summary>
        SerializedBranchesCandidates IReplicationHandler.FilterBranchesCandidates(RepId repId, SerializedBranchesCandidates branchesCandidates)
        {
            FilterBranchesCandidatesMessage msg = new FilterBranchesCandidatesMessage();
            msg.RepId = repId;
            msg.BranchesCandidates = branchesCandidates;
            SerializedBranchesCandidatesResponseMessage res = new SerializedBranchesCandidatesResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.FilterBranchesCandidates, msg, res);
            return res.BranchesCandidates;
        }

        /// <summary>
        /// Same shape as Cancel: the transaction guid goes out in a GuidMessage and the reply is
        /// empty.
        /// </summary>
        void IReplicationHandler.Finish(Guid tr)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = tr;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.Finish, msg, res);
        }

        /// <summary>
        /// The excluded replication source is a third field of the same request, sent alongside the
        /// branch guids.
        /// </summary>
        SerializedBranchesCandidates IReplicationHandler.GetBranchesCandidates(RepId repId, SerializedGuids branches, Guid excludedReplicationSource)
        {
            GetBranchesCandidatesMessage msg = new GetBranchesCandidatesMessage();
            msg.RepId = repId;
            msg.Branches = branches;
            msg.ExcludedReplicationSource = excludedReplicationSource;
            SerializedBranchesCandidatesResponseMessage res = new SerializedBranchesCandidatesResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchesCandidates, msg, res);
            return res.BranchesCandidates;
        }

        /// <summary>
        /// The filter is sent as given; the heads come back in the reply's BranchesHeads field.
        /// </summary>
        SerializedBranchesHeads IReplicationHandler.GetBranchesHeads(RepId repId, BranchesFilter filter)
        {
            GetBranchesHeadsMessage msg = new GetBranchesHeadsMessage();
            msg.RepId = repId;
            msg.Filter = filter;
            SerializedBranchesHeadsResponseMessage res = new SerializedBranchesHeadsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchesHeads, msg, res);
            return res.BranchesHeads;
        }

        /// <summary>
        /// The branch id is carried in the request's Guid field.
        /// </summary>
        ReplicatedBranchChangesets IReplicationHandler.GetChangesetsOnBranch(RepId repId, Guid brId)
        {
            GetChangesetsOnBranchMessage msg = new GetChangesetsOnBranchMessage();
            msg.RepId = repId;
            msg.Guid = brId;
            ReplicatedBranchChangesetsResponseMessage res = new ReplicatedBranchChangesetsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetsOnBranch, msg, res);
            return res.BranchChangesets;
        }

        /// <summary>
        /// Sends the changeset guids to check and returns the guid set from the reply.
        /// </summary>
        SerializedGuids IReplicationHandler.GetExistingCsets(RepId repId, SerializedGuids csGuids)
        {
            GetExistingCsetsMessage msg = new GetExistingCsetsMessage();
            msg.RepId = repId;
            msg.Guids = csGuids;
            SerializedGuidsResponseMessage res = new SerializedGuidsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetExistingCsets, msg, res);
            return res.Guids;
        }

        /// <summary>
        /// The request object is nested inside the message, and the response object is read from
        /// the reply's ObjectsInfoResponse field.
        /// </summary>
        SerializedSyncNewObjectsInfoResponse IReplicationHandler.GetNewObjectsInfo(RepId repId, SerializedSyncNewObjectsInfoRequest request)
        {
            GetNewObjectsInfoMessage msg = new GetNewObjectsInfoMessage();
            msg.RepId = repId;
            msg.ObjectsInfoRequest = request;
            SerializedSyncNewObjectsInfoResponseResponseMessage res = new SerializedSyncNewObjectsInfoResponseResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNewObjectsInfo, msg, res);
            return res.ObjectsInfoResponse;
        }

        /// <summary>
        /// Maps a numeric object id to its guid; the answer is read from a GuidMessage used as the
        /// response.
        /// </summary>
        Guid IReplicationHandler.GetObjectGuid(RepId repId, long objId)
        {
            GetObjectGuidMessage msg = new GetObjectGuidMessage();
            msg.RepId = repId;
            msg.ObjId = objId;
            GuidMessage res = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectGuid, msg, res);
            return res.Guid;
        }

        /// <summary>
        /// Version 0 of GetObjectIdsFromGuids carries exactly one guid and returns one id.
        /// </summary>
        long IReplicationHandler.GetObjectId(RepId repId, Guid objGuid)
        {
            // Reuses the batch GetObjectIdsFromGuids method id, so the server sees the same
            // request type as the list form below.
            GetObjectIdsFromGuidsMessage msg = new GetObjectIdsFromGuidsMessage();
            msg.Version = 0;
            msg.RepId = repId;
            // Wraps the single guid in a one-element list, so exactly one id is asked for.
            msg.Guids = new List<Guid> { objGuid };
            GetObjectIdsFromGuidsResponseMessage res = new GetObjectIdsFromGuidsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectIdsFromGuids, msg, res);
            // Takes the first and only expected id; if the reply's list is empty, indexing it
            // throws.
            return res.Ids[0];
        }

        List<long> IReplicationHandler.GetObjectIdsFromSerializedGuids(
            RepId repId, SerializedGuids guids)
        {
            // The cast is needed because the interface members are implemented explicitly and
            // cannot be called on this directly; guids.Data is passed through as the list.
            return ((IReplicationHandler)this).GetObjectIdsFromGuids(repId, guids.Data);
        }

        /// <summary>
        /// Reads size bytes of the transaction's package starting at offset, for example offset
        /// 1048576 and size 65536, and returns the byte array from the reply.
        /// </summary>
        byte[] IReplicationHandler.GetBigPackage(Guid tr, long offset, int size)
        {
            GetPackageMessage msg = new GetPackageMessage();
            msg.Guid = tr;
            msg.Offset = offset;
            msg.Size = size;
            ByteArrayMessage res = new ByteArrayMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPackage, msg, res);
            return res.ByteArray;
        }

        /// <summary>
        /// The protocol has one package method, with a long offset; GetBigPackage uses it too.
        /// </summary>
        byte[] IReplicationHandler.GetPackage(Guid tr, int offset, int size)
        {
            // The int offset widens to long without changing its value, so GetPackage(tr, 4096, n)
            // sends the same request as GetBigPackage(tr, 4096L, n).
            return ((IReplicationHandler)this).GetBigPackage(tr, offset, size);
        }

        /// <summary>
        /// Source and destination are described differently: the source by RepId, the destination
        /// by full RepositoryInfo plus credentials.
        /// </summary>
        PendingChangesets IReplicationHandler.GetPendingChangesets(RepId srcRepId, Guid srcBranch, RepositoryInfo dstRepInfo, SerializedCredentials dstAuth)
        {
            GetPendingChangesetsMessage msg = new GetPendingChangesetsMessage();
            msg.SrcRepId = srcRepId;
            msg.SrcBranch = srcBranch;
            msg.DstRepInfo = dstRepInfo;
            msg.DstAuth = dstAuth;
            PendingChangesetsResponseMessage res = new PendingChangesetsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPendingChangesets, msg, res);
            return res.PendingChangesets;
        }

        /// <summary>
        /// Returns the Data list inside the reply's RevisionInfos wrapper rather than the wrapper
        /// itself.
        /// </summary>
        IList IReplicationHandler.GetPushedFileRevisions(Guid tr)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = tr;
            RevisionInfoArrayResponseMessage res = new RevisionInfoArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFileRevisions, msg, res);
            return res.RevisionInfos.Data;
        }

        /// <summary>
        /// Sends the transaction guid and returns the pushed file list from the reply.
        /// </summary>
        PushedFileList IReplicationHandler.GetPushedFiles(Guid trId)
        {
            GuidMessage msg = new GuidMessage();
            msg.Guid = trId;
            PushedFileListResponseMessage res = new PushedFileListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFiles, msg, res);
            return res.PushedFileList;
        }

        /// <summary>
        /// The object ids go out as the untyped list given; the reply's source list is returned as
        /// is.
        /// </summary>
        IList IReplicationHandler.GetReplicationSourcesForObjects(RepId repId, IList objIds)
        {
            GetReplicationSourcesForObjectsMessage msg = new GetReplicationSourcesForObjectsMessage();
            msg.RepId = repId;
            msg.ObjIds = objIds;
            ReplicationSourceInfoListResponseMessage res = new ReplicationSourceInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetReplicationSourcesForObjects, msg, res);
            return res.ReplicationSourceList;
        }

        IList IReplicationHandler.GetReplicationSourcesForObjectsLongArray(
            RepId repId, LongArray objIds)
        {
            // Copies the array's elements into a new ArrayList so they fit the IList overload,
            // then forwards to it.
            return ((IReplicationHandler)this).GetReplicationSourcesForObjects(
                repId, new ArrayList(objIds.Data));
        }

        /// <summary>
        /// Local repository, remote repository, remote credentials and branch filter go out in one
        /// request; the sync status is read back.
        /// </summary>
        SerializedReplicationSyncStatus IReplicationHandler.GetReplicationSyncStatus(RepositoryInfo repInfo, RepositoryInfo remoteRepInfo, Credentials remoteAuth, BranchesFilter filter)
        {
            GetReplicationSyncStatusMessage msg = new GetReplicationSyncStatusMessage();
            msg.RepInfo = repInfo;
            msg.RemoteRepInfo = remoteRepInfo;
            msg.RemoteAuth = remoteAuth;
            msg.Filter = filter;
            SerializedReplicationSyncStatusResponseMessage res = new SerializedReplicationSyncStatusResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetReplicationSyncStatus, msg, res);
            return res.ReplicationSyncStatus;
        }

        /// <summary>
        /// The source value tells the server which side is asking; it travels next to the
        /// transaction guid.
        /// </summary>
        ReplicationStatus IReplicationHandler.GetStatus(Guid tr, ReplicationStatus.RequestSource source)
        {
            GetStatusMessage msg = new GetStatusMessage();
            msg.Guid = tr;
            msg.Source = source;
            ReplicationStatusResponseMessage res = new ReplicationStatusResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetStatus, msg, res);
            return res.ReplicationStatus;
        }

        /// <summary>
        /// Sends the import settings with a void reply; the SEID translation mode and table are
        /// passed through unchanged.
        /// </summary>
        void IReplicationHandler.ImportPackage(RepId dstRepId, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable, long timespan)
        {
            ImportPackageMessage msg = new ImportPackageMessage();
            msg.DstRepId = dstRepId;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;
            msg.Timespan = timespan;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ImportPackage, msg, res);
        }

        /// <summary>
        /// Sends an empty request; the only result is the Int32 field of the reply.
        /// </summary>
        int IReplicationHandler.KeepTransactionAlive()
        {
            KeepTransactionAliveMessage msg = new KeepTransactionAliveMessage();
            Int32Message res = new Int32Message();
            mInvokeMethod.Invoke(mServer, PlasticMethods.KeepTransactionAlive, msg, res);
            return res.Int32;
        }

        /// <summary>
        /// The data packet and the check flag travel in the same request as the transaction guid
        /// and repository id.
        /// </summary>
        void IReplicationHandler.ReplicationSetObjectData(Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            ReplicationSetObjectDataMessage msg = new ReplicationSetObjectDataMessage();
            msg.Guid = tr;
            msg.RepId = repId;
            msg.Data = data;
            msg.CheckDataExists = bCheckDataExists;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ReplicationSetObjectData, msg, res);
        }

        /// <summary>
        /// Resolves a changeset guid, sent in the Guid field, to the changeset info in the reply.
        /// </summary>
        ReplicatedChangesetInfo IReplicationHandler.ResolveChangeset(RepId repId, Guid csId)
        {
            ResolveChangesetMessage msg = new ResolveChangesetMessage();
            msg.RepId = repId;
            msg.Guid = csId;
            ReplicatedChangesetInfoResponseMessage res = new ReplicatedChangesetInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ResolveChangeset, msg, res);
            return res.ChangesetInfo;
        }

        /// <summary>
        /// Sends the given timeout value; nothing is returned.
        /// </summary>
        void IReplicationHandler.RestoreTransactionAlive(int originalTrTimeOut)
        {
            RestoreTransactionAliveMessage msg = new RestoreTransactionAliveMessage();
            msg.TimeOut = originalTrTimeOut;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RestoreTransactionAlive, msg, res);
        }

        /// <summary>
        /// Writes data at a long offset within the transaction's package; the void reply returns
        /// nothing.
        /// </summary>
        void IReplicationHandler.SendBigPackage(Guid tr, long offset, byte[] data)
        {
            SendPackageMessage msg = new SendPackageMessage();
            msg.Guid = tr;
            msg.Offset = offset;
            msg.Data = data;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.SendPackage, msg, res);
        }

        /// <summary>
        /// Widens the int offset to long and forwards to SendBigPackage, so both names produce the
        /// same SendPackage request.
        /// </summary>
        void IReplicationHandler.SendPackage(Guid tr, int offset, byte[] data)
        {
            ((IReplicationHandler)this).SendBigPackage(tr, offset, data);
        }

        Guid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo,
            RepId dstRepId, SerializedCredentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Turns the bool into FetchOptions: true gives FetchAcls and false gives None, then
            // calls the options overload.
            return ((IReplicationHandler)this).StartFetch(
                srcRepInfo, srcBranchInfo, dstRepId, srcAuth,
                bFetchAcLs ? FetchOptions.FetchAcls : FetchOptions.None,
                translationMode, translationTable);
        }

        /// <summary>
        /// The only StartFetch that sends a request; its reply's guid identifies the started
        /// operation.
        /// </summary>
        Guid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo,
            RepId dstRepId, SerializedCredentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            StartFetchMessage msg = new StartFetchMessage();
            msg.SrcRepInfo = srcRepInfo;
            msg.SrcBranchInfo = srcBranchInfo;
            msg.DstRepId = dstRepId;
            msg.SrcAuth = srcAuth;
            msg.Options = options;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;
            GuidMessage res = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartFetch, msg, res);
            return res.Guid;
        }

        /// <summary>
        /// The branch is given by guid, not BranchInfo, and the replication parameters are sent as
        /// one object.
        /// </summary>
        Guid IReplicationHandler.StartGetPackage(RepositoryInfo repInfo, Guid branch, ReplicationParameters replicationParameters)
        {
            StartGetPackageMessage msg = new StartGetPackageMessage();
            msg.RepInfo = repInfo;
            msg.Branch = branch;
            msg.ReplicationParameters = replicationParameters;
            GuidMessage res = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartGetPackage, msg, res);
            return res.Guid;
        }

        /// <summary>
        /// Sends only the repository id; the returned guid comes from the reply.
        /// </summary>
        Guid IReplicationHandler.StartImportPackage(RepId repId)
        {
            StartImportPackageMessage msg = new StartImportPackageMessage();
            msg.RepId = repId;
            GuidMessage res = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartImportPackage, msg, res);
            return res.Guid;
        }

        /// <summary>
        /// Unlike StartFetch, the ACL and conflict flags go out as two separate bools rather than a
        /// FetchOptions value.
        /// </summary>
        Guid IReplicationHandler.StartPush(RepId srcRepId, BranchInfo srcBranchInfo, RepositoryInfo dstRepInfo, SerializedCredentials dstAuth, bool bFetchAcLs, bool bCheckConflicts, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartPushMessage msg = new StartPushMessage();
            msg.SrcRepId = srcRepId;
            msg.SrcBranchInfo = srcBranchInfo;
            msg.DstRepInfo = dstRepInfo;
            msg.DstAuth = dstAuth;
            msg.FetchAcls = bFetchAcLs;
            msg.CheckConflicts = bCheckConflicts;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;
            GuidMessage res = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.StartPush, msg, res);
            return res.Guid;
        }

        /// <summary>
        /// Version is not set here, so the message keeps its default, while GetObjectId sets it to
        /// 0; the list is sent as given and the reply's list is returned.
        /// </summary>
        List<long> IReplicationHandler.GetObjectIdsFromGuids(RepId repId, List<Guid> guids)
        {
            GetObjectIdsFromGuidsMessage msg = new GetObjectIdsFromGuidsMessage();
            msg.RepId = repId;
            msg.Guids = guids;
            GetObjectIdsFromGuidsResponseMessage res = new GetObjectIdsFromGuidsResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectIdsFromGuids, msg, res);
            return res.Ids;
        }

        /// <summary>
        /// Exposes the invoker this proxy sends through.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Set once by the constructor and read by every sending method.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}

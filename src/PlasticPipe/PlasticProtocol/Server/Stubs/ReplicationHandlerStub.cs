/*
 * Turns incoming replication protocol calls into calls on an IReplicationHandler and wraps each
 * result in a reply message. Handles tells the caller whether a method id falls in the range
 * bounded by Cancel and StartPush, and ProcessMessage sends each listed id to one private method.
 * Every private method follows the same order: deserialize a request message from the reader, call
 * finished.Notify(), invoke the handler, then build the response. The only state is the handler
 * and the method range, both assigned only in the constructor, so every call goes through that
 * same handler instance.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Holds no per-request state, so the only thing that changes between calls is the reader and
    /// the finished callback passed into ProcessMessage.
    /// </summary>
    internal class ReplicationHandlerStub : IStub
    {
        internal ReplicationHandlerStub(IReplicationHandler handler)
        {
            mReplicationHandler = handler;

            // The range is what Handles checks, so its bounds must cover every id in the
            // ProcessMessage switch; an id outside Cancel..StartPush is reported as not handled by
            // this stub even if a case exists for it.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.Cancel;
            mMethodRange.End = PlasticMethods.StartPush;
        }

        /// <summary>
        /// Decides routing only from the method id, without looking at the message body.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Returns the reply to send back, or null when the id has no case below; exceptions from
        /// deserialization or from the handler are not caught here and leave this method unchanged.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
          switch(method)
          {
             case PlasticMethods.Cancel: return Cancel(reader, finished);
             case PlasticMethods.ContactServer: return ContactServer(reader, finished);
             case PlasticMethods.FilterBranchesCandidates: return FilterBranchesCandidates(reader, finished);
             case PlasticMethods.Finish: return Finish(reader, finished);
             case PlasticMethods.GetBranchesCandidates: return GetBranchesCandidates(reader, finished);
             case PlasticMethods.GetBranchesHeads: return GetBranchesHeads(reader, finished);
             case PlasticMethods.GetChangesetsOnBranch: return GetChangesetsOnBranch(reader, finished);
             case PlasticMethods.GetExistingCsets: return GetExistingCsets(reader, finished);
             case PlasticMethods.GetNewObjectsInfo: return GetNewObjectsInfo(reader, finished);
             case PlasticMethods.GetObjectGuid: return GetObjectGuid(reader, finished);
             // The protocol ids GetPackage and SendPackage map to the chunked GetBigPackage and
             // SendBigPackage methods rather than to methods of the same name.
             case PlasticMethods.GetPackage: return GetBigPackage(reader, finished);
             case PlasticMethods.GetPendingChangesets: return GetPendingChangesets(reader, finished);
             case PlasticMethods.GetPushedFileRevisions: return GetPushedFileRevisions(reader, finished);
             case PlasticMethods.GetPushedFiles: return GetPushedFiles(reader, finished);
             case PlasticMethods.GetReplicationSourcesForObjects: return GetReplicationSourcesForObjects(reader, finished);
             case PlasticMethods.GetReplicationSyncStatus: return GetReplicationSyncStatus(reader, finished);
             case PlasticMethods.GetStatus: return GetStatus(reader, finished);
             case PlasticMethods.ImportPackage: return ImportPackage(reader, finished);
             case PlasticMethods.KeepTransactionAlive: return KeepTransactionAlive(reader, finished);
             case PlasticMethods.ReplicationSetObjectData: return ReplicationSetObjectData(reader, finished);
             case PlasticMethods.ResolveChangeset: return ResolveChangeset(reader, finished);
             case PlasticMethods.RestoreTransactionAlive: return RestoreTransactionAlive(reader, finished);
             case PlasticMethods.SendPackage: return SendBigPackage(reader, finished);
             case PlasticMethods.StartFetch: return StartFetch(reader, finished);
             case PlasticMethods.StartGetPackage: return StartGetPackage(reader, finished);
             case PlasticMethods.StartImportPackage: return StartImportPackage(reader, finished);
             case PlasticMethods.StartPush: return StartPush(reader, finished);
             case PlasticMethods.GetObjectIdsFromGuids: return GetObjectIdsFromGuids(reader, finished);
          }

          // Reached for an id that passes Handles but has no case in the switch; callers get null
          // instead of a message.
          return null;
        }

        INetworkMessage Cancel(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            // Each request type has its own message class, and the fields read by Deserialize must
            // match what the client wrote, in the same order.
            GuidMessage msg = new GuidMessage();
            msg.Deserialize(reader);

            // Notify runs after the request has been fully read and before the handler is called,
            // so the handler's work, however long, happens after the stub is done with the reader.
            finished.Notify();

            // The guid is passed through unchanged; the Start* methods in this class reply with a
            // GuidMessage of the same type.
            mReplicationHandler.Cancel(msg.Guid);

            // A VoidMessage is only built once the handler call returns; if the handler throws, no
            // reply is built here and the exception leaves ProcessMessage.
            VoidMessage res =  new VoidMessage();
            return res;
        }
  
        INetworkMessage ContactServer(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            StringMessage msg = new StringMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The string from the request goes to the handler as is, and nothing is returned but
            // an empty acknowledgement.
            mReplicationHandler.ContactServer(msg.Str);

            VoidMessage res =  new VoidMessage();
            return res;
        }
  
        INetworkMessage FilterBranchesCandidates(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            FilterBranchesCandidatesMessage msg = new FilterBranchesCandidatesMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The client's candidate list and repository id are passed straight to the handler,
            // which returns the filtered set in the same serialized form used by
            // GetBranchesCandidates.
            SerializedBranchesCandidates branchesCandidate =
                mReplicationHandler.FilterBranchesCandidates(msg.RepId, msg.BranchesCandidates);

            SerializedBranchesCandidatesResponseMessage res = 
                new SerializedBranchesCandidatesResponseMessage();
            res.BranchesCandidates = branchesCandidate;
            return res;
        }
  
        INetworkMessage Finish(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GuidMessage msg = new GuidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mReplicationHandler.Finish(msg.Guid);

            VoidMessage res =  new VoidMessage();
            return res;
        }
  
        INetworkMessage GetBranchesCandidates(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetBranchesCandidatesMessage msg = new GetBranchesCandidatesMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // ExcludedReplicationSource travels with the request so the handler can leave that
            // source out of the candidates it builds.
            SerializedBranchesCandidates branchesCandidate =
                mReplicationHandler.GetBranchesCandidates(
                    msg.RepId, msg.Branches, msg.ExcludedReplicationSource);

            SerializedBranchesCandidatesResponseMessage res = 
                new SerializedBranchesCandidatesResponseMessage();
            res.BranchesCandidates = branchesCandidate;
            return res;
        }

        INetworkMessage GetBranchesHeads(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetBranchesHeadsMessage msg = new GetBranchesHeadsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The filter from the request is handed to the handler unchanged; the stub does no
            // filtering of its own.
            SerializedBranchesHeads branchesHeads =
                mReplicationHandler.GetBranchesHeads(msg.RepId, msg.Filter);

            SerializedBranchesHeadsResponseMessage res = 
                new SerializedBranchesHeadsResponseMessage();
            res.BranchesHeads = branchesHeads;
            return res;
        }
  
        INetworkMessage GetChangesetsOnBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetChangesetsOnBranchMessage msg = new GetChangesetsOnBranchMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The type is written with its full namespace, while
            // ReplicatedBranchChangesetsResponseMessage carries it back to the client.
            Codice.CM.Common.Replication.ReplicatedBranchChangesets branchChangesets =
                mReplicationHandler.GetChangesetsOnBranch(msg.RepId, msg.Guid);

            ReplicatedBranchChangesetsResponseMessage res =
                new ReplicatedBranchChangesetsResponseMessage();
            res.BranchChangesets = branchChangesets;
            return res;
        }
  
        INetworkMessage GetExistingCsets(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetExistingCsetsMessage msg = new GetExistingCsetsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The same SerializedGuids wrapper type is used for the reply.
            SerializedGuids existingCsets = mReplicationHandler.GetExistingCsets(msg.RepId, msg.Guids);

            SerializedGuidsResponseMessage res = new SerializedGuidsResponseMessage();
            res.Guids = existingCsets;
            return res;
        }
  
        INetworkMessage GetNewObjectsInfo(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetNewObjectsInfoMessage msg = new GetNewObjectsInfoMessage();
            msg.Deserialize(reader);

            finished.Notify();

            SerializedSyncNewObjectsInfoResponse serializedInfo =
                mReplicationHandler.GetNewObjectsInfo(msg.RepId, msg.ObjectsInfoRequest);

            SerializedSyncNewObjectsInfoResponseResponseMessage res =
                new SerializedSyncNewObjectsInfoResponseResponseMessage();
            res.ObjectsInfoResponse = serializedInfo;
            return res;
        }
  
        INetworkMessage GetObjectGuid(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetObjectGuidMessage msg = new GetObjectGuidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The numeric object id and repository id are resolved to a Guid by the handler, and
            // the reply reuses GuidMessage, the same type Cancel and Finish read.
            Guid objGuid = mReplicationHandler.GetObjectGuid(msg.RepId, msg.ObjId);

            GuidMessage res = new GuidMessage();
            res.Guid = objGuid;
            return res;
        }
  
        INetworkMessage GetObjectIdsFromGuids(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetObjectIdsFromGuidsMessage msg = new GetObjectIdsFromGuidsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The reply keeps the list order the handler returns, so the client can match each id
            // to its guid by position only if the handler keeps the request order.
            List<long> objectsIds = mReplicationHandler.GetObjectIdsFromGuids(msg.RepId, msg.Guids);

            GetObjectIdsFromGuidsResponseMessage res = new GetObjectIdsFromGuidsResponseMessage();
            // The reply echoes the request's Version so its serialization follows the format
            // version the client asked for.
            res.Version = msg.Version;
            res.Ids = objectsIds;
            return res;
        }
  
        INetworkMessage GetBigPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetPackageMessage msg = new GetPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Offset and Size let the client pull a package in pieces across several calls; for
            // example Offset 0 and Size 1024 asks for the first block and the next call would use
            // Offset 1024. The bytes returned are passed through without length checks here.
            byte[] package = mReplicationHandler.GetBigPackage(
                msg.Guid, msg.Offset, msg.Size);

            ByteArrayMessage res = new ByteArrayMessage();
            res.ByteArray = package;
            return res;
        }
  
        INetworkMessage GetPendingChangesets(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetPendingChangesetsMessage msg = new GetPendingChangesetsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The destination auth from the request is forwarded as is, so the handler works with
            // the destination's credentials rather than anything held by this stub.
            PendingChangesets pendingChangesets =
                mReplicationHandler.GetPendingChangesets(
                    msg.SrcRepId, msg.SrcBranch, msg.DstRepInfo, msg.DstAuth);

            PendingChangesetsResponseMessage res = new PendingChangesetsResponseMessage();
            res.PendingChangesets = pendingChangesets;
            return res;
        }
  
        INetworkMessage GetPushedFileRevisions(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GuidMessage guidMsg = new GuidMessage();
            guidMsg.Deserialize(reader);

            finished.Notify();

            // The handler returns a non-generic list, which RevisionInfoArray wraps so the
            // response message can serialize it.
            System.Collections.IList revInfos = mReplicationHandler.GetPushedFileRevisions(guidMsg.Guid);

            RevisionInfoArray revInfoArrayRes = new RevisionInfoArray(revInfos);
            RevisionInfoArrayResponseMessage res = new RevisionInfoArrayResponseMessage();
            res.RevisionInfos = revInfoArrayRes;

            return res;
        }
  
        INetworkMessage GetPushedFiles(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GuidMessage msg = new GuidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            PushedFileList pushedFileList = mReplicationHandler.GetPushedFiles(msg.Guid);

            PushedFileListResponseMessage res = new PushedFileListResponseMessage();
            res.PushedFileList = pushedFileList;

            return res;
        }

        INetworkMessage GetReplicationSourcesForObjects(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetReplicationSourcesForObjectsMessage msg = 
                new GetReplicationSourcesForObjectsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler's non-generic list is set on the response directly, without copying or
            // wrapping it.
            System.Collections.IList objRepInfos =
                mReplicationHandler.GetReplicationSourcesForObjects(msg.RepId, msg.ObjIds);

            ReplicationSourceInfoListResponseMessage res =
                new ReplicationSourceInfoListResponseMessage();
            res.ReplicationSourceList = objRepInfos;
            return res;
        }
  
        INetworkMessage GetReplicationSyncStatus(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetReplicationSyncStatusMessage msg = new GetReplicationSyncStatusMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Both the local and the remote repository info, plus the remote auth and a filter, go
            // to the handler in one call; the stub only carries the resulting status back.
            SerializedReplicationSyncStatus hashStatus = mReplicationHandler.GetReplicationSyncStatus(
                msg.RepInfo, msg.RemoteRepInfo, msg.RemoteAuth, msg.Filter);

            SerializedReplicationSyncStatusResponseMessage res =
                new SerializedReplicationSyncStatusResponseMessage();
            res.ReplicationSyncStatus = hashStatus;
            return res;
        }
  
        INetworkMessage GetStatus(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            GetStatusMessage msg = new GetStatusMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Source is forwarded with the guid, so the status reported depends on both values
            // from the request.
            ReplicationStatus status = mReplicationHandler.GetStatus(msg.Guid, msg.Source);

            ReplicationStatusResponseMessage res = new ReplicationStatusResponseMessage();
            res.ReplicationStatus = status;
            return res;
        }
  
        INetworkMessage ImportPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            ImportPackageMessage msg = new ImportPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The translation mode, table and timespan all come from the client and reach the
            // handler untouched; the call returns only an empty acknowledgement.
            mReplicationHandler.ImportPackage(
                msg.DstRepId,
                msg.TranslationMode,
                msg.TranslationTable,
                msg.Timespan);

            VoidMessage res =  new VoidMessage();
            return res;
        }
  
        INetworkMessage KeepTransactionAlive(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            KeepTransactionAliveMessage msg = new KeepTransactionAliveMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler is called for every version, so the transaction is kept alive even when
            // the timeout is not sent back.
            int timeOut = mReplicationHandler.KeepTransactionAlive();
            // Version 0 clients get an empty reply and the timeout is dropped; for any other
            // version, for example 1, the reply is an Int32Message holding the handler's timeout
            // value.
            if (msg.Version == 0)
                return new VoidMessage();

            Int32Message res = new Int32Message();
            res.Int32 = timeOut;
            return res;
        }
  
        INetworkMessage ReplicationSetObjectData(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            ReplicationSetObjectDataMessage msg = new ReplicationSetObjectDataMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The try/finally releases the data buffer whether the handler succeeds or throws, so
            // a failing call does not keep the buffer held.
            try
            {
                mReplicationHandler.ReplicationSetObjectData(
                    msg.Guid, msg.RepId, msg.Data, msg.CheckDataExists);

                VoidMessage res = new VoidMessage();
                return res;
            }
            finally
            {
                // Data may be null after deserialization, and ReleaseBuffer is only called when it
                // is set.
                if (msg.Data != null)
                    msg.Data.ReleaseBuffer();
            }
        }
  
        INetworkMessage ResolveChangeset(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            ResolveChangesetMessage msg = new ResolveChangesetMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Resolves a changeset by repository id and guid, returning whatever info object the
            // handler builds.
            ReplicatedChangesetInfo changesetInfo =
                mReplicationHandler.ResolveChangeset(msg.RepId, msg.Guid);

            ReplicatedChangesetInfoResponseMessage res =
                new ReplicatedChangesetInfoResponseMessage();
            res.ChangesetInfo = changesetInfo;
            return res;
        }
  
        INetworkMessage RestoreTransactionAlive(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            RestoreTransactionAliveMessage msg = new RestoreTransactionAliveMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The timeout value comes from the client, such as one earlier returned by
            // KeepTransactionAlive, and is passed to the handler unchanged.
            mReplicationHandler.RestoreTransactionAlive(msg.TimeOut);

            VoidMessage res =  new VoidMessage();
            return res;
        }
  
        INetworkMessage SendBigPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            SendPackageMessage msg = new SendPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Each call writes one block at the given Offset, matching the piecewise reads of
            // GetBigPackage.
            mReplicationHandler.SendBigPackage(msg.Guid, msg.Offset, msg.Data);

            VoidMessage res =  new VoidMessage();
            return res;
        }
  
        INetworkMessage StartFetch(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            StartFetchMessage msg = new StartFetchMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Starts a fetch with all source, destination and translation settings from the
            // request and replies with the Guid the handler assigns.
            Guid guid = mReplicationHandler.StartFetch(
                msg.SrcRepInfo, msg.SrcBranchInfo, msg.DstRepId, msg.SrcAuth, msg.Options,
                msg.TranslationMode, msg.TranslationTable);

            GuidMessage res = new GuidMessage();
            res.Guid = guid;
            return res;
        }

        INetworkMessage StartGetPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            StartGetPackageMessage msg = new StartGetPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The Guid in the reply is the one the client passes later in calls that take a Guid,
            // such as GetBigPackage.
            Guid guid = mReplicationHandler.StartGetPackage(
                msg.RepInfo, msg.Branch, msg.ReplicationParameters);

            GuidMessage res = new GuidMessage();
            res.Guid = guid;
            return res;
        }
        
        INetworkMessage StartImportPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            StartImportPackageMessage msg = new StartImportPackageMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Only the repository id is needed to start an import; the reply carries the handler's
            // Guid.
            Guid guid = mReplicationHandler.StartImportPackage(msg.RepId);

            GuidMessage res = new GuidMessage();
            res.Guid = guid;
            return res;
        }
  
        INetworkMessage StartPush(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            StartPushMessage msg = new StartPushMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The arguments are passed in the order the handler's StartPush expects, so a
            // reordered message field would silently swap values of the same type.
            Guid guid = mReplicationHandler.StartPush(
                msg.SrcRepId,
                msg.SrcBranchInfo,
                msg.DstRepInfo,
                msg.DstAuth,
                msg.FetchAcls,
                msg.CheckConflicts,
                msg.TranslationMode,
                msg.TranslationTable);

            GuidMessage res = new GuidMessage();
            res.Guid = guid;
            return res;
        }

        /// <summary>
        /// Set once in the constructor and read by Handles on every dispatch check.
        /// </summary>
        MethodRange mMethodRange;
        /// <summary>
        /// The single handler every request is forwarded to; it is not checked for null, so a null
        /// handler only fails when a request arrives.
        /// </summary>
        IReplicationHandler mReplicationHandler;
    }
}

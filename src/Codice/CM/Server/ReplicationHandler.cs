/*
 * Implements the server side of repository replication and is reached remotely through the
 * IReplicationHandler interface. Long-running work such as pull, push, fetch and import is handed
 * to the ReplicatorDaemon singleton, while lookups of ids, changesets, branch heads and sync
 * candidates go straight to DataQueryFactory. Most operations use the current call's transaction
 * Guid as the handle that later GetStatus, GetPackage, SendPackage, SetData and Finish calls refer
 * to. A few methods switch the call context to another organization or credentials to talk to a
 * remote handler, and they restore the saved context in a finally block. The sync helpers measure
 * elapsed milliseconds with Environment.TickCount and log them even when they return early or
 * throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Replication;
using Codice.LogWrapper;
using PlasticPipe.Client;

namespace Codice.CM.Server
{
    public class ReplicationHandler : MarshalByRefObject,
        IChain,
        IReplicationHandler,
        ICmService
    {
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it is not disconnected
        /// when a default lease expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IChain methods

        void IChain.Chain(
            object dst,
            string interfaceName)
        {
            // Only the first object chained for the IReplicationHandler interface is kept; later
            // calls, and calls for any other interface name, are ignored.
            if (interfaceName == "IReplicationHandler" && mChained == null)
            {
                mChained = (IReplicationHandler)dst;
            }
        }
        #endregion

        #region ICmService methods

        public void SetGarage(ServiceGarage garage) { }

        public void InitService()
        {
            // The flag makes a repeated InitService call return before registering the daemon as a
            // transaction resolver a second time.
            if (mbIsInitialized) return;
            mbIsInitialized = true;

            TransactionInterceptor.RegisterTransactionResolver(ReplicatorDaemon.Get());
        }

        public void ShutdownService() { }
        #endregion

        #region IReplicationHandler methods

        Guid IReplicationHandler.StartGetPackage(
            RepositoryInfo repInfo,
            Guid branch,
            Common.Replication.ReplicationParameters replicationParams)
        {
            // Counts a pull for the repository before any work is queued, so the count also covers
            // requests that later fail in GetBrIdFromGuid.
            ServerPartialUsage.AddPullOperation(repInfo.Id);

            // The current transaction Guid is the handle the caller later passes to GetStatus,
            // GetPackage or GetBigPackage and Cancel for this queued package.
            Guid result = CmCallContext.Current.GetCurrentTransaction();

            // An empty branch Guid becomes -1, and an unknown branch throws BR_NOT_FOUND, so
            // nothing is queued for a missing branch.
            long displayBrId = GetBrIdFromGuid(repInfo.Id, branch);

            ReplicatorDaemon.Get().QueueGetPackage(
                repInfo,
                displayBrId,
                replicationParams);

            return result;
        }

        Common.Replication.ReplicationStatus IReplicationHandler.GetStatus(
            Guid tr,
            Common.Replication.ReplicationStatus.RequestSource source)
        {
            return ReplicatorDaemon.Get().GetStatus(tr, source);
        }

        void IReplicationHandler.Cancel(Guid tr)
        {
            ReplicatorDaemon.Get().Cancel(tr);
        }

        byte[] IReplicationHandler.GetPackage(Guid tr, int offset, int size)
        {
            // Reads a chunk of the prepared package for transaction tr starting at offset; the
            // caller steps offset forward by the bytes received.
            return ReplicatorDaemon.Get().GetPackage(
                tr, offset, size);
        }

        byte[] IReplicationHandler.GetBigPackage(Guid tr, long offset, int size)
        {
            // Same as GetPackage, but the long offset allows package positions beyond the int
            // range.
            return ReplicatorDaemon.Get().GetPackage(
                tr, offset, size);
        }

        void IReplicationHandler.SendPackage(Guid tr, int offset, byte[] data)
        {
            // Refreshes the transaction keep-alive before each chunk is written, because a package
            // is uploaded as many separate calls that all share the one transaction.
            DataManagerFactory.Get().KeepTransactionAlive();

            Codice.CM.Server.Serialization.Replication.ServerPackageIO.
                WritePackageBytes(tr, offset, data);
        }

        void IReplicationHandler.SendBigPackage(Guid tr, long offset, byte[] data)
        {
            DataManagerFactory.Get().KeepTransactionAlive();

            // Long-offset variant of SendPackage; both overloads write through the same
            // ServerPackageIO call.
            Codice.CM.Server.Serialization.Replication.ServerPackageIO.
                WritePackageBytes(tr, offset, data);
        }

        Guid IReplicationHandler.StartImportPackage(RepId repId)
        {
            // Counts a push for the repository, then binds the current transaction to repId in the
            // daemon so later SendPackage and ImportPackage calls on that transaction resolve to
            // it.
            ServerPartialUsage.AddPushOperation(repId);

            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            ReplicatorDaemon.Get().RegisterTransatedRepId(
                repId, trId);

            return trId;
        }

        void IReplicationHandler.ImportPackage(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan)
        {
            // Uses the same transaction as StartImportPackage, so it must run inside that
            // transaction after the package bytes have been sent.
            Guid tr = CmCallContext.Current.GetCurrentTransaction();

            ReplicatorDaemon.Get().QueueImportPackage(
                repId,
                tr,
                translationMode,
                translationTable,
                new TimeSpan(timespan));
        }

        void IReplicationHandler.ReplicationSetObjectData(
            Guid tr,
            RepId repId,
            Codice.CM.Common.Serialization.DataPacket data,
            bool bCheckDataExists)
        {
            //If we are retrying the request means
            //we lost the connection with the client
            if (PlasticPipe.Server.CallLog.IsMethodRetry()) {
                // On a retried call the first attempt may already have stored part of the data, so
                // existence is always checked to avoid writing it twice.
                bCheckDataExists = true;
            }

            // With the file-system data layer the transaction is registered as pending to finish
            // before the data is handed to the daemon.
            if (Datalayer.IsFsDatalayer)
                Datalayer.RegisterTransactionPendingToFinish(tr);

            ReplicatorDaemon.Get().SetData(tr, repId, data, bCheckDataExists);
        }

        void IReplicationHandler.Finish(Guid tr)
        {
            // Completes the replication work tied to transaction tr in the daemon.
            ReplicatorDaemon.Get().Finish(tr);
        }

        Guid IReplicationHandler.GetObjectGuid(RepId repId, long objId)
        {
            // ObjectType.Unknown lets the lookup match an object of any type.
            return DataQueryFactory.Get().GetGuidFromObjectId(repId, objId,
                ObjectType.Unknown);
        }

        long IReplicationHandler.GetObjectId(RepId repId, Guid objGuid)
        {
            return DataQueryFactory.Get().GetObjectIdFromGuid(repId, objGuid,
                ObjectType.Unknown);
        }

        List<long> IReplicationHandler.
            GetObjectIdsFromSerializedGuids(
            RepId repId,
            Codice.CM.Common.Serialization.Replication.SerializedGuids guids)
        {
            // Unwraps the serialized Guid list and delegates to GetObjectIdsFromGuids.
            return ((IReplicationHandler)this).GetObjectIdsFromGuids(repId, guids.Data);
        }

        List<long> IReplicationHandler.GetObjectIdsFromGuids(
            RepId repId, List<Guid> guids)
        {
            // Empty input returns an empty list without touching the data layer.
            if (guids.Count == 0)
                return new List<long>(0);

            List<long> result = new List<long>(guids.Count);

            // A single Guid uses the direct lookup instead of building a mapping table.
            if (guids.Count == 1)
            {
                result.Add(DataQueryFactory.Get().GetObjectIdFromGuid(
                    repId, guids[0], ObjectType.Unknown));

                return result;
            }

            // Several Guids are resolved with one bulk table query; each result slot keeps the
            // position of its input Guid.
            Dictionary<Guid, long> mapping = DataQueryFactory.Get().GetGuidTable(
                repId, guids);

            foreach (Guid guid in guids)
            {
                long id;

                // A Guid missing from the table maps to -1, so [a, b, c] with b unknown gives
                // [id(a), -1, id(c)].
                if (!mapping.TryGetValue(guid, out id))
                    id = -1;

                result.Add(id);
            }

            return result;
        }

        ReplicatedBranchChangesets IReplicationHandler.GetChangesetsOnBranch(
            RepId repId,
            Guid brId)
        {
            // Asserts the branch Guid is not empty before the three queries run.
            CmAssert.AssertTrue(brId != Guid.Empty,
                "brId Guid can't be Guid.Empty");

            ReplicatedBranchChangesets result = new ReplicatedBranchChangesets();

            // The result combines three separate queries: the branch's changesets, the changeset
            // it starts from, and its merge links.
            result.ChangesetsOnBranch = DataQueryFactory.Get().
                GetReplicatedChangesetsOnBranch(repId, brId);

            result.ParentChangeset = DataQueryFactory.Get().
                GetParentChangesetForBranch(repId, brId);

            result.MergeLinks = DataQueryFactory.Get().
                GetMergeLinksOnBranch(repId, brId);

            return result;
        }

        ReplicatedChangesetInfo IReplicationHandler.ResolveChangeset(
            RepId repId,
            Guid csId)
        {
            CmAssert.AssertTrue(csId != Guid.Empty,
                "csId Guid can't be Guid.Empty");

            // Looks the Guid up as a changeset only; -1 means no changeset with this Guid exists
            // in the repository.
            long csObjId = DataQueryFactory.Get().
                GetObjectIdFromGuid(repId, csId, ObjectType.ChangeSet);

            if (csObjId == -1)
                return null;

            ChangesetInfo csInfo = DataQueryFactory.Get().
                FindChangesetByObjectId(repId, csObjId);

            // Null is returned both for an unknown Guid and for an id whose changeset info cannot
            // be found.
            if (csInfo == null)
                return null;

            // The parent is stored as a number, so it is converted back to a Guid; when no such
            // changeset is found the parent Guid is Guid.Empty.
            return ReplicatedChangesetInfoBuilder.Build(
                csInfo, ResolveChangesetGUIDById(repId, csInfo.ParentId));
        }

        Guid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Codice.CM.Common.Serialization.SerializedCredentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Maps the legacy boolean to FetchOptions.FetchAcls or FetchOptions.None and calls the
            // options overload.
            return ((IReplicationHandler)this).StartFetch(srcRepInfo, srcBranchInfo, dstRepId, srcAuth,
                bFetchAcLs ? FetchOptions.FetchAcls : FetchOptions.None, translationMode, translationTable);
        }

        Guid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Codice.CM.Common.Serialization.SerializedCredentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // A null source branch is allowed and skips the check; a non-null branch must carry a
            // real Guid.
            if (srcBranchInfo != null)
            {
                CmAssert.AssertTrue(srcBranchInfo.GUID != Guid.Empty,
                    "StartFetch: srcBranch Guid can't be Guid.Empty");
            }

            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            // Runs before queueing so that fetching into the same repository on this server rolls
            // back the transaction and throws instead of starting.
            CheckIsNotSameRep(srcRepInfo, dstRepId, trId);

            // Only srcAuth.Data is passed on, so srcAuth must not be null.
            ReplicatorDaemon.Get().QueueRemoteFetch(
                srcRepInfo,
                srcBranchInfo,
                dstRepId,
                srcAuth.Data,
                options,
                translationMode,
                translationTable);

            // The returned transaction Guid identifies the queued fetch for later status calls.
            return trId;
        }

        Guid IReplicationHandler.StartPush(
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Codice.CM.Common.Serialization.SerializedCredentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            if (srcBranchInfo != null)
            {
                CmAssert.AssertTrue(srcBranchInfo.GUID != Guid.Empty,
                    "StartPush: srcBranch Guid can't be Guid.Empty");
            }

            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            // Note the argument order: the remote destination info is compared against the local
            // source repository id.
            CheckIsNotSameRep(dstRepInfo, srcRepId, trId);

            // Queues the push with the destination credentials; bCheckConflicts and bFetchAcLs are
            // passed through unchanged.
            ReplicatorDaemon.Get().QueueRemotePush(
                srcRepId,
                srcBranchInfo,
                dstRepInfo,
                dstAuth.Data,
                bFetchAcLs,
                bCheckConflicts,
                translationMode,
                translationTable);

            return trId;
        }

        IList IReplicationHandler.GetReplicationSourcesForObjectsLongArray(
            RepId repId, Codice.CM.Common.Serialization.LongArray objIds)
        {
            // Unwraps the serialized long array and delegates to GetReplicationSourcesForObjects.
            return ((IReplicationHandler)this).GetReplicationSourcesForObjects(repId, objIds.Data);
        }

        IList IReplicationHandler.GetReplicationSourcesForObjects(
            RepId repId, IList iobjids)
        {
            return DataQueryFactory.Get().GetReplicationSourcesForObjects(repId, iobjids);
        }

        PendingChangesets IReplicationHandler.GetPendingChangesets(
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Codice.CM.Common.Serialization.SerializedCredentials dstAuth)
        {
            // The same branch Guid names the branch on both servers, so it is used for the local
            // query and the remote one.
            CmAssert.AssertTrue(srcBranch != Guid.Empty,
                "src Guid can't be Guid.Empty");

            ReplicatedChangesetInfo[] srcChangesets = DataQueryFactory.Get().
                GetReplicatedChangesetsOnBranch(srcRepId, srcBranch);

            ReplicatedChangesetInfo[] dstChangesets;

            // Saves the current context so it can be restored after talking to the destination
            // under its organization and credentials.
            CmCallContext currentCtx = CmCallContext.Current.Get();
            // The cloned context carries the destination server's organization and dstAuth.Data,
            // so the remote call is authenticated as the destination user.
            CmCallContext.Current.SetClonedCallContext(
                currentCtx,
                ServerOrganizationParser.GetOrganizationFromServer(dstRepInfo.Server),
                dstAuth.Data);

            try
            {
                // The lookup resolves to a local instance or a remote proxy depending on
                // dstRepInfo.Server.
                IReplicationHandler remoteRepHandler = (IReplicationHandler)
                    ServiceLocator.GetServiceLocallyOrRemotely(dstRepInfo.Server,
                        typeof(IReplicationHandler),
                        "ReplicationHandler",
                        null);

                dstChangesets = remoteRepHandler.GetChangesetsOnBranch(
                    dstRepInfo.Id, srcBranch).ChangesetsOnBranch;
            }
            finally
            {
                // Restored in finally so a failing remote call does not leave the thread with the
                // destination's organization and credentials.
                CmCallContext.Current.Set(currentCtx);
            }

            // Compares the source and destination changeset lists to work out which changesets are
            // pending.
            return PackageChangesetsCalculator.
                CalculatePendingChangesets(srcChangesets, dstChangesets);
        }

        IList IReplicationHandler.GetPushedFileRevisions(Guid tr)
        {
            return ReplicatorDaemon.Get().GetPushedFileRevisions(tr);
        }

        int IReplicationHandler.KeepTransactionAlive()
        {
            // Raises the transaction timeout for a long operation and returns the previous value;
            // the caller passes it back to RestoreTransactionAlive afterwards.
            int result = DataManagerFactory.Get().SetLongTransactionKeepAlive();

            DataManagerFactory.Get().KeepTransactionAlive();

            return result;
        }

        void IReplicationHandler.RestoreTransactionAlive(int originalTrTimeOut)
        {
            // Puts back the timeout returned by an earlier KeepTransactionAlive call.
            DataManagerFactory.Get().RestoreTransactionKeepAlive(originalTrTimeOut);
        }

        Codice.CM.Common.Serialization.Replication.SerializedBranchesHeads IReplicationHandler.GetBranchesHeads(
            RepId repId,
            Common.Replication.BranchesFilter filter)
        {
            int tickCount = Environment.TickCount;

            try
            {
                IList<BranchHead> branchesHeads = null;

                // A missing filter or an empty include list means every branch head of the
                // repository is read.
                if (filter == null || filter.IncludedBranches == null ||
                    filter.IncludedBranches.Count == 0)
                {
                    branchesHeads = DataQueryFactory.Get().GetBranchesHead(repId);
                }
                else
                {
                    branchesHeads = DataQueryFactory.Get().
                        GetBranchesHead(repId, filter.IncludedBranches);
                }

                if (branchesHeads == null)
                    return null;

                // Exclusion is skipped when there are no heads or nothing to exclude, and the list
                // is wrapped as it is.
                if (branchesHeads.Count == 0 || filter == null ||
                    filter.ExcludedBranches == null ||
                    filter.ExcludedBranches.Count == 0)
                {
                    return new Codice.CM.Common.Serialization.Replication.
                        SerializedBranchesHeads (branchesHeads);
                }

                // Walks backwards so that RemoveAt does not shift the indexes still to be visited.
                for (int i = branchesHeads.Count - 1; i >= 0; i--)
                {
                    BranchHead head = branchesHeads[i];

                    foreach (Guid excludedBranch in filter.ExcludedBranches)
                    {
                        if (head.Branch == excludedBranch)
                            branchesHeads.RemoveAt(i);
                    }
                }

                if (branchesHeads == null)
                    return null;

                return new Codice.CM.Common.Serialization.Replication.
                    SerializedBranchesHeads (branchesHeads);
            }
            finally
            {
                // Runs in finally, so the elapsed time is logged on every exit, including the
                // early returns.
                mLog.DebugFormat("GetBranchesHeads time {0} ms", Environment.TickCount - tickCount);
            }
        }

        Codice.CM.Common.Serialization.Replication.SerializedGuids IReplicationHandler.GetExistingCsets(
            RepId repId,
            Codice.CM.Common.Serialization.Replication.SerializedGuids csGuids)
        {
            int tickCount = Environment.TickCount;

            try
            {
                // A null request gives a null reply rather than an empty list.
                if (csGuids == null)
                    return null;

                // The Guids are copied into a new list before the query.
                List<Guid> retval = DataQueryFactory.Get().
                    GetExistingCsets(repId, new List<Guid>(csGuids.Data));

                if (retval == null)
                    return null;

                return new Codice.CM.Common.Serialization.Replication.
                    SerializedGuids(retval);
            }
            finally
            {
                mLog.DebugFormat("FilterNonExistingCsets time {0} ms", Environment.TickCount - tickCount);
            }
        }

        Codice.CM.Common.Serialization.Replication.SerializedBranchesCandidates IReplicationHandler.GetBranchesCandidates(
            RepId repId,
            Codice.CM.Common.Serialization.Replication.SerializedGuids serializedBranches,
            Guid excludedReplicationSource)
        {
            int tickCount = Environment.TickCount;

            try
            {
                if (serializedBranches == null)
                    return null;

                List<BranchCandidates> res = DataQueryFactory.Get().GetBranchesCandidates(repId,
                    new List<Guid>(serializedBranches.Data),
                    excludedReplicationSource);

                if (res == null)
                    return null;

                return new Codice.CM.Common.Serialization.Replication.SerializedBranchesCandidates (res);
            }
            finally
            {
                mLog.DebugFormat("GetBranchesCandidates time {0} ms", Environment.TickCount - tickCount);
            }
        }

        Codice.CM.Common.Serialization.Replication.SerializedBranchesCandidates IReplicationHandler.FilterBranchesCandidates(
            RepId repId,
            Codice.CM.Common.Serialization.Replication.SerializedBranchesCandidates serializedBranchesCandidates)
        {
            int tickCount = Environment.TickCount;

            try
            {
                if (serializedBranchesCandidates == null)
                    return null;

                IList<BranchCandidates> branchesCandidates = serializedBranchesCandidates.Data;

                // Null or empty candidates give null, but when every branch is filtered out the
                // reply is an empty serialized list.
                if (branchesCandidates == null ||
                    branchesCandidates.Count == 0)
                    return null;

                List<BranchCandidates> res = new List<BranchCandidates>();

                foreach (BranchCandidates branchCandidate in branchesCandidates)
                {
                    // Branches without changesets are skipped, and so are branches whose
                    // changesets all exist already.
                    if (branchCandidate.Changesets == null)
                        continue;

                    List<Guid> filteredCsets = GetMissingCsets(repId, new List<Guid>(branchCandidate.Changesets));

                    if (filteredCsets.Count == 0)
                        continue;

                    // A new candidate holds only the missing changesets, so the caller's input
                    // object stays unchanged.
                    BranchCandidates br = new BranchCandidates();

                    br.Branch = branchCandidate.Branch;
                    br.Changesets = filteredCsets;

                    res.Add(br);
                }

                if (res == null)
                    return null;

                return new Codice.CM.Common.Serialization.Replication.
                    SerializedBranchesCandidates (res);
            }
            finally
            {
                mLog.DebugFormat("FilterBranchesCandidates time {0} ms", Environment.TickCount - tickCount);
            }
        }

        Codice.CM.Common.Serialization.Replication.SerializedSyncNewObjectsInfoResponse IReplicationHandler.GetNewObjectsInfo(
            RepId repId,
            Codice.CM.Common.Serialization.Replication.SerializedSyncNewObjectsInfoRequest serializedRequest)
        {
            int tickCount = Environment.TickCount;

            try
            {
                if (serializedRequest == null || serializedRequest.Data == null)
                    return null;

                SyncNewObjectsInfoRequest request = serializedRequest.Data;

                // Existing branches come first and new branches after them, so positions in the
                // combined list tell the two groups apart.
                List<Guid> branchesToCheck = request.Branches == null ?
                    new List<Guid>() :
                    new List<Guid>(request.Branches);

                if(request.NewBranches != null && request.NewBranches.Count > 0)
                    branchesToCheck.AddRange (request.NewBranches);

                // The code reads the results by position, so it expects one entry per Guid in
                // branchesToCheck, in the same order.
                IList<ServerSyncBranchInfo> branchesInfo = DataQueryFactory.Get ().
                    GetSyncBranches (repId, branchesToCheck);

                if (branchesInfo == null)
                    return null;

                SyncNewObjectsInfoResponse response = new SyncNewObjectsInfoResponse();

                // Example: 3 existing and 2 new branches give 5 entries; entries 0 to 2 go into
                // Branches and entries 3 and 4 into NewBranches.
                int numExistingBranches = request.Branches == null ? 0 : request.Branches.Count;

                if (numExistingBranches > 0)
                {
                    response.Branches = new List<SyncBranchInfo>();

                    for (int i = 0; i < numExistingBranches; i++)
                    {
                        SyncBranchInfo branchInfo = branchesInfo[i];

                        // Null entries for existing branches are dropped, and a list left empty is
                        // set to null.
                        if (branchInfo != null)
                            response.Branches.Add(branchInfo);
                    }

                    if (response.Branches.Count == 0)
                        response.Branches = null;
                }

                if (numExistingBranches != branchesInfo.Count)
                {
                    List<ServerSyncBranchInfo> newBranchesInfo = new List<ServerSyncBranchInfo>();

                    for (int i = numExistingBranches; i < branchesInfo.Count; i++)
                        newBranchesInfo.Add (branchesInfo[i]);

                    // Only the trailing entries for new branches get the extra new-branch
                    // information.
                    response.NewBranches = DataQueryFactory.Get().
                        GetNewSyncBranchesInfo (repId, newBranchesInfo);

                    if (response.NewBranches.Count == 0)
                        response.NewBranches = null;
                }

                // When neither group has anything to report the reply is null, not an empty
                // response.
                if (response.Branches == null && response.NewBranches == null)
                    return null;

                return new Codice.CM.Common.Serialization.Replication.
                    SerializedSyncNewObjectsInfoResponse (response);
            }
            finally
            {
                mLog.DebugFormat("GetNewObjectsInfo time {0} ms", Environment.TickCount - tickCount);
            }
        }

        Codice.CM.Common.Serialization.Replication.SerializedReplicationSyncStatus IReplicationHandler.GetReplicationSyncStatus(
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            Common.Replication.BranchesFilter filter)
        {
            int tickCount = Environment.TickCount;

            try
            {
                // The local side of the comparison is served by this handler for repInfo.
                ReplicationSyncProvider localProvider = new ReplicationSyncProvider(
                    repInfo, this);

                var buildPlasticServer=ServiceLocator.GetBuildPlasticServer();
                var remotePlasticServer=buildPlasticServer.FromString(remoteRepInfo.Server);
                // For a cloud remote the organization's region is resolved first, so an unknown
                // region fails with CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION before any sync
                // work starts.
                if (remotePlasticServer.IsCloud)
                {
                    CloudOrganizationRegion cloudOrganizationRegion;

                    if (!ServiceLocator.TryGetOrganizationRegion(
                        remotePlasticServer,
                        remoteAuth.User,
                        out cloudOrganizationRegion))
                    {
                        // The message uses the region lookup's Error, which is read only when the
                        // lookup fails.
                        throw new CmException(
                            "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                            remotePlasticServer.Organization,
                            cloudOrganizationRegion.Error.Message);
                    }
                }

                ReplicationSyncProvider remoteProvider = GetRemoteProvider(remoteRepInfo, remoteAuth);

                ReplicationSynchronizer synchronizer = new ReplicationSynchronizer(
                    localProvider, remoteProvider);

                // The synchronizer compares the two providers and applies the optional branch
                // filter.
                Codice.CM.Common.Replication.ReplicationSyncStatus status = synchronizer.GetSynchronizationStatus(
                filter);

                if (status == null)
                    return null;

                return new Codice.CM.Common.Serialization.Replication.
                    SerializedReplicationSyncStatus (status);
            }
            finally
            {
                mLog.DebugFormat("GetReplicationSyncStatus time {0} ms", Environment.TickCount - tickCount);
            }
        }

        Codice.CM.Common.Serialization.Replication.PushedFileList IReplicationHandler.GetPushedFiles(
            Guid trId)
        {
            IList<PushedFile> pushedFiles = ReplicatorDaemon.Get().GetPushedFiles(trId);

            // A null list from the daemon becomes a null reply instead of an empty PushedFileList.
            if (pushedFiles == null)
                return null;

            return new Codice.CM.Common.Serialization.Replication.
                PushedFileList(pushedFiles);
        }

        void IReplicationHandler.ContactServer(string server)
        {
            // This is just to establish a connection to a server
            if (string.IsNullOrEmpty(server))
                {
                // An empty server name returns at once; the nested remote call below relies on
                // this to stop after one hop.
                return;
                }

            var buildPlasticServer=ServiceLocator.GetBuildPlasticServer();
            var plasticServer=buildPlasticServer.FromString(server);
            // Saves the caller's organization so it can be put back once the remote call is done.
            string organization = CmCallContext.Current.GetOrganization();

            // The remote service is resolved under the target server's organization.
            CmCallContext.Current.SetOrganization(plasticServer.Organization);

            try
            {
                IReplicationHandler replicationHandler = (IReplicationHandler)ServiceLocator.
                GetRemoteService(plasticServer, typeof(IReplicationHandler), "ReplicationHandler");
                // The empty argument makes the call return as soon as it arrives, so it only opens
                // the connection.
                replicationHandler.ContactServer(String.Empty);
            }
            finally
            {
                // Restored in finally so a failed connection does not leave the target's
                // organization on the context.
                CmCallContext.Current.SetOrganization(organization);
            }
        }
        #endregion

        ReplicationSyncProvider GetRemoteProvider(
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth)
        {
            // A remote repository hosted on this same server is read through a local provider
            // backed by this handler; any other server goes through RemoteReplicationSyncProvider
            // with the given credentials.
            if (ServerLocator.Get().IsSameServer(remoteRepInfo.Server))
            {
                return new ReplicationSyncProvider(
                    remoteRepInfo, this);
            }

            return new RemoteReplicationSyncProvider(
                remoteRepInfo, remoteAuth);
        }

        List<Guid> GetMissingCsets(
            RepId repId,
            List<Guid> csets)
        {
            // Expects the existing Guids to come back in the same relative order as csets, which
            // lets one forward pass split them out.
            List<Guid> existingCsets = DataQueryFactory.Get().
                GetExistingCsets(repId, csets);

            // All are missing
            if (existingCsets.Count == 0)
                return csets;

            // Equal counts mean every Guid exists, so an empty list is returned without the walk.
            if (existingCsets.Count == csets.Count)
                return new List<Guid>();

            List<Guid> retval = new List<Guid>();

            int pos = 0;
            foreach (Guid csetGuid in csets)
            {
                // Example: csets [a, b, c, d] with existing [b, d]: a is kept, b advances pos, c
                // is kept, d advances pos, giving [a, c].
                if (pos < existingCsets.Count &&
                    csetGuid == existingCsets[pos])
                {
                    pos++;
                    continue;
                }

                retval.Add(csetGuid);
            }

            return retval;
        }

        Guid ResolveChangesetGUIDById(RepId repId, long csId)
        {
            // csId is treated as a changeset number, not an object id; an unknown number gives
            // Guid.Empty.
            ChangesetInfo changesetInfo = DataQueryFactory.Get().
                FindChangesetByNumber(repId, csId);

            if (changesetInfo == null)
                return Guid.Empty;

            return changesetInfo.GUID;
        }

        void CheckIsNotSameRep(RepositoryInfo repInfo, RepId repId, Guid trId)
        {
            // Repositories on different servers can never be the same, so the check only applies
            // when repInfo is on this server.
            if (!ServerSettings.Get().IsSameServer(repInfo.Server))
                return;

            IRepositoryHandler repositoryHandler = (IRepositoryHandler)(ServiceGarage.Get().
                FindService("RepositoryHandler"));

            RepositoryInfo repInfoLocal = repositoryHandler.GetRepositoryInfo(repId);

            // On the same server the repositories are compared by name only.
            if (repInfo.Name == repInfoLocal.Name)
            {
                // The transaction is rolled back before throwing so that nothing started under it
                // is left open.
                TransactionManager.Get().Explicit.Rollback(trId);
                throw new CmException("ERROR_CANT_REPLICATE_SAME_REPOSITORY");
            }
        }

        long GetBrIdFromGuid(RepId srcRepId, Guid srcBranch)
        {
            // An empty Guid means no branch was given and maps to -1 without a query.
            if (srcBranch == Guid.Empty)
                return -1;

            long displayBrId = DataQueryFactory.Get().GetObjectIdFromGuid(
                    srcRepId,
                    srcBranch,
                    ObjectType.Branch);

            // A given but unknown branch Guid throws BR_NOT_FOUND with the Guid in the message.
            if (displayBrId == -1)
            {
                throw new CmException("BR_NOT_FOUND",
                    string.Format("Guid: {0}", srcBranch));
            }

            return displayBrId;
        }

        /// <summary>
        /// Set by InitService so that a later call skips registering the resolver again.
        /// </summary>
        bool mbIsInitialized = false;
        /// <summary>
        /// Set once by IChain.Chain with the first IReplicationHandler it receives.
        /// </summary>
        private IReplicationHandler mChained = null;
        /// <summary>
        /// Shared by all instances; the sync helpers write their timing lines to it at debug level.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

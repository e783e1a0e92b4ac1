/*
 * Chooses and stores new branch heads in the destination repository once a replication has written
 * its changesets. Callers first register each source branch with AddExistingBranch and each
 * replicated changeset with AddCompletedChangesetInBranch, which fill the dictionaries at the end
 * of the class; UpdateBranchHeads then reads them. For every registered source branch that
 * received changesets, the current destination head is loaded and a source head is picked only
 * when the destination head is a parent of it. Parentage is checked first in a graph built from
 * the replicated changesets and merge links, and then in a graph of the branch as stored in the
 * destination.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class HeadsPusher : ISourceChangesetIdToGuidResolver
    {
        internal HeadsPusher(
            RepId repId,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator)
        {
            mRepId = repId;
            mObjectTranslator = objTranslator;
            mCsetTranslator = csetTranslator;
        }

        public Guid GetGuidFromSourceObjectId(long srcObjId)
        {
            return mCsetTranslator.GetGuidFromSourceObjectId(srcObjId);
        }

        /// <summary>
        /// Groups the changeset under its source branch id, creating the list on first use, and
        /// records the GUID of its parent, or Guid.Empty when the parent has no translated object.
        /// A referenceDstId of -1 means there is no mapping to store; any other value is added with
        /// Dictionary.Add, so registering the same value twice throws.
        /// </summary>
        internal void AddCompletedChangesetInBranch(ChangesetInfo csInfo, long referenceDstId)
        {
            List<ReplicatedChangesetInfo> changesets;
            if (!mCompleteChangesetsInBranch.TryGetValue(
                    csInfo.BranchId, out changesets))
            {
                changesets = new List<ReplicatedChangesetInfo>();
                mCompleteChangesetsInBranch.Add(
                    csInfo.BranchId, changesets);
            }

            ReplicatedObjectInfoPusher parentCsetObj = mObjectTranslator.GetSrcObj(
                csInfo.ParentId);
            Guid parentCsetGuid = PusherObjectOperator.IsNull(ref parentCsetObj) ?
                Guid.Empty : parentCsetObj.GUID;
            if (referenceDstId != -1)
            {
                mReferenceIdMappings.Add(referenceDstId, csInfo.GUID);
            }

            changesets.Add(ReplicatedChangesetInfoBuilder.Build(csInfo, parentCsetGuid));
        }

        internal void AddExistingBranch(BranchInfo brInfo)
        {
            // Uses the indexer, so registering the same source id again replaces the earlier
            // BranchInfo instead of throwing.
            mExistingSrcBranches[brInfo.Id] = brInfo;
        }

        /// <summary>
        /// Skipping branches with no completed changesets is what later lets GetConnectedSrcHead
        /// and GetDestinationChangesets index mCompleteChangesetsInBranch without a lookup check.
        /// </summary>
        internal void UpdateBranchHeads(List<ReplicatedMergeLink> mergeLinks)
        {
            foreach (long brId in mExistingSrcBranches.Keys)
            {
                if (!mCompleteChangesetsInBranch.ContainsKey(brId))
                    continue;

                UpdateBranchHead(brId, mergeLinks);
            }
        }

        void UpdateBranchHead(long srcBrId, List<ReplicatedMergeLink> mergeLinks)
        {
            mLog.InfoFormat(
                "Going to update the head of the branch with source brId = {0}",
                srcBrId);

            BranchInfo dstBranch = GetDestinationBranch(srcBrId);

            if (dstBranch == null)
            {
                mLog.ErrorFormat(
                    "The branch head of branch {0} cannot be updated, because the branch doesn't exist",
                    srcBrId);
                return;
            }

            // A Changeset value of -1 means the destination branch has no head, and
            // FindChangesetWithGuidByNumber returns null for it.
            ChangesetInfo dstHeadCset = FindChangesetWithGuidByNumber(
                dstBranch.Changeset);

            if (dstHeadCset == null)
            {
                SetNewBranchHead(dstBranch, srcBrId);
                return;
            }

            // Caches the destination id under the head's GUID in the changeset translator; an
            // empty GUID is not cached.
            if (dstHeadCset.GUID != Guid.Empty)
                mCsetTranslator.CacheDstCsetId(
                    dstHeadCset.GUID,
                    dstHeadCset.ChangesetId);

            UpdateBranchHead(dstBranch, dstHeadCset, srcBrId, mergeLinks);
        }

        /// <summary>
        /// Maps the source branch id to its translated object and loads the destination branch by
        /// that object's id. It returns null only when there is no translated object, and it copies
        /// the GUID from that object.
        /// </summary>
        BranchInfo GetDestinationBranch(long srcBrId)
        {
            ReplicatedObjectInfoPusher branchObject = mObjectTranslator.GetSrcObj(srcBrId);

            if (PusherObjectOperator.IsNull(ref branchObject))
                return null;

            BranchInfo result = DataQueryFactory.Get().GetBranchInfo(
                mRepId, branchObject.ObjectId);
            result.GUID = branchObject.GUID;
            return result;
        }

        /// <summary>
        /// Used when the destination branch has no head changeset. The source head is adopted
        /// without any parentage check, but only if its GUID can be resolved.
        /// </summary>
        void SetNewBranchHead(BranchInfo dstBr, long srcBrId)
        {
            mLog.InfoFormat(
                "The branch does not have a current head in destination (changesetid = {0})",
                dstBr.Changeset);

            Guid headGuid = GetHeadGuidFromSourceBrId(srcBrId);
            if (headGuid == Guid.Empty)
            {
                mLog.WarnFormat(
                    "It could not update the branch head because the source head does not exist in dst.");
                return;
            }

            UpdateBranchHead(dstBr.Id, headGuid);
        }

        void UpdateBranchHead(
            BranchInfo dstBr,
            ChangesetInfo dstHeadCset,
            long srcBrId,
            IList<ReplicatedMergeLink> mergeLinks)
        {
            Guid headToUpdate = GetConnectedSrcHead(
                dstBr.GUID, dstHeadCset, srcBrId, mergeLinks);

            if (headToUpdate == Guid.Empty)
                return;

            UpdateBranchHead(dstBr.Id, headToUpdate);
        }

        /// <summary>
        /// Picks the head in this order: first the source branch's own head, if the destination
        /// head is its parent in the replicated graph or else in the destination graph. Next come
        /// the other heads found in the replicated data, checked the same two ways. It returns
        /// Guid.Empty when none is connected, so the head is left unchanged. The destination graph
        /// costs store queries, so it is built at most once per call and reused by the
        /// null-coalescing step further down.
        /// </summary>
        Guid GetConnectedSrcHead(
            Guid dstBrGuid,
            ChangesetInfo dstHeadCset,
            long srcBrId,
            IList<ReplicatedMergeLink> mergeLinks)
        {
            List<ReplicatedChangesetInfo> replicatedCsets = mCompleteChangesetsInBranch[
            srcBrId];
            Guid srcBrHead = GetHeadGuidFromSourceBrId(srcBrId);

            var replicatedData = ReplicationConnectionsData.Build(
                dstHeadCset, replicatedCsets, mergeLinks, this);
            ConnectedRevisions<Guid> replicatedConnectedRevs = GetReplicatedConnectedRevisions(
                replicatedData);

            ConnectedRevisions<Guid> destinationConnectedRevs = null;

            if (srcBrHead != Guid.Empty)
            {
                if (replicatedConnectedRevs.IsChangesetParentOf(
                        dstHeadCset.GUID, srcBrHead, false))
                {
                    return srcBrHead;
                }

                destinationConnectedRevs = GetDestinationConnectedRevisions(
                    srcBrId, dstBrGuid);

                if (destinationConnectedRevs.IsChangesetParentOf(
                    dstHeadCset.GUID, srcBrHead, false))
                {
                    return srcBrHead;
                }
            }

            // The source branch head is taken out of the candidates because both graphs have
            // already rejected it.
            IList<Guid> possibleHeads = GetAlternativeSourceHeads(
                replicatedData, srcBrHead);

            if (possibleHeads.Count == 0)
                return Guid.Empty;

            Guid connectedHeadFromReplication = GetConnectedHead(
                dstHeadCset, possibleHeads, replicatedConnectedRevs);

            if (connectedHeadFromReplication != Guid.Empty)
                return connectedHeadFromReplication;

            var dstConnectedRevisions = destinationConnectedRevs ??
                                        GetDestinationConnectedRevisions(
                                           srcBrId, dstBrGuid);

            Guid connectedHeadFromDestination = GetConnectedHead(
                dstHeadCset, possibleHeads, dstConnectedRevisions);

            return connectedHeadFromDestination;
        }

        IList<Guid> GetAlternativeSourceHeads(
            ReplicationConnectionsData replicatedData, Guid brHead)
        {
            // The candidates come from HeadSearcher. If brHead is Guid.Empty or not in the list,
            // Remove does nothing.
            var headSearcher = new HeadSearcher(replicatedData);
            var result = headSearcher.GetHeads();
            result.Remove(brHead);
            return result;
        }

        /// <summary>
        /// Builds a ConnectedRevisions graph from the changesets and merge links stored on the
        /// destination branch. It uses the same provider type as the replicated graph, so the two
        /// answers can be compared.
        /// </summary>
        ConnectedRevisions<Guid> GetDestinationConnectedRevisions(
            long srcBrId,
            Guid dstBrGuid)
        {
            var dstCsets = GetDestinationChangesets(srcBrId, dstBrGuid);

            ReplicationConnectionsData dstReplicationConnectionsData =
                ReplicationConnectionsData.Build(
                    dstCsets,
                    DataQueryFactory.Get().GetMergeLinksOnBranch(mRepId, dstBrGuid));

            var dstChangesetsProvider = new ConnectedRevisionsReplicationProvider(
               dstReplicationConnectionsData);
            return new ConnectedRevisions<Guid>(dstChangesetsProvider);
        }

        IList<ReplicatedChangesetInfo> GetDestinationChangesets(
            long srcBrId, Guid dstBrGuid)
        {
            ReplicatedChangesetInfo[] dstCsets =
                DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(
                    mRepId, dstBrGuid);

            // Only the filesystem datalayer has its list completed by ChangesetsOnBranchFiller,
            // which is given this branch's replicated changesets and the reference id to GUID
            // mappings. Other datalayers return the query result unchanged.
            if (!Datalayer.IsFsDatalayer)
                return dstCsets;

            return ChangesetsOnBranchFiller.CalculateChangesetsOnBranch(
                dstCsets,
                mCompleteChangesetsInBranch[srcBrId],
                mReferenceIdMappings);
        }

        ConnectedRevisions<Guid> GetReplicatedConnectedRevisions(
            ReplicationConnectionsData replicatedData)
        {
            var replicationProvider = new ConnectedRevisionsReplicationProvider(
                replicatedData);

            var replicatedConnectedRevisions = new ConnectedRevisions<Guid>(
                replicationProvider);
            return replicatedConnectedRevisions;
        }

        /// <summary>
        /// Keeps every candidate that has the destination head as a parent and returns the last one
        /// in candidate order. For example, with candidates [A, B, C] where only A and C pass, the
        /// result is C.
        /// </summary>
        Guid GetConnectedHead(
            ChangesetInfo dstHeadCset, IList<Guid> srcHeads,
            ConnectedRevisions<Guid> connected)
        {
            List<Guid> connectedRevs = new List<Guid>();
            foreach (Guid srcHead in srcHeads)
            {
                if (connected.IsChangesetParentOf(
                        dstHeadCset.GUID, srcHead, false))
                {
                    connectedRevs.Add(srcHead);
                }
            }

            if (connectedRevs.Count == 0)
                return Guid.Empty;

            return connectedRevs[connectedRevs.Count - 1];
        }

        /// <summary>
        /// Translates the source head GUID to its destination changeset id through the changeset
        /// translator and writes that id as the branch head.
        /// </summary>
        void UpdateBranchHead(long brId, Guid srcHead)
        {
            long csetId = mCsetTranslator.GetDestinationChangesetIdFromGuid(
                    srcHead);
            mLog.InfoFormat(
                "It will set the branch head with the source one (changesetid = {0})",
                csetId);

            DataStoreFactory.Get().UpdateBranchHead(
                mRepId,
                brId,
                csetId);
        }

        /// <summary>
        /// Resolves the source branch's head changeset to a GUID. The changeset translator is tried
        /// first, then the object translator. The result is Guid.Empty when the branch was never
        /// registered or neither translator knows the changeset.
        /// </summary>
        Guid GetHeadGuidFromSourceBrId(long srcBrId)
        {
            BranchInfo srcBranch = GetSourceBranchFromSourceBrId(srcBrId);
            if (srcBranch == null)
                return Guid.Empty;

            Guid guid = this.mCsetTranslator.GetGuidFromSourceObjectId(
                 srcBranch.Changeset);

            if (guid != Guid.Empty)
                return guid;

            ReplicatedObjectInfoPusher cset = this.mObjectTranslator.GetSrcObj(
                srcBranch.Changeset);
            if (PusherObjectOperator.IsNull(ref cset))
                return Guid.Empty;

            return cset.GUID;
        }

        /// <summary>
        /// Returns null for -1 or for a number with no changeset. Otherwise the GUID is filled in
        /// with a second query, because GetConnectedSrcHead compares changesets by GUID.
        /// </summary>
        ChangesetInfo FindChangesetWithGuidByNumber(long csetId)
        {
            if (csetId == -1)
                return null;

            ChangesetInfo csetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                mRepId, csetId);

            if (csetInfo == null)
                return null;

            csetInfo.GUID = DataQueryFactory.Get().GetGuidFromObjectId(
                mRepId, csetInfo.Id, ObjectType.ChangeSet);

            return csetInfo;
        }

        BranchInfo GetSourceBranchFromSourceBrId(long srcBrId)
        {
            BranchInfo srcBranch;
            if (!mExistingSrcBranches.TryGetValue(
                    srcBrId, out srcBranch))
            {
                mLog.DebugFormat(
                    "The branch with source brId = {0} was not found",
                    srcBrId);
                return null;
            }

            mLog.DebugFormat(
                "Going to resolve the cs:{0} for the source brId = {1}",
                srcBranch.Changeset,
                srcBrId);

            return srcBranch;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");

        RepId mRepId;
        ObjectTranslator mObjectTranslator;
        ChangesetTranslator mCsetTranslator;

        /// <summary>
        /// Keyed by source branch id and filled by AddExistingBranch.
        /// </summary>
        Dictionary<long, BranchInfo> mExistingSrcBranches =
            new Dictionary<long, BranchInfo>();

        /// <summary>
        /// Keyed by source branch id; each list keeps the order in which
        /// AddCompletedChangesetInBranch was called.
        /// </summary>
        Dictionary<long, List<ReplicatedChangesetInfo>> mCompleteChangesetsInBranch =
            new Dictionary<long, List<ReplicatedChangesetInfo>>();

        /// <summary>
        /// Maps a reference destination id to the GUID of the replicated changeset; it is read only
        /// on the filesystem datalayer path.
        /// </summary>
        Dictionary<long, Guid> mReferenceIdMappings =
            new Dictionary<long, Guid>();
    }
}

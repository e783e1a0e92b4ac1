/*
 * Collects what must be pushed as tree revisions are read. It keeps a replication record per
 * revision in a dictionary shared with the caller, plus sets of the branch, item and changeset ids
 * those revisions use and of parent or referenced revision ids still to be checked.
 * ProcessRevision and NotifyNewReadTree also report running counts to the progress object.
 * Afterwards the sets are exposed as key collections, except RevisionBranchIds, which returns the
 * live dictionary.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal class TreesReplicator : ITreeRevisionsReplicator
    {
        internal uint ReadRevsCount { get { return mRevsCount; } }
        internal ICollection<long> RevisionItemIds { get { return mRevisionItemIds.Keys; } }
        internal Dictionary<long, object> RevisionBranchIds { get { return mRevisionBranchIds; } }
        internal ICollection<long> RevisionIdsToCheck { get { return mRevisionIdsToCheck.Keys; } }
        internal ICollection<long> ReferencedChangesets { get { return mReferencedChangesets.Keys; } }

        internal TreesReplicator(
            RepId repId,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ReplicatorProgress progress)
        {
            mReplicatedObjects = replicatedObjects;
            mProgress = progress;
        }

        void ITreeRevisionsReplicator.ProcessRevision(RevisionInfo revInfo)
        {
            // The counter is pre-incremented, so the first revision reports 1.
            mProgress.Set(++mRevsCount);

            ReplicatedObjectInfoPusher replicatedObjectInfo = new ReplicatedObjectInfoPusher();
            replicatedObjectInfo.ObjectId = revInfo.Id;
            replicatedObjectInfo.aclId = revInfo.FIdAcl;
            replicatedObjectInfo.seidId = revInfo.FIdOwner;
            replicatedObjectInfo.bIsReference = false;

            // An empty GUID leaves the record's GUID unassigned.
            if (revInfo.GUID != Guid.Empty)
                replicatedObjectInfo.GUID = revInfo.GUID;

            AddReplicatedRevision(replicatedObjectInfo);
            mReferencedChangesets[revInfo.Changeset] = null;

            mRevisionBranchIds[revInfo.BranchId] = null;
            mRevisionItemIds[revInfo.ItemId] = null;

            // Only the revisions recorded so far are consulted, so a parent processed after its
            // child stays in mRevisionIdsToCheck. A ParentId of -1 is never recorded.
            if (revInfo.ParentId == -1
                || mReplicatedObjects.ContainsKey(revInfo.ParentId))
                return;

            // This parent might be already included, let's filter it
            mRevisionIdsToCheck[revInfo.ParentId] = null;
        }

        /// <summary>
        /// Every referenced id is queued for checking, without the filter that ProcessRevision
        /// applies.
        /// </summary>
        void ITreeRevisionsReplicator.ProcessRevisionReference(long revId)
        {
            mRevisionIdsToCheck[revId] = null;
        }

        /// <summary>
        /// Returns the same dictionary that was passed to the constructor.
        /// </summary>
        Dictionary<long, ReplicatedObjectInfoPusher> ITreeRevisionsReplicator.GetReplicatedRevisions()
        {
            return mReplicatedObjects;
        }

        void ITreeRevisionsReplicator.NotifyNewReadTree()
        {
            mProgress.Set(++mReadTrees);
        }

        /// <summary>
        /// The first record for an object id wins, and later ones are dropped.
        /// </summary>
        void AddReplicatedRevision(ReplicatedObjectInfoPusher replicated)
        {
            if (mReplicatedObjects.ContainsKey(replicated.ObjectId))
                return;

            mReplicatedObjects.Add(replicated.ObjectId, replicated);
        }

        /// <summary>
        /// These dictionaries are used as sets whose values are null.
        /// </summary>
        Dictionary<long, object> mRevisionBranchIds =
            new Dictionary<long, object>();

        Dictionary<long, object> mRevisionItemIds =
            new Dictionary<long, object>();

        Dictionary<long, object> mReferencedChangesets =
            new Dictionary<long, object>();

        Dictionary<long, object> mRevisionIdsToCheck =
            new Dictionary<long, object>();

        uint mRevsCount = 0;
        long mReadTrees = 0;

        Dictionary<long, ReplicatedObjectInfoPusher> mReplicatedObjects;
        ReplicatorProgress mProgress;
    }
}

/*
 * Compares the source and destination changeset lists of a replication by GUID. Missing changesets
 * come from building a tree of the source changesets, walking it to find the last node shared with
 * the destination, then collecting every node below it that the destination lacks. Pending
 * changesets are the two set differences sorted by timestamp, and push checks require one head on
 * the source branch that links to a destination head in the combined merge graph. Each static
 * entry point creates a fresh calculator; Initialize builds the GUID caches lazily and
 * mLastCommonChangeset carries the walk's result.
 */
using System.Collections.Generic;
using System;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Replication
{
    public class PackageChangesetsCalculator
    {
        public static MissingReplicationChangesets CalculateMissingChangesets(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets)
        {
            PackageChangesetsCalculator calculator = new PackageChangesetsCalculator(
                srcCsets, dstCsets, null, null);

            return calculator.CalculateMissingChangesets();
        }

        public static void CheckPushRestrictions(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets,
            MergeLink[] srcMergeLinks,
            string brName,
            long brHeadId)
        {
            PackageChangesetsCalculator calculator = new PackageChangesetsCalculator(
                srcCsets, dstCsets, srcMergeLinks, null);

            calculator.CheckPushRestrictions(brName, brHeadId);
        }

        public static PendingChangesets CalculatePendingChangesets(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets)
        {
            PackageChangesetsCalculator calculator = new PackageChangesetsCalculator(
                srcCsets, dstCsets, null, null);
            return calculator.CalculatePendingChangesets();
        }

        long[] BuildChangesetIdArray(ICollection<ReplicatedChangesetInfo> changesets)
        {
            List<long> changesetIds = new List<long>();

            foreach (ReplicatedChangesetInfo changeset in changesets)
            {
                changesetIds.Add(changeset.ChangesetId);
            }

            return changesetIds.ToArray();
        }

        /// <summary>
        /// Null merge-link arrays become empty arrays so ReplicationConnectionsData.Build never
        /// receives null; null changeset arrays are kept and each operation checks them itself.
        /// </summary>
        internal PackageChangesetsCalculator(
            ReplicatedChangesetInfo[] srcCsets,
            ReplicatedChangesetInfo[] dstCsets,
            MergeLink[] srcMergeLinks,
            MergeLink[] dstMergeLinks)
        {
            mSourceMergeLinks = srcMergeLinks;
            if (mSourceMergeLinks == null)
                mSourceMergeLinks = new MergeLink[0];

            mDestinationMergeLinks = dstMergeLinks;
            if (mDestinationMergeLinks == null)
                mDestinationMergeLinks = new MergeLink[0];

            mSourceCsets = srcCsets;
            mDestinationCsets = dstCsets;
        }

        /// <summary>
        /// Breadth-first walk over the whole subtree under missingTree, recording each node absent
        /// from the destination. Nodes present on the destination are skipped individually while
        /// their children are still visited, and the GUID-keyed map keeps a changeset from being
        /// reported twice.
        /// </summary>
        long[] GetMissingChangesets(ChangesetTreeNode missingTree)
        {
            if (missingTree == null)
                return new long[0];

            Dictionary<Guid, long> actualMissingChangesetsGuidIdMap =
                new Dictionary<Guid, long>();

            Queue<ChangesetTreeNode> toDetectMissingNodes = new Queue<ChangesetTreeNode>();

            toDetectMissingNodes.Enqueue(missingTree);

            while (toDetectMissingNodes.Count > 0)
            {
                ChangesetTreeNode actualTreeNode = toDetectMissingNodes.Dequeue();

                DetectMissing(actualTreeNode, actualMissingChangesetsGuidIdMap);

                if (actualTreeNode.Children != null)
                {
                    foreach (ChangesetTreeNode child in actualTreeNode.Children)
                    {
                        toDetectMissingNodes.Enqueue(child);
                    }
                }
            }

            List<long> missingChangesetsIdList = new List<long>(
                actualMissingChangesetsGuidIdMap.Values);

            return missingChangesetsIdList.ToArray();
        }

        ChangesetTreeNode BuildChangesetTree(ReplicatedChangesetInfo[] csets)
        {
            ChangesetTreeBuilder changesetTreeBuilder =
                new ChangesetTreeBuilder(csets);

            return changesetTreeBuilder.BuildTree();
        }

        /// <summary>
        /// Initialize must run first because CheckMultipleHeadOnSourceBranch reads
        /// mSourceCsetsCache. When the source has no heads, the destination check is skipped.
        /// </summary>
        internal void CheckPushRestrictions(string brName, long brHeadId)
        {
            Initialize();

            ReplicationConnectionsData srcConnections =
                ReplicationConnectionsData.Build(mSourceCsets, mSourceMergeLinks);

            ChangesetInfo brHead = CheckMultipleHeadOnSourceBranch(
                srcConnections, brName, brHeadId);

            if (brHead == null)
                return;

            CheckConflictOnDestinationBranch(brHead.GUID, srcConnections);
        }

        internal MissingReplicationChangesets CalculateMissingChangesets()
        {
            int iTime = System.Environment.TickCount;

            MissingReplicationChangesets missingChanges = new MissingReplicationChangesets();

            // No source changesets means nothing is missing; no destination changesets means every
            // source id is missing, in input order.
            if (mSourceCsets == null || mSourceCsets.Length == 0)
            {
                missingChanges.MissingChangesets = new long[0];
                return missingChanges;
            }

            if (mDestinationCsets == null || mDestinationCsets.Length == 0)
            {
                missingChanges.MissingChangesets = BuildChangesetIdArray(
                    mSourceCsets);

                return missingChanges;
            }

            Initialize();

            ChangesetTreeNode srcTree = BuildChangesetTree(mSourceCsets);

            // Seeds the result with a new node for the last source changeset. The walk replaces it
            // only when it meets a missing node or a node with several missing branches, so with
            // nothing missing the seed stays and the lookup below uses its GUID.
            mLastCommonChangeset = new ChangesetTreeNode(
                mSourceCsets[mSourceCsets.Length - 1]);

            WalkTreeForDetectingLastCommon(srcTree);

            // Null when the walk assigned the Parent of a missing node that has none; every
            // missing changeset in the whole tree is then returned.
            if (mLastCommonChangeset == null)
            {
                missingChanges.MissingChangesets = GetMissingChangesets(srcTree);
                return missingChanges;
            }

            missingChanges.InitialCommonChangeset =
                mSourceCsetsCache[mLastCommonChangeset.GUID];

            missingChanges.MissingChangesets =
                GetMissingChangesets(mLastCommonChangeset);

            mLog.DebugFormat("CalculateMissingChangesets {0} ms",
                System.Environment.TickCount - iTime);

            // Clears the shared walk result so the calculator holds no tree node after returning.
            mLastCommonChangeset = null;

            return missingChanges;
        }

        /// <summary>
        /// Orders changesets by UtcTimeStamp, oldest first.
        /// </summary>
        class ChangesetComparer : IComparer<ReplicatedChangesetInfo>
        {
            public int Compare(ReplicatedChangesetInfo x, ReplicatedChangesetInfo y)
            {
                return DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp);
            }
        }

        internal PendingChangesets CalculatePendingChangesets()
        {
            PendingChangesets pendingChangesets = new PendingChangesets();

            // If either side is empty, the raw arrays are returned unsorted: all destination
            // changesets as incoming and all source ones as outgoing.
            if (mSourceCsets == null || mSourceCsets.Length == 0
                || mDestinationCsets == null || mDestinationCsets.Length == 0)
            {
                pendingChangesets.Incoming =
                    mDestinationCsets != null ? mDestinationCsets :
                    new ReplicatedChangesetInfo[0];

                pendingChangesets.Outgoing =
                    mSourceCsets != null ? mSourceCsets :
                    new ReplicatedChangesetInfo[0];

                return pendingChangesets;
            }

            // Builds the caches directly without setting mbInitialized, so a later Initialize
            // builds them again.
            if (!mbInitialized)
            {
                mSourceCsetsCache = BuildChangesetCache(mSourceCsets);
                mDestinationCsetsCache = BuildChangesetCache(mDestinationCsets);
            }

            List<ReplicatedChangesetInfo> incomingChangesets =
                new List<ReplicatedChangesetInfo>();

            List<ReplicatedChangesetInfo> outgoingChangesets =
                new List<ReplicatedChangesetInfo>();

            // Plain set difference by GUID: with source {A, B, C} and destination {B, D}, outgoing
            // is A and C and incoming is D.
            foreach (Guid guid in mSourceCsetsCache.Keys)
            {
                if (!mDestinationCsetsCache.ContainsKey(guid))
                    outgoingChangesets.Add(mSourceCsetsCache[guid]);
            }

            foreach (Guid guid in mDestinationCsetsCache.Keys)
            {
                if (!mSourceCsetsCache.ContainsKey(guid))
                    incomingChangesets.Add(mDestinationCsetsCache[guid]);
            }

            outgoingChangesets.Sort(new ChangesetComparer());
            incomingChangesets.Sort(new ChangesetComparer());

            pendingChangesets.Incoming = incomingChangesets.ToArray();
            pendingChangesets.Outgoing = outgoingChangesets.ToArray();

            return pendingChangesets;
        }

        IList<Guid> GetDestinationHeads(ReplicationConnectionsData dstConnections)
        {
            HeadSearcher headSearcher = new HeadSearcher(dstConnections);
            return headSearcher.GetHeads();
        }

        /// <summary>
        /// Builds both GUID caches once per instance; later calls return at once.
        /// </summary>
        void Initialize()
        {
            if (mbInitialized)
                return;

            mSourceCsetsCache = BuildChangesetCache(mSourceCsets);
            mDestinationCsetsCache = BuildChangesetCache(mDestinationCsets);

            mbInitialized = true;
        }

        /// <summary>
        /// Returns null with no heads and the single head's changeset with one. With more heads it
        /// throws, naming every head other than the branch head as a merge source. If brHeadId
        /// matches no source changeset, brHeadGuid is Guid.Empty: the two-head message then names
        /// srcHeads[0], and the longer list includes every head.
        /// </summary>
        ChangesetInfo CheckMultipleHeadOnSourceBranch(
            ReplicationConnectionsData srcConnections,
            string brName,
            long brHeadId)
        {
            HeadSearcher srcHeadSearch = new HeadSearcher(srcConnections);
            IList<Guid> srcHeads = srcHeadSearch.GetHeads();

            if (srcHeads == null || srcHeads.Count == 0)
                return null;

            // The indexer throws if the head GUID is not among the source changesets.
            if (srcHeads.Count == 1)
                return mSourceCsetsCache[srcHeads[0]];

            Guid brHeadGuid = GetBranchHeadGuid(brHeadId, mSourceCsetsCache.Values);

            if (srcHeads.Count == 2)
            {
                throw new Exception(string.Format(
                    "The source branch has two heads. " +
                    "Merge from cs:{0} to br:{1} to unify the heads.",
                    brHeadGuid == srcHeads[0] ? srcHeads[1] : srcHeads[0], brName));
            }

            StringBuilder errorMessage = new StringBuilder();

            errorMessage.Append("The source branch has ").Append(srcHeads.Count);
            errorMessage.Append(" heads. Merge from the following changesets " +
                "to br:");
            errorMessage.Append(brName).AppendLine(" to unify the heads:");

            foreach (Guid srcHead in srcHeads)
            {
                if (srcHead == brHeadGuid)
                    continue;

                errorMessage.Append("cs:").Append(srcHead).AppendLine();
            }

            throw new Exception(errorMessage.ToString());
        }

        /// <summary>
        /// Linear scan by changeset id; -1 or an id with no match yields Guid.Empty.
        /// </summary>
        static Guid GetBranchHeadGuid(long brHeadId, ICollection<ReplicatedChangesetInfo> sourceCsets)
        {
            if (brHeadId == -1)
                return Guid.Empty;

            foreach (ReplicatedChangesetInfo sourceCset in sourceCsets)
            {
                if (sourceCset.ChangesetId == brHeadId)
                    return sourceCset.GUID;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Passes when any destination head equals the source head or satisfies
        /// IsChangesetParentOf(dstHead, srcHead, false) in the combined graph; otherwise, including
        /// when the destination has no heads, it throws. An empty destination has nothing to
        /// conflict with and returns early.
        /// </summary>
        void CheckConflictOnDestinationBranch(Guid srcHead, ReplicationConnectionsData srcConnections)
        {
            if (mDestinationCsets == null || mDestinationCsets.Length == 0)
                return;

            ReplicationConnectionsData dstConnections =
                ReplicationConnectionsData.Build(
                    mDestinationCsets,
                    mDestinationMergeLinks);

            // Heads are taken before Combine so they reflect only the destination graph;
            // afterwards the merged connections let the parent check follow source links too.
            IList<Guid> dstHeads = GetDestinationHeads(dstConnections);

            dstConnections.Combine(srcConnections);

            ConnectedRevisions<Guid> srcRevisionConnections =
                new ConnectedRevisions<Guid>(
                    new ConnectedRevisionsReplicationProvider(dstConnections));

            foreach (Guid dstHead in dstHeads)
            {
                if (srcHead.Equals(dstHead))
                    return;

                if (srcRevisionConnections.IsChangesetParentOf(dstHead, srcHead, false))
                    return;
            }

            throw new Exception("There will be conflicts on destination");
        }

        /// <summary>
        /// Descends iteratively while each node has exactly one child. A node absent from the
        /// destination sets mLastCommonChangeset to its parent and returns false; a leaf returns
        /// true. At a node with several children each child subtree is walked recursively, and the
        /// call returns true only if none reported a missing node.
        /// </summary>
        bool WalkTreeForDetectingLastCommon(ChangesetTreeNode node)
        {
            while (true)
            {
                if (!ExistsInDestination(node))
                {
                    mLastCommonChangeset = node.Parent;
                    return false;
                }

                if (node.Children == null || node.Children.Count == 0)
                    return true;

                if (!NodeHasOnlyOneChild(node))
                    break;

                node = node.Children[0] as ChangesetTreeNode;
            }

            if (node.Children == null)
                return true;

            short cntWalkFalseCalls = 0;

            foreach (ChangesetTreeNode child in node.Children)
            {
                if (!WalkTreeForDetectingLastCommon(child))
                    cntWalkFalseCalls++;
            }

            // Example: if both children of N are missing, each recursive call sets N as the
            // parent, the count reaches 2 and N is kept; with only one missing branch, the value
            // set deeper in that branch stands.
            if (cntWalkFalseCalls > 1)
            {
                // More than one child branch of this node
                // is missing on the destination.
                // That means that this is the actual lastcommon
                mLastCommonChangeset = node;
            }

            return cntWalkFalseCalls == 0;
        }

        bool ExistsInDestination(ChangesetTreeNode node)
        {
            return mDestinationCsetsCache.ContainsKey(node.GUID);
        }

        bool NodeHasOnlyOneChild(ChangesetTreeNode node)
        {
            return node.Children != null && node.Children.Count == 1;
        }

        /// <summary>
        /// Skips changesets present on the destination and those already recorded, so each missing
        /// GUID maps to one id.
        /// </summary>
        void DetectMissing(
            ChangesetTreeNode node,
            Dictionary<Guid, long> missingChangesetsGuidIdMap)
        {
            if (mDestinationCsetsCache.ContainsKey(node.GUID))
                return;

            if (missingChangesetsGuidIdMap.ContainsKey(node.GUID))
                return;

            missingChangesetsGuidIdMap.Add(node.GUID, node.ChangesetId);
        }

        /// <summary>
        /// Null input gives an empty cache; Dictionary.Add throws if two changesets share a GUID.
        /// </summary>
        Dictionary<Guid, ReplicatedChangesetInfo> BuildChangesetCache(
            ReplicatedChangesetInfo[] changesets)
        {
            Dictionary<Guid, ReplicatedChangesetInfo> cache =
                new Dictionary<Guid, ReplicatedChangesetInfo>();

            if (changesets == null)
                return cache;

            foreach (ReplicatedChangesetInfo cset in changesets)
            {
                cache.Add(cset.GUID, cset);
            }

            return cache;
        }

        protected static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Replication");

        MergeLink[] mSourceMergeLinks;
        MergeLink[] mDestinationMergeLinks;
        ReplicatedChangesetInfo[] mSourceCsets;
        ReplicatedChangesetInfo[] mDestinationCsets;

        Dictionary<Guid, ReplicatedChangesetInfo> mSourceCsetsCache;
        Dictionary<Guid, ReplicatedChangesetInfo> mDestinationCsetsCache;

        /// <summary>
        /// Written by WalkTreeForDetectingLastCommon and read by CalculateMissingChangesets; it
        /// holds a meaningful value only between the seed and the reset in that method.
        /// </summary>
        ChangesetTreeNode mLastCommonChangeset;

        bool mbInitialized = false;
    }
}

/*
 * Answers reachability questions over a changeset graph and computes merges from those answers.
 * ConnectedRevisions walks parent chains, merge links and cherry-pick links through an
 * IConnectedRevisionsProvider, and ConnectedRevisionsDataProvider supplies that graph from
 * dictionaries indexed once from MergeConnectionsData. MergeCalculator drives a merge in order:
 * pending-link check, classification, destination-change check, resolver run, then an id swap for
 * subtractive merges. DeletedTreeRestorer records deleted subtrees from a lazily built item cache,
 * and LoadedTwiceFilter prunes restored trees of items that are already loaded. IntervalExploder
 * lists the changesets of an interval, and TreeIdsGenerator hands out sequential ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Generic over the id type T, so every existence check, id comparison, null test, depth and
    /// edge lookup goes through mProvider. The class keeps no state between calls apart from the
    /// provider.
    /// </summary>
    public class ConnectedRevisions<T>

    {
        public ConnectedRevisions(
            IConnectedRevisionsProvider<T> provider)
        {
            mProvider = provider;
        }


        /// <summary>
        /// Follows only first-parent links, starting at childId and going up. Both ids must exist
        /// and differ. With the chain 5 -&gt; 4 -&gt; 3, the pair (3, 5) visits 4 and then 3 and
        /// returns true, while (6, 5) climbs until the null id and returns false.
        /// </summary>
        public bool IsChangesetDirectParentOf(
            T parentId, T childId)
        {
            if (!mProvider.ExistsCset(parentId))
                return false;

            if (!mProvider.ExistsCset(childId))
                return false;

            if (mProvider.IsSameId(parentId, childId))
                return false;

            T currentChildId = childId;

            // The loop ends either on a match or when GetParentId yields the null id at the root.
            while (!mProvider.IsSameId(parentId, currentChildId))
            {
                currentChildId = mProvider.GetParentId(currentChildId);

                if (mProvider.IsNullId(currentChildId))
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Every changeset in (initCsetId, endCsetId] on endCsetId's parent chain must reach
        /// childId by the cherry-pick-aware search. If initCsetId equals endCsetId the list is
        /// empty and the result is true whenever childId exists.
        /// </summary>
        public bool IsIntervalParentOf(
            T initCsetId,
            T endCsetId,
            T childId)
        {
            if (!mProvider.ExistsCset(childId))
                return false;

            List<T> intervalChangesets = GetIntervalChangesets(initCsetId, endCsetId);

            // A null list means an end is missing or initCsetId is not an ancestor of endCsetId
            // along first parents.
            if (intervalChangesets == null)
                return false;

            foreach (T csetId in intervalChangesets)
            {
                if (!IsChangesetParentOf(csetId, childId, true))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same interval as IsIntervalParentOf and requires each changeset in it to be
        /// already subtracted from dstCsetId. An empty interval yields true.
        /// </summary>
        public bool IsIntervalAlreadySubtracted(
            T initCsetId,
            T endCsetId,
            T dstCsetId)
        {
            if (!mProvider.ExistsCset(dstCsetId))
                return false;

            List<T> intervalChangesets = GetIntervalChangesets(initCsetId, endCsetId);

            if (intervalChangesets == null)
                return false;

            foreach (T csetId in intervalChangesets)
            {
                if (!IsChangesetAlreadySubtracted(csetId, dstCsetId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// rmCsetId counts as subtracted from dstCsetId when a subtractive cherry-pick link leaves
        /// rmCsetId and its destination is dstCsetId itself or reaches dstCsetId through the
        /// connection search.
        /// </summary>
        public bool IsChangesetAlreadySubtracted(
            T rmCsetId,
            T dstCsetId)
        {
            if (!mProvider.ExistsCset(rmCsetId))
                return false;

            if (!mProvider.ExistsCset(dstCsetId))
                return false;

            IList cherryPickLinks =
                mProvider.FindCherryPickingSubtractiveLinksFromChangeset(rmCsetId);

            if (cherryPickLinks == null || cherryPickLinks.Count == 0)
                return false;

            foreach (MergeLink link in cherryPickLinks)
            {
                T origCsetId = mProvider.GetLinkDestination(link);

                if (mProvider.IsNullId(origCsetId))
                    continue;

                if (mProvider.IsSameId(origCsetId, dstCsetId))
                    return true;

                // Passes true, so cherry-pick links from the link destination are followed as
                // well.
                if (IsChangesetParentOf(origCsetId, dstCsetId, true))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Runs a best-first search from parentId that always expands the pending node with the
        /// smallest depth criterion, and it tells whether childId was ever visited. Nodes deeper
        /// than maxDepth are never queued. When bCherrypinking is true, each node carries
        /// PathConnections flags that record how it was reached, and those flags decide whether its
        /// cherry-pick links are followed.
        /// </summary>
        public bool IsChangesetParentOf(
            T parentId, T childId, bool bCherrypinking)
        {
            if (!mProvider.ExistsCset(parentId))
                return false;

            if (!mProvider.ExistsCset(childId))
                return false;

            if (mProvider.IsSameId(parentId, childId))
                return false;

            // pendings and visited share the same ConnectionNode objects, so changing a node's
            // connections in one is visible through the other.
            Dictionary<T, ConnectionNode> pendings = new Dictionary<T, ConnectionNode>();
            Dictionary<T, ConnectionNode> visited = new Dictionary<T, ConnectionNode>();

            ulong childCriterionDepth = mProvider.GetDepthCriterion(childId);
            // The guard against ulong.MaxValue keeps the addition from wrapping. With the one-day
            // range from ConnectedRevisionsDataProvider and a child at 1000 ticks, maxDepth is
            // 864000001000. An unknown child depth of MaxValue disables pruning.
            ulong maxDepth =
                childCriterionDepth != ulong.MaxValue ? childCriterionDepth + mProvider.GetDepthConfidanceRange()
                : childCriterionDepth;

            // A parent more than the confidence range deeper than the child cannot reach it, so
            // the search is skipped.
            ulong parentCriterionDepth = mProvider.GetDepthCriterion(parentId);
            if (parentCriterionDepth > maxDepth)
                return false;

            // The start node has no connections, so its cherry-pick links are eligible to be
            // followed.
            pendings.Add(parentId,
                new ConnectionNode(
                    parentId,
                    parentCriterionDepth,
                    PathConnections.None));

            while (pendings.Count > 0)
            {
                ConnectionNode shallowerNode = GetShallower(pendings);

                // GetShallower returns null only for an empty dictionary, and the loop condition
                // already rules that out, so this check never skips a round.
                if (shallowerNode != null)
                {
                    pendings.Remove(shallowerNode.Id);

                    visited[shallowerNode.Id] = shallowerNode;

                    AddDescendant(shallowerNode, pendings, visited, bCherrypinking, maxDepth);
                }
            }

            // A node removed by ResetWrongNode is queued again, so by the time pendings empties it
            // is back in visited.
            return visited.ContainsKey(childId);
        }

        /// <summary>
        /// Collects ids from endCsetId up to initCsetId, including endCsetId and excluding
        /// initCsetId. For the chain 10 -&gt; 9 -&gt; 8, the pair (8, 10) gives [10, 9]. It returns
        /// null when either id is missing or the root is reached first.
        /// </summary>
        List<T> GetIntervalChangesets(
            T initCsetId,
            T endCsetId)
        {
            if (!mProvider.ExistsCset(initCsetId))
                return null;

            if (!mProvider.ExistsCset(endCsetId))
                return null;

            List<T> intervalList = new List<T>();
            T current = endCsetId;

            while (!mProvider.IsSameId(current, initCsetId))
            {
                intervalList.Add(current);

                current = mProvider.GetParentId(current);
                if (mProvider.IsNullId(current))
                    return null;
            }

            return intervalList;
        }

        /// <summary>
        /// Linear scan. On equal depths the first node enumerated wins, which follows the
        /// dictionary's enumeration order.
        /// </summary>
        ConnectionNode GetShallower(
            Dictionary<T, ConnectionNode> pendings)
        {
            ConnectionNode shallowerNode = null;

            foreach (ConnectionNode connectionNode in pendings.Values)
            {
                if (shallowerNode == null)
                {
                    shallowerNode = connectionNode;
                    continue;
                }

                if (connectionNode.Depth < shallowerNode.Depth)
                    shallowerNode = connectionNode;
            }

            return shallowerNode;
        }

        /// <summary>
        /// Queues the node's children, merge-link destinations and, when allowed, cherry-pick
        /// destinations. Each kind of edge gets its connection flags from GetConnections.
        /// </summary>
        void AddDescendant(
            ConnectionNode node,
            Dictionary<T, ConnectionNode> pendings,
            Dictionary<T, ConnectionNode> visited,
            bool bCherrypinking,
            ulong maxDepth)
        {
            List<T> children = mProvider.GetChildrenChangesetsOf(node.Id);

            if (children != null)
            {
                PathConnections parentConnection = GetConnections(
                    node.Connections, PathConnections.Parent, bCherrypinking);

                foreach (T child in children)
                {
                    AddPendingNode(
                        pendings,
                        visited,
                        child,
                        parentConnection,
                        maxDepth);
                }
            }

            List<MergeLink> links = mProvider.FindMergeLinksFromChangeset(node.Id);

            if (links != null)
            {
                PathConnections mergeConnection = GetConnections(
                    node.Connections, PathConnections.Merge, bCherrypinking);

                foreach (MergeLink link in links)
                {
                    AddPendingNode(
                        pendings,
                        visited,
                        mProvider.GetLinkDestination(link),
                        mergeConnection,
                        maxDepth);
                }
            }

            // Without cherry-picking every connection is None, and cherry-pick links are never
            // followed.
            if (!bCherrypinking)
                return;

            // A node reached through a parent edge does not follow cherry-pick links, so a
            // cherry-pick can only be taken from the start node or from nodes reached through
            // merges or cherry-picks.
            if ((node.Connections & PathConnections.Parent) == PathConnections.Parent)
                return;

            IList cherryPickingLinks = mProvider.FindCherryPickingLinksFromChangeset(node.Id);
            if (cherryPickingLinks == null)
                return;

            PathConnections cherryPickConnection = GetConnections(
                node.Connections, PathConnections.CherryPick, bCherrypinking);

            foreach (MergeLink link in cherryPickingLinks)
            {
                AddPendingNode(
                    pendings,
                    visited,
                    mProvider.GetLinkDestination(link),
                    cherryPickConnection,
                    maxDepth);
            }
        }

        /// <summary>
        /// Computes the flags that an edge of kind connection gives the target of a node with flags
        /// currentNode. A cherry-pick edge yields exactly CherryPick. A parent edge swaps Merge for
        /// Parent, and a merge edge swaps Parent for Merge, and both keep any CherryPick bit. For
        /// example, a node at CherryPick reached by a parent edge gives CherryPick|Parent.
        /// </summary>
        PathConnections GetConnections(
            PathConnections currentNode,
            PathConnections connection,
            bool bCherrypinking)
        {
            if (!bCherrypinking)
                return PathConnections.None;

            if ((connection & PathConnections.CherryPick) == PathConnections.CherryPick)
                return PathConnections.CherryPick;

            PathConnections newConnection = currentNode;

            if ((connection & PathConnections.Parent) == PathConnections.Parent)
            {
                newConnection &= ~PathConnections.Merge;
                newConnection |= PathConnections.Parent;
                return newConnection;
            }

            newConnection &= ~PathConnections.Parent;
            newConnection |= PathConnections.Merge;

            return newConnection;
        }

        /// <summary>
        /// Adds id to the search or updates its flags. Missing ids are ignored. A pending node
        /// merges the flags in place. A new node is queued unless its depth exceeds maxDepth, and
        /// depth is only checked here for unseen ids.
        /// </summary>
        void AddPendingNode(
            Dictionary<T, ConnectionNode> pendings,
            Dictionary<T, ConnectionNode> visited,
            T id,
            PathConnections connection,
            ulong maxDepth)
        {
            if (!mProvider.ExistsCset(id))
                return;

            if (visited.ContainsKey(id))
            {
                ConnectionNode node = visited[id];

                // When the incoming flags are a subset of the stored ones, nothing changes. This
                // is always the case without cherry-picking, because None & x equals None.
                if ((node.Connections & connection) == connection)
                    return;

                PathConnections originalConnections =
                    node.Connections;

                // For example, stored Parent and incoming Merge: AddPathConnections keeps Parent,
                // so the node stays untouched.
                node.AddPathConnections(connection);

                // No need to recursively update the connections
                // if we've already processed the node
                if (node.Connections == originalConnections)
                    return;

                // Stop the node revalidation process at
                // first visited node having the needed
                // connections.
                ResetWrongNode(id, pendings, visited);

                pendings[id] = node;

                return;
            }

            if (pendings.ContainsKey(id))
            {
                ConnectionNode node = pendings[id];
                node.AddPathConnections(connection);
                return;
            }

            // Depth is checked only for ids seen for the first time. Revisited or already pending
            // ids skip the maxDepth test.
            ulong depth = mProvider.GetDepthCriterion(id);

            if (depth > maxDepth)
                return;

            pendings.Add(id, new ConnectionNode(id, depth, connection));
        }

        /// <summary>
        /// Removes id and everything reachable from it through children, merge links and
        /// cherry-pick links from visited, stopping at ids that are not visited. It follows
        /// cherry-pick links even when the search ignores them and ignores depth limits. The ids it
        /// removes are not queued here.
        /// </summary>
        void ResetWrongNode(
            T id,
            Dictionary<T, ConnectionNode> pendings,
            Dictionary<T, ConnectionNode> visited)
        {
            if (!visited.ContainsKey(id))
                return;

            visited.Remove(id);

            List<T> children = mProvider.GetChildrenChangesetsOf(id);

            if (children != null)
            {
                foreach (T child in children)
                {
                    ResetWrongNode(child, pendings, visited);
                }
            }

            List<MergeLink> links = mProvider.FindMergeLinksFromChangeset(id);

            if (links != null)
            {
                foreach (MergeLink link in links)
                {
                    ResetWrongNode(
                        mProvider.GetLinkDestination(link),
                        pendings,
                        visited);
                }
            }

            IList cherryPickingLinks = mProvider.FindCherryPickingLinksFromChangeset(id);

            if (cherryPickingLinks == null)
                return;

            foreach (MergeLink link in cherryPickingLinks)
            {
                ResetWrongNode(
                    mProvider.GetLinkDestination(link),
                    pendings,
                    visited);
            }
        }

        /// <summary>
        /// Search state for one changeset. Id and depth are fixed at creation, while the
        /// connections can change through AddPathConnections.
        /// </summary>
        class ConnectionNode
        {
            internal ConnectionNode(
                T id, ulong depth, PathConnections connections)
            {
                mId = id;
                mDepth = depth;
                mConnections = connections;
            }

            internal T Id
            {
                get { return mId; }
            }

            internal ulong Depth
            {
                get { return mDepth; }
            }

            internal PathConnections Connections
            {
                get { return mConnections; }
            }

            /// <summary>
            /// Merges flags by preference, so the result is not a bitwise OR. A non-cherry-pick
            /// path beats a cherry-pick one. Two differing non-cherry-pick sets collapse to Parent.
            /// Between two cherry-pick sets, a stored Parent bit is kept, otherwise the new set
            /// wins. Example: CherryPick|Merge plus CherryPick|Parent gives CherryPick|Parent.
            /// </summary>
            internal void AddPathConnections(PathConnections connections)
            {
                if (mConnections == connections)
                    return;

                if (mConnections == PathConnections.None)
                {
                    mConnections = connections;
                    return;
                }

                bool bOwnCherrypick = (mConnections & PathConnections.CherryPick) == PathConnections.CherryPick;
                bool bNewCherrypick = (connections & PathConnections.CherryPick) == PathConnections.CherryPick;

                // The existing path avoids cherry-picks, so the new cherry-pick path is ignored.
                if (!bOwnCherrypick && bNewCherrypick)
                    return;

                if (bOwnCherrypick && !bNewCherrypick)
                {
                    mConnections = connections;
                    return;
                }

                // For example, Merge plus Parent, or Merge plus Parent|Merge, both end as Parent.
                if (!bOwnCherrypick && !bNewCherrypick)
                {
                    mConnections = PathConnections.Parent;
                    return;
                }

                // Just the two cherrypick linkages ends here...
                if ((mConnections & PathConnections.Parent) == PathConnections.Parent)
                    return;

                mConnections = connections;
            }

            T mId;
            PathConnections mConnections;
            ulong mDepth;
        }

        /// <summary>
        /// Stored as byte flags. Parent and Merge describe the last kind of edge taken, and
        /// CherryPick marks a path that went through a cherry-pick link.
        /// </summary>
        [Flags]
        enum PathConnections : byte
        {
            None = 0,
            Parent = 1,
            Merge = 2,
            CherryPick = 4,
        }

        /// <summary>
        /// Protected, so derived classes query the same provider.
        /// </summary>
        protected IConnectedRevisionsProvider<T> mProvider;
    }

    /// <summary>
    /// Builds dictionary indexes from one MergeConnectionsData at construction and answers graph
    /// queries with -1 as the null id. The Add methods extend the same indexes later.
    /// </summary>
    public class ConnectedRevisionsDataProvider :
        IMergeConnectedRevisionsProvider<long>,
        IConnectedRevisionsProvider<long>,
        IDynamicMergeInfoProvider
    {
        public ConnectedRevisionsDataProvider(
            MergeConnectionsData data)
        {
            mData = data;

            CreateHashes();
        }

        /// <summary>
        /// -1 is rejected before the lookup, so it never counts as an existing changeset.
        /// </summary>
        public bool ExistsCset(long csetId)
        {
            if (csetId == -1L)
                return false;

            return mChangesets.ContainsKey(csetId);
        }

        public long GetParentId(long csetId)
        {
            if (csetId == -1L)
                return -1L;

            MergeChangeset changeset;

            if (!mChangesets.TryGetValue(csetId, out changeset))
                return -1;

            return changeset.ParentId;
        }

        /// <summary>
        /// Uses the changeset's UtcTicks as its depth. Id 0 is forced to depth 0 even when it is
        /// not loaded. Unknown ids and -1 get ulong.MaxValue, which is never within maxDepth unless
        /// that is also MaxValue.
        /// </summary>
        public virtual ulong GetDepthCriterion(long csetId)
        {
            if (csetId == -1L)
                return ulong.MaxValue;

            if (csetId == 0L)
                return 0;

            MergeChangeset changeset;

            if (!mChangesets.TryGetValue(csetId, out changeset))
                return ulong.MaxValue;

            return changeset.UtcTicks;
        }

        public virtual ulong GetDepthConfidanceRange()
        {
            // One day, in ticks
            return 864000000000ul;
        }

        /// <summary>
        /// Returns null, not an empty list, when a changeset has no indexed children. Otherwise it
        /// returns the stored list itself.
        /// </summary>
        public List<long> GetChildrenChangesetsOf(long csetId)
        {
            if (csetId == -1L)
                return null;

            List<long> children = null;
            mChildren.TryGetValue(csetId, out children);
            return children;
        }

        public List<MergeLink> FindMergeLinksFromChangeset(long csetId)
        {
            if (csetId == -1L)
                return null;

            List<MergeLink> mergeList = null;
            mLinksFrom.TryGetValue(csetId, out mergeList);
            return mergeList;
        }

        public long GetLinkSource(MergeLink link)
        {
            return link.SrcCsetId;
        }

        public long GetLinkDestination(MergeLink link)
        {
            return link.DstCsetId;
        }

        public long GetNullId()
        {
            return -1L;
        }

        public List<MergeLink> FindCherryPickingLinksFromChangeset(long csetId)
        {
            if (csetId == -1L)
                return null;

            List<MergeLink> list = null;
            mCherryPickLinksFrom.TryGetValue(csetId, out list);
            return list;
        }

        public List<MergeLink> FindCherryPickingSubtractiveLinksFromChangeset(long csetId)
        {
            if (csetId == -1L)
                return null;

            List<MergeLink> list = null;
            mCherryPickSubtractiveLinksFrom.TryGetValue(csetId, out list);
            return list;
        }

        public bool IsSameId(long csetIdA, long csetIdB)
        {
            return csetIdA == csetIdB;
        }

        public bool IsNullId(long csetId)
        {
            return IsSameId(GetNullId(), csetId);
        }

        public void AddMergeLink(MergeLink link)
        {
            AddList<MergeLink>(
                mLinksFrom, link.SrcCsetId, link);
        }

        public void AddCherryPickMergeLink(MergeLink link)
        {
            AddList<MergeLink>(
                mCherryPickLinksFrom, link.SrcCsetId, link);
        }

        public void AddCherryPickSubtractiveLink(MergeLink link)
        {
            AddList<MergeLink>(
                mCherryPickSubtractiveLinksFrom, link.SrcCsetId, link);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate CsetId. Root changesets whose parent is -1 are not
        /// added to any child list.
        /// </summary>
        public void AddCset(MergeChangeset cset)
        {
            mChangesets.Add(cset.CsetId, cset);

            AddList<long>(
                mChildren, cset.ParentId, cset.CsetId);
        }

        /// <summary>
        /// Must run before any query, since every lookup reads these dictionaries. Null collections
        /// in mData leave their index empty.
        /// </summary>
        void CreateHashes()
        {
            mChangesets = new Dictionary<long, MergeChangeset>();
            mChildren = new Dictionary<long, List<long>>();

            if (mData.Changesets != null)
            {
                foreach (MergeChangeset cset in mData.Changesets)
                {
                    mChangesets.Add(cset.CsetId, cset);

                    AddList<long>(
                        mChildren, cset.ParentId, cset.CsetId);
                }
            }

            mLinksFrom = new Dictionary<long, List<MergeLink>>();
            mCherryPickLinksFrom = new Dictionary<long, List<MergeLink>>();
            mCherryPickSubtractiveLinksFrom = new Dictionary<long, List<MergeLink>>();

            if (mData.Links != null)
            {
                // Links are indexed only by source id, which matches the direction the search
                // walks. Links whose source is -1 are dropped by AddList.
                foreach (MergeLink link in mData.Links)
                {
                    AddList<MergeLink>(
                        mLinksFrom, link.SrcCsetId, link);
                }
            }

            if (mData.CherryPickLinks != null)
            {
                foreach (MergeLink link in mData.CherryPickLinks)
                {
                    AddList<MergeLink>(
                        mCherryPickLinksFrom, link.SrcCsetId, link);
                }
            }

            if (mData.CherryPickSubtractiveLinks != null)
            {
                foreach (MergeLink link in mData.CherryPickSubtractiveLinks)
                {
                    AddList<MergeLink>(
                        mCherryPickSubtractiveLinksFrom, link.SrcCsetId, link);
                }
            }
        }

        /// <summary>
        /// Creates the bucket on first use. The -1 key is skipped, so the null id never gets
        /// children or links.
        /// </summary>
        void AddList<T>(Dictionary<long, List<T>> list,
            long key, T o)
        {
            if (key == -1L)
                return;

            if (!list.ContainsKey(key))
                list[key] = new List<T>();

            List<T> temp = list[key];
            temp.Add(o);
        }

        /// <summary>
        /// mChangesets is keyed by changeset id, and the link and child maps are keyed by the
        /// source or parent id.
        /// </summary>
        Dictionary<long, MergeChangeset> mChangesets;
        Dictionary<long, List<MergeLink>> mLinksFrom;
        Dictionary<long, List<MergeLink>> mCherryPickLinksFrom;
        Dictionary<long, List<MergeLink>> mCherryPickSubtractiveLinksFrom;
        Dictionary<long, List<long>> mChildren;
        MergeConnectionsData mData;
    }

    /// <summary>
    /// Records, by item id, every node of each applied deleted subtree so that it can be returned
    /// later. Lookups of items come from a cache built from mTree on first use.
    /// </summary>
    public class DeletedTreeRestorer
    {
        public DeletedTreeRestorer(TreeNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// The item cache is built only on the first call, and later calls reuse it.
        /// </summary>
        internal void AddAppliedDeletedItem(object itemId)
        {
            if (!IsInitialized())
                Initialize();

            // An item already recorded, on its own or inside a subtree recorded earlier, is
            // skipped.
            if (IsDeletedItem(itemId))
                return;

            AddDeletedItem(itemId);
        }

        /// <summary>
        /// Reads only mDeletedNodes, so it works before initialization and then returns false.
        /// </summary>
        internal bool IsPreviouslyDeletedItem(object itemId)
        {
            return IsDeletedItem(itemId);
        }

        /// <summary>
        /// The item must have been recorded by AddAppliedDeletedItem, or this throws.
        /// </summary>
        internal TreeNode GetPreviouslyDeleteTree(object itemId)
        {
            TreeNode tree;
            if (mDeletedNodes.TryGetValue(itemId, out tree))
                return tree;

            throw new NotSupportedException(
                "A deleted tree can only be asked for a previously deleted item");
        }

        /// <summary>
        /// An item missing from the cache records nothing. Otherwise a breadth-first walk maps the
        /// item and every descendant to its node.
        /// </summary>
        void AddDeletedItem(object itemId)
        {
            TreeNode restoredDirTree;
            if (!mNodesCache.TryGetValue(itemId, out restoredDirTree))
                return;

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
            pendingNodes.Enqueue(restoredDirTree);

            while (pendingNodes.Count > 0)
            {
                TreeNode node = pendingNodes.Dequeue();
                mDeletedNodes[node.ItemId] = node;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    pendingNodes.Enqueue(child);
                }
            }
        }

        bool IsDeletedItem(object itemId)
        {
            return mDeletedNodes.ContainsKey(itemId);
        }

        bool IsInitialized()
        {
            return mNodesCache != null;
        }

        void Initialize()
        {
            mNodesCache = ItemNodeCacheBuilder.BuildItemsCache(mTree);
        }

        Dictionary<object, TreeNode> mDeletedNodes = new Dictionary<object, TreeNode>();

        TreeNode mTree;
        Dictionary<object, TreeNode> mNodesCache;
    }

    /// <summary>
    /// The first id returned is long.MinValue, and each later call returns the next value, because
    /// the increment happens after the read.
    /// </summary>
    public class TreeIdsGenerator: IIdGenerator
    {
        public long GetNextId()
        {
            return mIdSequence++;
        }

        long mIdSequence = long.MinValue;
    }

    /// <summary>
    /// Expands a changeset interval over an in-memory list instead of a provider, keyed by CsetId.
    /// </summary>
    internal class IntervalExploder
    {
        internal IntervalExploder(IList changesets)
        {
            BuildHash(changesets);
        }

        /// <summary>
        /// Returns endCsetId and its first-parent ancestors up to, but not including, initCsetId.
        /// With 10 -&gt; 9 -&gt; 8, the pair (8, 10) gives [10, 9], and init equal to end gives an
        /// empty list. Null means an end is missing or the chain leaves the loaded set.
        /// </summary>
        internal List<long> GetIntervalChangesets(
            long initCsetId, long endCsetId)
        {
            if (!mChangesets.ContainsKey(initCsetId))
                return null;

            if (!mChangesets.ContainsKey(endCsetId))
                return null;

            List<long> intervalList = new List<long>();
            MergeChangeset current = mChangesets[endCsetId];

            while (current.CsetId != initCsetId)
            {
                intervalList.Add(current.CsetId);

                if (!mChangesets.TryGetValue(current.ParentId, out current))
                    return null;
            }

            return intervalList;
        }

        /// <summary>
        /// A null list gives an empty index. Duplicate ids throw from Dictionary.Add, and elements
        /// that are not MergeChangeset fail the foreach cast.
        /// </summary>
        void BuildHash(IList changesets)
        {
            mChangesets = new Dictionary<long, MergeChangeset>();

            if (changesets == null)
                return;

            foreach (MergeChangeset cset in changesets)
                mChangesets.Add(cset.CsetId, cset);
        }

        Dictionary<long, MergeChangeset> mChangesets;
    }

    /// <summary>
    /// Removes from a restored tree every subtree whose item the finder already contains, so those
    /// items are not present twice.
    /// </summary>
    internal class LoadedTwiceFilter
    {
        internal LoadedTwiceFilter(
            TreeNodeFinder finder,
            TreeOperations.INodeCreator changedNodeCreator)
        {
            mTreeNodeFinder = finder;
            mChangedNodeCreator = changedNodeCreator;
        }

        internal TreeNode GetFilteredTree(TreeNode restoredTree)
        {
            // The restored root itself must not already be loaded at the root path.
            CmAssert.AssertFalse(
                mTreeNodeFinder.IsItemLoaded("/",
                    restoredTree.ItemId));

            // A file has no subtree to prune, so it is returned as is.
            if (!restoredTree.IsDirectory())
                return restoredTree;

            TreeOperations treeOps = new TreeOperations(mChangedNodeCreator);
            // The walk below reads restoredTree but removes from filteredTree by path, so the tree
            // being enumerated is not the one being modified.
            TreeNode filteredTree = treeOps.BuildChangedNode(restoredTree);
            FilterLoadedTwice("/", restoredTree, filteredTree, treeOps);

            return filteredTree;
        }

        void FilterLoadedTwice(
            string path,
            TreeNode restoredNode,
            TreeNode filteredTree,
            TreeOperations treeOps)
        {
            // Once an item is found, its whole subtree is removed and its children are not
            // visited.
            if (mTreeNodeFinder.ContainsItem(restoredNode.ItemId))
            {
                treeOps.RemoveNode(
                    path, restoredNode.ItemId, filteredTree);
                return;
            }

            if (!restoredNode.HasChildren)
                return;

            // Child paths are built from "/" downward, so each removal names the path of the node
            // in the restored tree.
            foreach (TreeNode child in restoredNode.Children)
            {
                FilterLoadedTwice(
                    MergePathOperations.CombineCmPath(path, child.Name),
                    child,
                    filteredTree,
                    treeOps);
            }
        }

        TreeNodeFinder mTreeNodeFinder;
        TreeOperations.INodeCreator mChangedNodeCreator;
    }

    /// <summary>
    /// Entry point of a merge calculation. It returns early when the merge is already pending or
    /// needs no resolving, and otherwise runs the resolver that matches the merge options.
    /// </summary>
    internal static class MergeCalculator
    {
        internal static CalculateMergeResult Calculate(MergeSource mergeSource)
        {
            return Calculate(mergeSource, (MergeResolver.ITreeProvider)null, null);
        }

        internal static CalculateMergeResult Calculate(
            MergeSource mergeSource,
            MergeResolver.ITreeProvider treeProvider,
            ITreeRevisionProvider treeRevProvider)
        {
            MergeType mergeType = MergeTypeTranslator.GetMergeType(mergeSource);

            CalculateMergeResult mergeResult = new CalculateMergeResult();

            // A matching pending link makes the result already-merged or already-subtracted, and
            // the merge is not classified.
            if (IsMergeSourceInPendingMergeLinks(mergeSource))
            {
                mergeResult.Result = BuildAlreadyMergedResult(mergeType);
                return mergeResult;
            }

            // Saved so the caller's destination can be put back after classification, whatever
            // value classification leaves in mergeSource.
            long dstCsetId = mergeSource.dstCsetId;

            CalculateConnections calcConn = GetCalculateConnections(mergeSource);

            mergeResult.Result = ClassifyMerges(mergeType, mergeSource, calcConn);

            // No common ancestor is reported as an exception rather than as a result status.
            if (mergeResult.Result.ResultStatus == MergeResultStatus.AncestorNotFound)
            {
                throw new CmException(
                    "NO_COMMON_ANCESTOR",
                    mergeSource.srcCsetId,
                    mergeSource.dstCsetId,
                    mergeSource.repInfo);
            }

            // Any status other than AncestorCalculated needs no resolver and is returned as it is.
            if (mergeResult.Result.ResultStatus != MergeResultStatus.AncestorCalculated)
            {
                mergeSource.dstCsetId = dstCsetId;
                return mergeResult;
            }

            // This reads mergeSource.dstCsetId before it is restored below, so it sees the value
            // classification left there.
            if (MergeOptionsChecker.IsOptionSet(
                    mergeSource.mergeOptions, MergeOptions.EnsureNoDstChanges) &&
                ContainsDstChanges(
                    mergeResult.Result.AncestorCsetIds, mergeSource.dstCsetId))
            {
                throw new CmException(
                    "MERGE_DST_CHANGES_NOT_ALLOWED",
                    mergeSource.srcCsetId,
                    mergeSource.dstCsetId,
                    mergeSource.repInfo);
            }

            mergeSource.dstCsetId = dstCsetId;

            MergeResolver resolver = BuildMergeResolver(
                mergeSource, calcConn, treeProvider, treeRevProvider);
            resolver.CalculateMerge(mergeResult);

            if (IsSubstractiveMerge(mergeType))
            {
                // For a substractive merge, the srcCsetId is the one being
                // removed, and the ancestor the one where the untouch data is
                // extracted. Merge (#deserialization) is automatically resolving
                // the operation in the other way.
                // Not nice, but this swap solves it... 

                long srcCsetId = mergeSource.srcCsetId;
                // Example: source 7 with ancestors [6] becomes source 6 with ancestors [7]. It
                // relies on the ancestor list being non-empty after AncestorCalculated.
                mergeSource.srcCsetId = mergeResult.Result.AncestorCsetIds[0];
                mergeResult.Result.AncestorCsetIds = new long[] { srcCsetId };
            }

            return mergeResult;
        }

        /// <summary>
        /// A pending link matches on source changeset, merge type and base changeset. The
        /// destination is not compared, and null entries are skipped.
        /// </summary>
        internal static bool IsMergeSourceInPendingMergeLinks(MergeSource mergeSource)
        {
            if (mergeSource == null || mergeSource.pendingMergeLinks == null)
                return false;

            MergeType mergeType = MergeTypeTranslator.GetMergeType(mergeSource);

            foreach (PendingMergeLink link in mergeSource.pendingMergeLinks.Data)
            {
                if (link == null)
                    continue;

                if (link.SourceChangesetId != mergeSource.srcCsetId)
                    continue;

                if (link.MergeType != mergeType)
                    continue;

                if (link.BaseChangesetId != mergeSource.ancestorCsetId)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Destination changes are assumed unless there is exactly one ancestor and it is the
        /// destination. [42] with destination 42 gives false, [42] with 50 gives true, and [41, 42]
        /// gives true.
        /// </summary>
        static bool ContainsDstChanges(long[] ancestorCsetIds, long dstCsetId)
        {
            if (ancestorCsetIds.Length != 1)
                return true;

            // return false if both changesets are the same
            return ancestorCsetIds[0] != dstCsetId;
        }

        /// <summary>
        /// The strategy comes from the merge options, and stored connections are read through
        /// DataQueryConnectionsProvider.
        /// </summary>
        internal static CalculateConnections GetCalculateConnections(
            MergeSource mergeSource)
        {
            MergeConnectionsProvider provider =
                new MergeConnectionsProvider(
                    mergeSource, new DataQueryConnectionsProvider());

            return new CalculateConnections(
                GetStrategy(mergeSource.mergeOptions), provider);
        }

        /// <summary>
        /// The Weight option selects WeightMergeResolver, which does not receive calcConn.
        /// Otherwise the recursive resolver is used.
        /// </summary>
        static MergeResolver BuildMergeResolver(MergeSource mergeSource,
            CalculateConnections calcConn,
            MergeResolver.ITreeProvider treeProvider,
            ITreeRevisionProvider treeRevProvider)
        {
            if (GetStrategy(mergeSource.mergeOptions) == MergeStrategy.Weight)
            {
                return new WeightMergeResolver(
                    mergeSource, treeProvider, treeRevProvider);
            }

            return new RecursiveMergeResolver(
                mergeSource, calcConn, treeProvider, treeRevProvider);
        }

        /// <summary>
        /// Only the status is set, and no ancestors are filled in.
        /// </summary>
        static MergeResult BuildAlreadyMergedResult(MergeType mergeType)
        {
            MergeResult result = new MergeResult();
            result.ResultStatus = IsSubstractiveMerge(mergeType) ?
                MergeResultStatus.AlreadySubtracted :
                MergeResultStatus.MergeNotNeededAlreadyConnected;

            return result;
        }

        static bool IsSubstractiveMerge(MergeType mergeType)
        {
            return (mergeType == MergeType.CherrypickSubtractive ||
                    mergeType == MergeType.IntervalCherrypickSubtractive);
        }

        static MergeStrategy GetStrategy(Codice.CM.Common.MergeOptions mergeOptions)
        {
            if (MergeOptionsChecker.IsOptionSet(mergeOptions, MergeOptions.Weight))
                return MergeStrategy.Weight;

            return MergeStrategy.Recursive;
        }

        static MergeResult ClassifyMerges(MergeType mergeType,
            MergeSource mergeSource,
            CalculateConnections calcConn)
        {
            MergeClassifier classifier =
                new MergeClassifier(mergeType, calcConn);

            return classifier.Classify(mergeSource);
        }

        /// <summary>
        /// Backs connection lookups with queries from DataQueryFactory.
        /// </summary>
        class DataQueryConnectionsProvider :
            MergeConnectionsProvider.IStoredConnectionsProvider
        {
            public MergeConnectionsData GetMergeConnections(
                RepId repId,
                Codice.CM.Common.MergeOptions options)
            {
                return DataQueryFactory.Get().GetMergeConnections(
                    repId, options);
            }

            public long GetParentCsetId(RepId repId, long csetId)
            {
                ChangesetInfo changesetLite =
                    DataQueryFactory.Get().FindChangesetByNumber(repId, csetId);

                if (changesetLite != null)
                    return changesetLite.ParentId;

                // A missing changeset yields -1, the same null id that
                // ConnectedRevisionsDataProvider uses.
                return -1;
            }
        }
    }
}

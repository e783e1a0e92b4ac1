/*
 * Finds a merge base for two changesets by walking both ancestries at once through the parent and
 * merge links the provider reports. The walk expands frontier nodes whose depth criterion is at or
 * above a threshold, then lowers the threshold to the deepest remaining frontier value. Each
 * reached changeset becomes a GraphNode whose Weight is the largest summed link weight from its
 * side's start. A changeset visited from both sides becomes a candidate scored by adding its two
 * weights. The lightest weight held by a single candidate wins, and tied weights are discarded.
 * The search stops when both frontiers empty, when they meet in one changeset, or when the best
 * candidate is lighter than the two frontiers' lightest weights summed.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    public class WeightCommonAncestor<T> : ICommonAncestor<T>
    {
        public WeightCommonAncestor(ICommonAncestorProvider<T> provider)
        {
            mProvider = provider;
        }

        /// <summary>
        /// At most one ancestor is returned; an empty list means none was found.
        /// </summary>
        public List<T> GetCommonAncestors(T srcCsetId, T dstCsetId)
        {
            T lca = GetCommonAncestor(srcCsetId, dstCsetId);
            if (mProvider.IsNullId(lca))
                return new List<T>(0);

            List<T> lcaList = new List<T>(1);
            lcaList.Add(lca);
            return lcaList;
        }

        public T GetParent(T srcCsetId)
        {
            if (!mProvider.ExistsCset(srcCsetId))
                return mProvider.GetNullId();

            return mProvider.GetParentId(srcCsetId);
        }

        public T GetCommonAncestor(T srcCsetId, T dstCsetId)
        {
            if (!mProvider.ExistsCset(srcCsetId) || !mProvider.ExistsCset(dstCsetId))
                return mProvider.GetNullId();

            // The Parents maps are each side's frontier of reached but unexpanded nodes. The
            // Visited maps hold each side's expanded nodes, and lcaCandidatesWeight holds the
            // scored common ancestors.
            Dictionary<T, GraphNode<T>> srcVisited = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> dstVisited = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> srcParents = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> dstParents = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, double> lcaCandidatesWeight = new Dictionary<T, double>();

            dstParents.Add(dstCsetId, new GraphNode<T>(dstCsetId, mProvider.GetDepthCriterion(dstCsetId)));
            srcParents.Add(srcCsetId, new GraphNode<T>(srcCsetId, mProvider.GetDepthCriterion(srcCsetId)));

            ulong currentLostDepth = GetDeepestValue(srcParents, dstParents);
            IList<T> lvlLca = new List<T>();

            while (ContinueSearching(srcParents, dstParents, lcaCandidatesWeight))
            {
                ulong deeperDepth;
                // Both frontiers expand at the threshold until the deepest remaining frontier node
                // falls below it. For example, starts at depths 10 and 7 give threshold 10. The
                // source node is expanded and its parents at depth 9 join the frontier. The
                // deepest value becomes 9, so the next level runs at 9. An ancestor added at or
                // above the threshold keeps this loop going.
                do
                {
                    CrossParentsNodes(currentLostDepth, srcParents, srcVisited, dstVisited, lvlLca);
                    CrossParentsNodes(currentLostDepth, dstParents, dstVisited, srcVisited, lvlLca);

                    deeperDepth = GetDeepestValue(srcParents, dstParents);
                }
                while (deeperDepth >= currentLostDepth && (srcParents.Count > 0 || dstParents.Count > 0));

                // Candidates met during this level are scored only once the level is done.
                AddLvlCandidates(lvlLca, lcaCandidatesWeight, srcVisited, dstVisited);
                currentLostDepth = deeperDepth;
            }

            T lca = GetLeastCommonAncestor(lcaCandidatesWeight);
            // With no unique winner, the root is the answer only when it exists and both sides
            // reached it.
            if (mProvider.IsNullId(lca) && IsRootValidCandidate(srcVisited, dstVisited))
                return mProvider.GetRootId();
            return lca;
        }

        /// <summary>
        /// Scores each common ancestor found in the level as its source weight plus its destination
        /// weight, overwriting any earlier score, then empties the list for the next level. Weights
        /// raised later by propagation do not update these scores.
        /// </summary>
        void AddLvlCandidates(
            IList<T> lvlLca,
            Dictionary<T, double> lcaCandidatesWeight,
            Dictionary<T, GraphNode<T>> srcVisited,
            Dictionary<T, GraphNode<T>> dstVisited)
        {
            if (lvlLca.Count == 0)
                return;

            foreach (T commonAncestor in lvlLca)
            {
                GraphNode<T> srcNode = srcVisited[commonAncestor];
                GraphNode<T> dstNode = dstVisited[commonAncestor];

                double weight = srcNode.Weight + dstNode.Weight;
                lcaCandidatesWeight[commonAncestor] = weight;
            }

            lvlLca.Clear();
        }

        bool IsRootValidCandidate(
            Dictionary<T, GraphNode<T>> srcVisited,
            Dictionary<T, GraphNode<T>> dstVisited)
        {
            T rootChangesetId = mProvider.GetRootId();

            if (!mProvider.ExistsCset(rootChangesetId))
                return false;

            return srcVisited.ContainsKey(rootChangesetId) &&
                dstVisited.ContainsKey(rootChangesetId);
        }

        ulong GetDeepestValue(
            Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents)
        {
            return System.Math.Max(GetDeepestValue(srcParents), GetDeepestValue(dstParents));
        }

        ulong GetDeepestValue(Dictionary<T, GraphNode<T>> parents)
        {
            ulong deepestValue = 0;
            foreach (GraphNode<T> parent in parents.Values)
                deepestValue = System.Math.Max(deepestValue, parent.Depth);
            return deepestValue;
        }

        /// <summary>
        /// The checks run in this order. Stop when both frontiers are empty. Continue while there
        /// is no candidate or no unique lightest one. Stop when both frontiers hold the same single
        /// changeset. Otherwise, stop once the best candidate's weight is below the sum of each
        /// frontier's lightest weight.
        /// </summary>
        bool ContinueSearching(
            Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents,
            Dictionary<T, double> lcaCandidatesWeight)
        {
            if (srcParents.Count == 0 && dstParents.Count == 0)
                return false;

            if (lcaCandidatesWeight.Count == 0)
                return true;

            T lca = GetLeastCommonAncestor(lcaCandidatesWeight);
            if (mProvider.IsNullId(lca))
                return true;

            if (IsSamePath(srcParents, dstParents))
                return false;

            if (IsBestLca(lcaCandidatesWeight[lca], srcParents, dstParents))
                return false;

            return true;
        }

        bool IsBestLca(
            double lcaWeight,
            Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents)
        {
            double currentWeight = GetMinWeight(srcParents) + GetMinWeight(dstParents);
            return lcaWeight < currentWeight;
        }

        double GetMinWeight(Dictionary<T, GraphNode<T>> parents)
        {
            // An empty frontier gives double.MaxValue, so once one side is exhausted any candidate
            // passes IsBestLca.
            double minWeight = double.MaxValue;
            foreach (GraphNode<T> parent in parents.Values)
            {
                minWeight = System.Math.Min(minWeight, parent.Weight);
            }
            return minWeight;
        }

        bool IsSamePath(
            Dictionary<T, GraphNode<T>> srcParents,
            Dictionary<T, GraphNode<T>> dstParents)
        {
            // True only when each frontier holds exactly one node and both nodes are the same
            // changeset.
            if (srcParents.Count != 1 || dstParents.Count != 1)
                return false;

            GraphNode<T> srcNode = GetFirst(srcParents.Values);
            GraphNode<T> dstNode = GetFirst(dstParents.Values);

            return mProvider.IsSameId(srcNode.ChangesetId, dstNode.ChangesetId);
        }

        R GetFirst<R>(ICollection<R> collection)
        {
            foreach (R value in collection)
                return value;

            return default(R);
        }

        T GetLeastCommonAncestor(Dictionary<T, double> lcaCandidatesWeight)
        {
            if (lcaCandidatesWeight.Count == 0)
                return mProvider.GetNullId();

            if (lcaCandidatesWeight.Count == 1)
                return GetFirst(lcaCandidatesWeight.Keys);

            // SortedList orders candidates by ascending weight. A weight shared by two candidates
            // is marked with the null id so that neither can win. For example, A 2.8, B 2.8 and C
            // 3.0 leave 2.8 marked and return C.
            SortedList ordered = new SortedList(lcaCandidatesWeight.Count);
            foreach (KeyValuePair<T, double> candidate in lcaCandidatesWeight)
            {
                double weight = candidate.Value;
                if (!ordered.ContainsKey(weight))
                    ordered.Add(weight, candidate.Key);
                else
                    ordered[weight] = mProvider.GetNullId();
            }

            for (int i = 0; i < ordered.Count; i++)
            {
                T candidate = (T)ordered.GetByIndex(i);
                if (!mProvider.IsNullId(candidate))
                    return candidate;
            }

            return mProvider.GetNullId();
        }

        void CrossParentsNodes(
            ulong minDepthAllowed,
            Dictionary<T, GraphNode<T>> parents,
            Dictionary<T, GraphNode<T>> visited,
            Dictionary<T, GraphNode<T>> visitedToSearch,
            IList<T> lvlLca)
        {
            // The loop enumerates a copy because the frontier gains and loses entries inside it,
            // and enumerating a Dictionary while changing it throws. Nodes added now wait for the
            // next pass.
            Dictionary<T, GraphNode<T>> input = new Dictionary<T, GraphNode<T>>(parents);

            foreach (KeyValuePair<T, GraphNode<T>> item in input)
            {
                T changesetId = item.Key;
                GraphNode<T> node = item.Value;
                // Only nodes at or above the threshold are expanded now; shallower ones stay in
                // the frontier.
                if (node.Depth >= minDepthAllowed)
                {
                    parents.Remove(changesetId);
                    visited.Add(changesetId, node);

                    AddParents(node, parents, visited);
                    // A node just expanded on this side that the other side has already visited is
                    // a common ancestor of this level.
                    IsCommonAncestor(visitedToSearch, changesetId, lvlLca);
                }
            }
        }

        void AddParents(
            GraphNode<T> node,
            Dictionary<T, GraphNode<T>> parents,
            Dictionary<T, GraphNode<T>> visited)
        {
            // The parent link weighs PARENT_SAME_BR_WEIGHT when both changesets share a branch,
            // and PARENT_WEIGHT otherwise.
            T parentChangesetId = mProvider.GetParentId(node.ChangesetId);

            if (mProvider.ExistsCset(parentChangesetId))
            {
                double weight = 0;
                if (mProvider.IsSameBranch(node.ChangesetId, parentChangesetId))
                    weight = PARENT_SAME_BR_WEIGHT;
                else
                    weight = PARENT_WEIGHT;

                AddAncestor(node, weight, parentChangesetId, parents, visited);
            }

            // Merge sources join with MERGE_WEIGHT, skipping a source equal to the parent; null
            // means the changeset has no merge links.
            IList links = mProvider.FindMergeLinksToChangeset(node.ChangesetId);

            if (links == null)
                return;

            foreach (MergeLink link in links)
            {
                T linkChangesetId = mProvider.GetLinkSource(link);
                if (parentChangesetId.Equals(linkChangesetId))
                    continue;

                if (mProvider.ExistsCset(linkChangesetId))
                    AddAncestor(node, MERGE_WEIGHT, linkChangesetId, parents, visited);
            }
        }

        /// <summary>
        /// Links the child to csetId's node. A frontier or visited node gains the child, which may
        /// raise its weight, while an unseen changeset becomes a new frontier node weighing the
        /// child's weight plus the link weight. The child remembers the ancestor so that later
        /// weight raises can flow up.
        /// </summary>
        void AddAncestor(
            GraphNode<T> child,
            double relationWeight,
            T csetId,
            Dictionary<T, GraphNode<T>> parents,
            Dictionary<T, GraphNode<T>> visited)
        {
            GraphNode<T> ancestor = null;

            if (parents.ContainsKey(csetId))
            {
                ancestor = parents[csetId];
                ancestor.AddChild(child, relationWeight);
            }
            else if (visited.ContainsKey(csetId))
            {
                ancestor = visited[csetId];
                ancestor.AddChild(child, relationWeight);
            }
            else
            {
                ancestor = new GraphNode<T>(csetId, mProvider.GetDepthCriterion(csetId), child, relationWeight);
                parents.Add(csetId, ancestor);
            }

            child.AddAncestor(ancestor);
        }

        void IsCommonAncestor(
            Dictionary<T, GraphNode<T>> visitedToSearch, T csetId, IList<T> lvlLca)
        {
            if (lvlLca.Contains(csetId))
                return;

            if (!visitedToSearch.ContainsKey(csetId))
                return;

            lvlLca.Add(csetId);
        }

        /// <summary>
        /// Same-branch parent links weigh less, so among otherwise equal paths the one along a
        /// branch line scores lower, and lower scores win.
        /// </summary>
        const double PARENT_WEIGHT = 1;
        const double PARENT_SAME_BR_WEIGHT = 0.9;
        const double MERGE_WEIGHT = 1;

        protected ICommonAncestorProvider<T> mProvider;

        /// <summary>
        /// Represents a changeset as seen from one side. Weight is the largest child weight plus
        /// link weight over its recorded children, and 0 for a start node. Whenever it grows, the
        /// new value is pushed to every recorded ancestor.
        /// </summary>
        class GraphNode<U>
        {
            public GraphNode(U csetId, ulong depth)
            {
                mChangesetId = csetId;
                mDepth = depth;
                mWeight = 0;
                mAncestors = new ArrayList();
            }

            public GraphNode(U csetId, ulong depth, GraphNode<U> child, double relationWeight) :
                this(csetId, depth)
            {
                mWeight = child.Weight + relationWeight;
                mChildren = new Hashtable();
                mChildren.Add(child, relationWeight);
            }

            public double Weight { get { return mWeight; } }
            public U ChangesetId { get { return mChangesetId; } }
            public ulong Depth { get { return mDepth; } }

            public void AddAncestor(GraphNode<U> ancestor)
            {
                mAncestors.Add(ancestor);
            }

            public void AddChild(GraphNode<U> child, double relationWeight)
            {
                // Start nodes have no child table, so links into them are ignored and their weight
                // stays 0. A child already recorded is ignored, even with a different link weight.
                if (mChildren == null || mChildren.ContainsKey(child))
                    return;

                mChildren.Add(child, relationWeight);

                // Propagate if needed the new weight
                if (mWeight < child.Weight + relationWeight)
                {
                    mWeight = child.Weight + relationWeight;
                    PropagateNewWeight();
                }
            }

            void PropagateNewWeight()
            {
                if (mAncestors == null)
                    return;

                foreach (GraphNode<U> ancestor in mAncestors)
                    ancestor.AdjustWeight(this);
            }

            void AdjustWeight(GraphNode<U> child)
            {
                if (mChildren == null)
                    return;

                // Uses the link weight stored for this child when it was added.
                double relationWeight = (double)mChildren[child];
                if (mWeight < child.Weight + relationWeight)
                {
                    mWeight = child.Weight + relationWeight;
                    PropagateNewWeight();
                }
            }

            double mWeight;
            U mChangesetId;
            ulong mDepth;
            ArrayList mAncestors;
            Hashtable mChildren;
        }
    }
}

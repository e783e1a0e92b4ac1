/*
 * Collects the added, deleted, modified and moved nodes found while diffing two trees, then writes
 * them into a DiffResult through Save. Each entry is keyed by its node and holds the parent it
 * sits under, and for changes also the base-side node. Callers report differences with the Add
 * methods and may prune them with the Remove methods or CleanAddedAndDeletedNodesMovedOutOfScope
 * before calling Save. Save empties the added set as it writes it but leaves the other sets until
 * Clear. Between KeepNewDiffs and ClearNewDiffs, each added or deleted report is also recorded in
 * side lists read through GetNewAdded and GetNewDeleted.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    class DifferenceNodesCache
    {
        /// <summary>
        /// Base record for a difference: the node on the changed side and the parent it sits under
        /// there.
        /// </summary>
        internal class NodeDiff
        {
            internal TreeNode Node { get; private set; }
            internal TreeNode ParentNode { get; private set; }

            internal NodeDiff(TreeNode node, TreeNode parentNode)
            {
                Node = node;
                ParentNode = parentNode;
            }
        }

        /// <summary>
        /// A difference that also carries its counterpart node on the base side.
        /// </summary>
        internal class NodeModified : NodeDiff
        {
            internal TreeNode BaseNode { get; private set; }

            internal NodeModified(TreeNode node, TreeNode parentNode, TreeNode baseNode)
                : base(node, parentNode)
            {
                BaseNode = baseNode;
            }
        }

        /// <summary>
        /// A moved node: BaseNode and BaseParent give where it was, Node and ParentNode where it is
        /// now, and MovedType gathers flags across repeated reports.
        /// </summary>
        internal class NodeMoved : NodeModified
        {
            internal MovedType MovedType { get; private set; }
            internal TreeNode BaseParent { get; private set; }

            internal NodeMoved(
                MovedType movedType,
                TreeNode node, TreeNode parentNode,
                TreeNode baseNode, TreeNode baseParent) : base(node, parentNode, baseNode)
            {
                MovedType = movedType;
                BaseParent = baseParent;
            }

            internal void UpdateType(MovedType movedType)
            {
                // Only a report whose flags are all held already leaves the type unchanged.
                if ((MovedType & movedType) == movedType)
                    return;

                // Otherwise merges the reported flags in; for example, held flags 1 and reported
                // flags 2 give 3.
                MovedType |= movedType;
            }
        }

        /// <summary>
        /// When true, AddAddedNodes and AddDeletedNodes also append each reported node to mNewAdded
        /// or mNewDeleted.
        /// </summary>
        bool mbSavingNewDiffs;
        Dictionary<TreeNode, NodeModified> mModified =
            new Dictionary<TreeNode, NodeModified>();
        Dictionary<TreeNode, NodeMoved> mMoved =
            new Dictionary<TreeNode, NodeMoved>();
        /// <summary>
        /// Maps each added node to the parent it was reported under; mDeleted does the same for
        /// deleted nodes.
        /// </summary>
        Dictionary<TreeNode, TreeNode> mAdded =
            new Dictionary<TreeNode, TreeNode>();
        Dictionary<TreeNode, TreeNode> mDeleted =
            new Dictionary<TreeNode, TreeNode>();
        /// <summary>
        /// Hold every node reported while recording is on, in report order and including repeats,
        /// unlike the de-duplicating dictionaries.
        /// </summary>
        List<TreeNode> mNewAdded = new List<TreeNode>();
        List<TreeNode> mNewDeleted = new List<TreeNode>();

        internal bool HasDeleted { get { return mDeleted.Count > 0; } }

        internal void AddAddedNodes(IList<TreeNode> nodes, TreeNode parentNode)
        {
            if ((nodes == null) || (nodes.Count == 0))
                return;

            foreach (TreeNode node in nodes)
            {
                // Recording happens before the duplicate check, so a node already in mAdded is
                // still listed again in mNewAdded.
                if (mbSavingNewDiffs)
                    mNewAdded.Add(node);

                // The first report of a node wins; a later report with another parent is ignored.
                if (mAdded.ContainsKey(node))
                    continue;

                mAdded.Add(node, parentNode);
            }
        }

        internal void AddDeletedNodes(IList<TreeNode> nodes, TreeNode parentNode)
        {
            if ((nodes == null) || (nodes.Count == 0))
                return;

            foreach (TreeNode node in nodes)
            {
                if (mbSavingNewDiffs)
                    mNewDeleted.Add(node);

                if (mDeleted.ContainsKey(node))
                    continue;

                mDeleted.Add(node, parentNode);
            }
        }

        /// <summary>
        /// Only the first report of a node is kept; later parent or base values for the same node
        /// are dropped.
        /// </summary>
        internal void AddModified(TreeNode node, TreeNode parentNode, TreeNode baseNode)
        {
            if (mModified.ContainsKey(node))
                return;

            mModified.Add(node, new NodeModified(node, parentNode, baseNode));
        }

        /// <summary>
        /// Creates a moved entry on first report; later reports keep the original parents and base
        /// node and only merge the move flags.
        /// </summary>
        internal void AddMoved(
            MovedType movedType, TreeNode node, TreeNode parentNode, TreeNode baseNode, TreeNode baseParent)
        {
            NodeMoved existingMoved;
            if (!mMoved.TryGetValue(node, out existingMoved))
            {
                mMoved.Add(node, new NodeMoved(
                    movedType, node, parentNode, baseNode, baseParent));
                return;
            }

            existingMoved.UpdateType(movedType);
        }

        /// <summary>
        /// Writes added, deleted, modified and moved differences in that order; the added set is
        /// emptied as it is written.
        /// </summary>
        internal void Save(DiffResult diffResult)
        {
            SaveAdded(diffResult);
            SaveDeleted(diffResult);
            SaveModified(diffResult);
            SaveMoved(diffResult);
        }

        /// <summary>
        /// Leaves mbSavingNewDiffs as it was, so recording continues if it was on.
        /// </summary>
        internal void Clear()
        {
            mAdded.Clear();
            mNewAdded.Clear();
            mDeleted.Clear();
            mNewDeleted.Clear();
            mModified.Clear();
            mMoved.Clear();
        }

        /// <summary>
        /// Returns the dictionary's live key view, which changes as nodes are added or removed, and
        /// enumerating it while the cache changes throws.
        /// </summary>
        internal ICollection<TreeNode> GetAdded()
        {
            return mAdded.Keys;
        }

        internal ICollection<TreeNode> GetDeleted()
        {
            return mDeleted.Keys;
        }

        /// <summary>
        /// Hands out the live dictionary, so changes the caller makes alter what Save writes.
        /// </summary>
        internal Dictionary<TreeNode, TreeNode> GetDeletedDictionary()
        {
            return mDeleted;
        }

        /// <summary>
        /// Returns null when the node was never reported as added.
        /// </summary>
        internal TreeNode GetAddedParentNode(TreeNode addedNode)
        {
            TreeNode result = null;
            mAdded.TryGetValue(addedNode, out result);
            return result;
        }

        internal TreeNode GetDeletedParentNode(TreeNode deletedNode)
        {
            TreeNode result = null;
            mDeleted.TryGetValue(deletedNode, out result);
            return result;
        }

        internal void RemoveAdded(TreeNode addedNode)
        {
            mAdded.Remove(addedNode);
        }

        internal void RemoveDeleted(TreeNode deletedNode)
        {
            mDeleted.Remove(deletedNode);
        }

        internal void RemoveMoved(TreeNode movedNode)
        {
            mMoved.Remove(movedNode);
        }

        internal void RemoveModified(TreeNode modifiedNode)
        {
            mModified.Remove(modifiedNode);
        }

        /// <summary>
        /// Starts recording; ClearNewDiffs empties the lists and stops it.
        /// </summary>
        internal void KeepNewDiffs()
        {
            mbSavingNewDiffs = true;
        }

        internal void ClearNewDiffs()
        {
            mNewAdded.Clear();
            mNewDeleted.Clear();
            mbSavingNewDiffs = false;
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        internal IList<TreeNode> GetNewAdded()
        {
            return mNewAdded;
        }

        internal IList<TreeNode> GetNewDeleted()
        {
            return mNewDeleted;
        }

        /// <summary>
        /// Drops any added or deleted entry whose declaration Id matches a moved node, leaving that
        /// change only in the moved set.
        /// </summary>
        internal void CleanAddedAndDeletedNodesMovedOutOfScope()
        {
            CleanNodesMovedOutOfScope(mAdded);
            CleanNodesMovedOutOfScope(mDeleted);
        }

        void CleanNodesMovedOutOfScope(
            Dictionary<TreeNode, TreeNode> nodesToClean)
        {
            if (nodesToClean.Count == 0 || mMoved.Count == 0)
                return;

            // Iterates over a copy of the keys because removing from a Dictionary while
            // enumerating it throws.
            List<TreeNode> nodesToRemove = new List<TreeNode>(nodesToClean.Keys);

            foreach (TreeNode node in nodesToRemove)
            {
                if (!IsMoved(node))
                    continue;

                nodesToClean.Remove(node);
            }
        }

        /// <summary>
        /// Matches by declaration Id, not by node reference, so the node checked can come from
        /// another tree than the moved one; each call scans all moved nodes.
        /// </summary>
        bool IsMoved(TreeNode deleted)
        {
            foreach (TreeNode movedNode in mMoved.Keys)
            {
                if (movedNode.Declaration.Id != deleted.Declaration.Id)
                    continue;

                return true;
            }

            return false;
        }

        void SaveAdded(DiffResult diffResult)
        {
            if (mAdded.Count == 0)
                return;

            AddSortedAddedDifference(diffResult);
        }

        /// <summary>
        /// Emits parents before children: a node is held back while its parent is still pending in
        /// mAdded, and each outer pass retries the rest. With A added under the root and B added
        /// under A, if B is visited first it is skipped, A is written and removed, and B is written
        /// later in the same pass or on the next one.
        /// </summary>
        void AddSortedAddedDifference(DiffResult diffResult)
        {
            while (mAdded.Count != 0)
            {
                // Copies the keys so nodes can be removed inside the loop.
                foreach (TreeNode addedNode in new List<TreeNode>(mAdded.Keys))
                {
                    if (mAdded.ContainsKey(GetAddedParentNode(addedNode)))
                        continue;

                    AddAddedDifference(diffResult, addedNode, GetAddedParentNode(addedNode));
                    mAdded.Remove(addedNode);
                }
            }
        }

        void SaveDeleted(DiffResult diffResult)
        {
            if (mDeleted.Count == 0)
                return;

            foreach (KeyValuePair<TreeNode, TreeNode> nodeWithParent in mDeleted)
            {
                AddDeletedDifference(diffResult, nodeWithParent.Key, nodeWithParent.Value);
            }
        }

        void SaveModified(DiffResult diffResult)
        {
            if (mModified.Count == 0)
                return;

            foreach (NodeModified node in mModified.Values)
            {
                AddModifiedDifference(diffResult, node.Node, node.ParentNode, node.BaseNode);
            }
        }

        void SaveMoved(DiffResult diffResult)
        {
            if (mMoved.Count == 0)
                return;

            foreach (NodeMoved node in mMoved.Values)
            {
                AddMovedDifference(
                    diffResult, node.MovedType, node.Node, node.ParentNode, node.BaseNode, node.BaseParent);
            }
        }

        void AddAddedDifference(
            DiffResult diffResult, TreeNode node, TreeNode parentNode)
        {
            diffResult.AddAdded(
                node.Declaration,
                parentNode.Declaration.Id,
                TreeOperations.GetPosition(parentNode, node));
        }

        void AddDeletedDifference(
            DiffResult diffResult, TreeNode node, TreeNode parentNode)
        {
            // Unlike the other kinds, a deleted difference is passed the whole node rather than
            // its declaration.
            diffResult.AddDeleted(
                node,
                parentNode.Declaration.Id,
                TreeOperations.GetPosition(parentNode, node));
        }

        void AddModifiedDifference(
            DiffResult diffResult, TreeNode node, TreeNode parentNode, TreeNode baseNode)
        {
            diffResult.AddModified(
                node.Declaration,
                parentNode.Declaration.Id,
                TreeOperations.GetPosition(parentNode, node),
                baseNode.Declaration);
        }

        /// <summary>
        /// The moved record's Node and ParentNode become the destination, its BaseNode and
        /// BaseParent the source.
        /// </summary>
        void AddMovedDifference(
            DiffResult diffResult, MovedType movedType, TreeNode dstNode, TreeNode dstParentNode, TreeNode srcNode, TreeNode srcParentNode)
        {
            diffResult.AddMoved(
                movedType,
                dstNode,
                dstParentNode.Declaration.Id,
                TreeOperations.GetPosition(dstParentNode, dstNode),
                srcNode.Declaration,
                srcParentNode.Declaration.Id,
                TreeOperations.GetPosition(srcParentNode, srcNode));
        }
    }
}

/*
 * Detects declarations that moved to a different parent by pairing nodes the DifferenceNodesCache
 * holds as added with nodes it holds as deleted under another parent. A first pass compares only
 * the top-level added and deleted nodes. If deleted nodes and unmatched added nodes remain, every
 * deleted node is flattened with its descendants into mExpandedDeleted. Further passes then run
 * over mExpandedAdded, replacing each unmatched added node by its direct children, until either
 * dictionary is empty. Each match copies the deleted node's Id onto the added one, records the
 * move, diffs the pair and removes both.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class MoveOutOfScopeSearcher
    {
        internal MoveOutOfScopeSearcher(
            DiffNode diffNode,
            DifferenceNodesCache diffCache, ManualMatches manualMatches)
        {
            mDiffNode = diffNode;
            mDifferencesCache = diffCache;
            mManualMatches = manualMatches;
        }

        internal void FindMovesOutOfScope(
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // With nothing deleted no move is possible; instead the added subtrees are registered
            // in the cache level by level, each child under its own node, iterating a snapshot
            // taken before the cache is extended.
            if (!mDifferencesCache.HasDeleted)
            {
                ExpandAddedNodesOnCache(new List<TreeNode>(mDifferencesCache.GetAdded()));
                return;
            }

            DoFindMovesOutOfScope(textSettings, formatter);

            mDifferencesCache.CleanAddedAndDeletedNodesMovedOutOfScope();
        }

        void DoFindMovesOutOfScope(
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            FindMovesOutOfScope(mDifferencesCache.GetAdded(),
                mDifferencesCache.GetDeleted(),
                textSettings, formatter);

            // Expansion is skipped when the first pass left no deleted nodes or no unmatched added
            // node to descend into.
            if (!mDifferencesCache.HasDeleted ||
                mExpandedAdded == null ||
                mExpandedAdded.Count == 0)
                return;

            // From here mExpandedDeleted is non-null, which switches ExpandAdded,
            // AddToExpandedDeleted and GetDeletedParentNode to their expanded behaviour.
            ExpandDeletedList();

            // Each pass receives the live key collections; the dictionaries shrink as nodes match
            // or drop out and gain children as unmatched nodes are expanded.
            while (mExpandedAdded.Count != 0 && mExpandedDeleted.Count != 0)
            {
                FindMovesOutOfScope(mExpandedAdded.Keys,
                    mExpandedDeleted.Keys,
                    textSettings, formatter);
            }
        }


        void FindMovesOutOfScope(
            ICollection<TreeNode> addedCollection,
            ICollection<TreeNode> deletedList,
            TextComparer.Settings textSettings,
            IFormatter formatter
            )
        {
            // A copy is iterated because AddMoved removes from, and ExpandAdded rewrites, the
            // collection that may have been passed in, such as mExpandedAdded.Keys; the copy is
            // also handed to GetMatchingNode.
            List<TreeNode> addedList = new List<TreeNode>(addedCollection);

            ICollection<TreeNode> addedWithoutMatch =
                new List<TreeNode>();

            foreach (TreeNode added in addedList)
            {
                List<TreeNode> deletedCandidates =
                    GetDeletedCandidates(added, deletedList);

                if (deletedCandidates.Count == 0)
                {
                    addedWithoutMatch.Add(added);
                    continue;
                }

                TreeNode matching = mDiffNode.GetMatchingNode(added,
                    deletedCandidates,
                    addedList,
                    textSettings, formatter);

                if (matching == null)
                {
                    addedWithoutMatch.Add(added);
                    continue;
                }

                AddMoved(matching, added,
                    textSettings, formatter);
            }

            // With no deleted nodes left there is nothing to descend for; otherwise unmatched
            // added nodes are expanded for the next pass.
            if (deletedList.Count == 0)
                return;

            ExpandAdded(addedWithoutMatch);
        }

        void SaveMovedNodeDifferences(
            TreeNode deletedNode,
            TreeNode addedNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // KeepNewDiffs and ClearNewDiffs bracket the diff so GetNewAdded and GetNewDeleted
            // return what this moved pair produced; those join the expanded pools, though new
            // deleted nodes are kept only once mExpandedDeleted exists.
            mDifferencesCache.KeepNewDiffs();

            SaveModifiedNodeDifferences(deletedNode, addedNode, textSettings, formatter);

            AddToExpandedAdded(mDifferencesCache.GetNewAdded());

            AddToExpandedDeleted(mDifferencesCache.GetNewDeleted());

            mDifferencesCache.ClearNewDiffs();
        }

        void SaveModifiedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mDiffNode.Diff(
                srcNode,
                dstNode,
                textSettings,
                formatter);

            // Indentation and empty-line changes are ignored here, so a declaration that was only
            // reindented by the move is not reported as modified.
            if (!TreeNodeComparer.Modifies(srcNode, dstNode,
                    textSettings, formatter,
                    CompareOptions.IgnoreIndent | CompareOptions.IgnoreEmptyLines))
                return;

            mDifferencesCache.AddModified(dstNode,
                mDifferencesCache.GetAddedParentNode(dstNode), srcNode);
        }

        /// <summary>
        /// Example: a node added under class B and deleted from class A qualifies when both have
        /// the same declaration type, A's Id differs from B's, no manual unmatch forbids the pair
        /// and MovedCandidateChecker allows it; if deleted from B itself it is skipped.
        /// </summary>
        List<TreeNode> GetDeletedCandidates(TreeNode added,
            ICollection<TreeNode> deletedList)
        {
            List<TreeNode> result = new List<TreeNode>();

            TreeNode addedParent =
                mDifferencesCache.GetAddedParentNode(added);

            // An added node whose parent the cache cannot give has no candidates at all.
            if (addedParent == null)
                return result;

            foreach (TreeNode candidate in deletedList)
            {
                if (mManualMatches.IsManualUnmatchedNode(candidate,added))
                    continue;

                // Matched parents share an Id, so equal parent Ids mean the node stayed within the
                // same scope and is not an out-of-scope move.
                if (GetDeletedParentNode(candidate).Declaration.Id ==
                    addedParent.Declaration.Id)
                    continue;

                if (!DeclarationComparer.EqualsType(
                        candidate.Declaration, added.Declaration))
                    continue;

                if (!MovedCandidateChecker.CanBeMoved(candidate, added))
                    continue;

                result.Add(candidate);
            }

            return result;
        }

        void ExpandDeletedList()
        {
            mExpandedDeleted = new Dictionary<TreeNode, TreeNode>();

            AddToExpandedDeleted(mDifferencesCache.GetDeleted());
        }

        /// <summary>
        /// Maps every descendant to its immediate parent, depth first, so a deleted node nested at
        /// any depth can be a candidate and its old parent can be looked up.
        /// </summary>
        void ExpandDeleted(TreeNode deleted)
        {
            if (!deleted.HasChildren)
                return;

            foreach (TreeNode child in deleted.Children)
            {
                mExpandedDeleted.Add(child, deleted);

                ExpandDeleted(child);
            }
        }

        /// <summary>
        /// Before expansion starts, unmatched added nodes are simply queued with their parents;
        /// afterwards each is replaced by its direct children, one level per pass.
        /// </summary>
        void ExpandAdded(ICollection<TreeNode> addedToBeExpanded)
        {
            if (mExpandedDeleted == null)
            {
                AddToExpandedAdded(addedToBeExpanded);
                return;
            }

            ExpandFirstLevelChildren(addedToBeExpanded);
        }

        void ExpandFirstLevelChildren(ICollection<TreeNode> addedList)
        {
            if (addedList == null || addedList.Count == 0)
                return;

            if (mExpandedAdded == null)
                mExpandedAdded = new Dictionary<TreeNode, TreeNode>();

            foreach (TreeNode added in addedList)
            {
                // The unmatched node leaves the pool, so a node without children drops out for
                // good, which lets the pass loop run dry.
                mExpandedAdded.Remove(added);

                ExpandFirstLevelChildren(added);
            }
        }

        void ExpandFirstLevelChildren(TreeNode added)
        {
            if (!added.HasChildren)
                return;

            foreach (TreeNode child in added.Children)
            {
                mExpandedAdded.Add(child, added);
            }

            // The children are also registered in the cache as added under their parent, so cache
            // lookups of their added parent succeed in later passes.
            mDifferencesCache.AddAddedNodes(added.Children, added);
        }


        void AddToExpandedAdded(ICollection<TreeNode> addedList)
        {
            if (mExpandedAdded == null)
                mExpandedAdded = new Dictionary<TreeNode, TreeNode>();

            foreach (TreeNode added in addedList)
            {
                mExpandedAdded.Add(added,
                    mDifferencesCache.GetAddedParentNode(added));
            }
        }

        void AddToExpandedDeleted(ICollection<TreeNode> deletedList)
        {
            // Before ExpandDeletedList runs, deleted nodes are not tracked here.
            if (mExpandedDeleted == null)
                return;

            foreach (TreeNode deleted in deletedList)
            {
                mExpandedDeleted.Add(deleted,
                    mDifferencesCache.GetDeletedParentNode(deleted));
                ExpandDeleted(deleted);
            }
        }

        void AddMoved(TreeNode deletedNode, TreeNode addedNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Copying the Id also makes the children of the two nodes see parents with equal Ids,
            // so they are not treated as moved out of scope.
            addedNode.Declaration.Id = deletedNode.Declaration.Id;

            // Both parents are read before RemoveDeletedFromExpanded, which deletes the entry
            // GetDeletedParentNode would consult.
            TreeNode deletedParent = GetDeletedParentNode(deletedNode);
            TreeNode addedParent =
                mDifferencesCache.GetAddedParentNode(addedNode);

            mDifferencesCache.AddMoved(
                GetMovedType(deletedNode, addedNode),
                addedNode,
                addedParent,
                deletedNode,
                deletedParent);

            // The deleted node's descendants leave the pool too, so parts of a moved subtree are
            // not matched again on their own.
            RemoveAddedFromExpanded(addedNode);
            RemoveDeletedFromExpanded(deletedNode);

            SaveMovedNodeDifferences(deletedNode, addedNode, textSettings, formatter);

            mDifferencesCache.RemoveAdded(addedNode);
            mDifferencesCache.RemoveDeleted(deletedNode);
        }

        /// <summary>
        /// Every move here changes parent, and Renamed is added as a flag: a method moved to
        /// another class and renamed yields ParentChanged | Renamed.
        /// </summary>
        MovedType GetMovedType(TreeNode deletedNode, TreeNode addedNode)
        {
            MovedType movedType = MovedType.ParentChanged;

            if (!TreeNodeComparer.Renames(deletedNode, addedNode))
                return movedType;

            movedType |= MovedType.Renamed;

            return movedType;
        }

        void RemoveAddedFromExpanded(TreeNode addedNode)
        {
            if (mExpandedAdded == null)
                return;

            mExpandedAdded.Remove(addedNode);
        }

        void RemoveDeletedFromExpanded(TreeNode deletedNode)
        {
            if (mExpandedDeleted == null)
                return;

            mExpandedDeleted.Remove(deletedNode);

            if (!deletedNode.HasChildren)
                return;

            foreach (TreeNode children in deletedNode.Children)
            {
                RemoveDeletedFromExpanded(children);
            }
        }

        /// <summary>
        /// Uses mExpandedDeleted once it exists and returns null for a node not in it; before that,
        /// the cache answers.
        /// </summary>
        TreeNode GetDeletedParentNode(TreeNode deletedNode)
        {
            if (mExpandedDeleted == null)
                return mDifferencesCache.GetDeletedParentNode(deletedNode);

            TreeNode result = null;
            mExpandedDeleted.TryGetValue(deletedNode, out result);
            return result;
        }

        void ExpandAddedNodesOnCache(ICollection<TreeNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return;

            foreach(var node in nodes)
            {
                mDifferencesCache.AddAddedNodes(node.Children, node);
                ExpandAddedNodesOnCache(node.Children);
            }
        }

        DiffNode mDiffNode;
        DifferenceNodesCache mDifferencesCache;
        ManualMatches mManualMatches;

        /// <summary>
        /// Candidate added nodes, each mapped to its added parent; null until first needed.
        /// </summary>
        Dictionary<TreeNode, TreeNode> mExpandedAdded;
        /// <summary>
        /// Deleted nodes and all their descendants, each mapped to its deleted parent; null during
        /// the first pass.
        /// </summary>
        Dictionary<TreeNode, TreeNode> mExpandedDeleted;
    }
}

/*
 * Decides which source-side changes the semantic merge can apply on its own, and writes every
 * result into the SemanticMergeResult given to the constructor. CalculateOperationsToApply copies
 * the source adds, modifies, moves and deletes into the matching to-apply lists. It then strips
 * each difference that was discarded or that belongs to a conflict or warning.
 * FilterConflictsAndOperationsUnderAddInConflict finds, by declaration id, every node nested below
 * a container that is the subject of an evil-twin, add/move or add/delete conflict, and drops the
 * to-apply operations and conflicts that touch those nodes. CleanUnnecessaryMovesToApply removes
 * moves that leave a declaration exactly where its base version was.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    class OperationsToApplyFilter
    {
        /// <summary>
        /// The merge result is the only state the filter reads and writes. Its to-apply and
        /// conflict lists are changed in place, so callers see every effect through that same
        /// object.
        /// </summary>
        internal OperationsToApplyFilter(SemanticMergeResult mergeResult)
        {
            mMergeResult = mergeResult;
        }

        /// <summary>
        /// Each step fills one to-apply list from the matching source differences and then removes
        /// the entries already claimed by conflicts or discards. In the code here no step reads
        /// another step's list.
        /// </summary>
        internal void CalculateOperationsToApply(DiffResult srcDiffs)
        {
            CalculateAddsToApply(srcDiffs);
            CalculateModifiesToApply(srcDiffs);
            CalculateMovesToApply(srcDiffs);
            CalculateDeletesToApply(srcDiffs);
        }

        /// <summary>
        /// The three Fill calls must come before the filtering step, which uses the sets they
        /// build. They also read the conflict lists before that step prunes them.
        /// </summary>
        internal void FilterConflictsAndOperationsUnderAddInConflict(
            TreeNode srcTree,
            TreeNode dstTree)
        {
            // Both sets map a declaration id to its tree node: one holds nodes from the source
            // tree, the other nodes from the destination tree. All three Fill calls share them, so
            // a node reached through several conflicts is stored once.
            Dictionary<long, TreeNode> srcItemsUnderAdd =
                new Dictionary<long, TreeNode>();
            Dictionary<long, TreeNode> dstItemsUnderAdd =
                new Dictionary<long, TreeNode>();

            FillNodesUnderEvilTwins(
                srcTree, dstTree,
                srcItemsUnderAdd, dstItemsUnderAdd);

            FillNodesUnderAddMoveConflicts(
                srcTree, dstTree,
                srcItemsUnderAdd, dstItemsUnderAdd);

            FillNodesUnderAddDeleteConflicts(
                srcTree, dstTree,
                srcItemsUnderAdd, dstItemsUnderAdd);

            FilterOperationsAndConflictUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd);
        }

        internal void CleanUnnecessaryMovesToApply()
        {
            // Walks the list from the end so that RemoveAt does not shift entries still to be
            // visited.
            for (int i = mMergeResult.MovesToApply.Count - 1; i >= 0; i--)
            {
                DiffMoved movedToApply = mMergeResult.MovesToApply[i] as DiffMoved;

                // A move is kept as soon as its identifier, parent or position differs from the
                // base.
                if (movedToApply.BaseDeclaration.Identifier !=
                    movedToApply.Declaration.Identifier)
                    continue;

                if (movedToApply.BaseParentId != movedToApply.ParentId)
                    continue;

                if (movedToApply.BasePosition != movedToApply.Position)
                    continue;

                // Reached only when all three match. For example, a move with base parent 10, base
                // position 3 and identifier Foo that still has parent 10, position 3 and
                // identifier Foo changes nothing and is dropped, while a move that only renames
                // Foo is kept.
                mMergeResult.MovesToApply.RemoveAt(i);
            }
        }

        void CalculateAddsToApply(DiffResult srcDiffs)
        {
            // AddDifferences receives every source add. The calls below then remove the adds that
            // are discarded or tied up in evil-twin, add/move or add/delete conflicts.
            mMergeResult.AddDifferences(srcDiffs.Added, mMergeResult.AddsToApply);

            // The CleanDifferences overload is picked at compile time from the element type of the
            // second list. Conflicts remove their SrcDiff, plain differences remove themselves,
            // and delete/delete warnings remove both of their deletes.
            CleanDifferences(mMergeResult.AddsToApply, mMergeResult.DiscardedAdded);
            CleanDifferences(mMergeResult.AddsToApply, mMergeResult.EvilTwins);
            CleanDifferences(mMergeResult.AddsToApply, mMergeResult.AddedMoved);
            CleanDifferences(mMergeResult.AddsToApply, mMergeResult.AddedDeleted);
        }

        void CalculateMovesToApply(DiffResult srcDiffs)
        {
            mMergeResult.AddDifferences(srcDiffs.Moved, mMergeResult.MovesToApply);

            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.DiscardedMoved);
            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.MovedAdded);
            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.DivergentMoved);
            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.MovedEvilTwins);
            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.CycleMoved);
            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.MovedDeleted);
            CleanDifferences(mMergeResult.MovesToApply, mMergeResult.MovedSourceDeleted);
        }

        void CalculateDeletesToApply(DiffResult srcDiffs)
        {
            mMergeResult.AddDifferences(srcDiffs.Deleted, mMergeResult.DeletesToApply);

            CleanDifferences(mMergeResult.DeletesToApply, mMergeResult.DiscardedDeleted);
            CleanDifferences(mMergeResult.DeletesToApply, mMergeResult.DeletedAdded);
            CleanDifferences(mMergeResult.DeletesToApply, mMergeResult.DeletedModified);
            CleanDifferences(mMergeResult.DeletesToApply, mMergeResult.DeletedMoved);
            CleanDifferences(mMergeResult.DeletesToApply, mMergeResult.DeletedMovedSource);
            CleanDifferences(mMergeResult.DeletesToApply, mMergeResult.DeletedDeletedWarning);
        }

        void CalculateModifiesToApply(DiffResult srcDiffs)
        {
            mMergeResult.AddDifferences(srcDiffs.Modified, mMergeResult.ModifiesToApply);

            CleanDifferences(mMergeResult.ModifiesToApply, mMergeResult.DiscardedModified);
            CleanDifferences(mMergeResult.ModifiesToApply, mMergeResult.ModifiedModified);
            CleanDifferences(mMergeResult.ModifiesToApply, mMergeResult.ModifiedDeleted);
        }

        /// <summary>
        /// Only the source side of each conflict is removed; DstDiff is never looked at. Remove
        /// takes out the first equal entry and ignores one that is absent, so a conflict whose
        /// source difference never reached this list does nothing.
        /// </summary>
        void CleanDifferences(
            IList<Difference> diffs,
            IList<Conflict> conflictsList)
        {
            // The early return is only a shortcut, since iterating an empty list would remove
            // nothing anyway.
            if (conflictsList.Count == 0)
                return;

            foreach (Conflict conflict in conflictsList)
            {
                diffs.Remove(conflict.SrcDiff);
            }
        }

        /// <summary>
        /// Each listed difference is removed from diffs by equality, and entries that diffs does
        /// not hold are skipped by Remove.
        /// </summary>
        void CleanDifferences(
            IList<Difference> diffs,
            IList<Difference> diffsToRemove)
        {
            if (diffsToRemove.Count == 0)
                return;

            foreach (Difference conflict in diffsToRemove)
            {
                diffs.Remove(conflict);
            }
        }

        /// <summary>
        /// Each warning carries one delete per side. Both are removed, so whichever of them sits in
        /// diffs is dropped, and Remove just returns false for the other.
        /// </summary>
        void CleanDifferences(
            List<Difference> diffs,
            List<DeleteDeleteWarning> warningsToRemove
        )
        {
            foreach(var warning in warningsToRemove)
            {
                diffs.Remove(warning.SrcDelete);
                diffs.Remove(warning.DstDelete);
            }
        }


        /// <summary>
        /// Does nothing when neither tree yielded nested nodes. Only the source set prunes the
        /// to-apply lists, which were filled from source differences. Both sets are checked for
        /// conflicts, which can point at either side. DeletesToApply is not pruned here.
        /// </summary>
        void FilterOperationsAndConflictUnderAddInConflict(
            Dictionary<long, TreeNode> srcItemsUnderAdd,
            Dictionary<long, TreeNode> dstItemsUnderAdd)
        {
            if (!HasAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd))
                return;

            FilterOperationsToApplyUnderAddInConflict(
                srcItemsUnderAdd, mMergeResult.AddsToApply);

            FilterOperationsToApplyUnderAddInConflict(
                srcItemsUnderAdd, mMergeResult.MovesToApply);

            FilterOperationsToApplyUnderAddInConflict(
                srcItemsUnderAdd, mMergeResult.ModifiesToApply);

            // The pruned conflict lists include the five that produced the sets. The container
            // conflicts themselves survive, because only descendants are put in the sets, never
            // the container node.
            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.ModifiedModified);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.DivergentMoved);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.CycleMoved);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.MovedEvilTwins);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.AddedMoved);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.MovedAdded);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.MovedDeleted);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.DeletedMoved);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.MovedSourceDeleted);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.DeletedMovedSource);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.ModifiedDeleted);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.DeletedModified);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.AddedDeleted);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.DeletedAdded);

            FilterConflictsUnderAddInConflict(
                srcItemsUnderAdd, dstItemsUnderAdd,
                mMergeResult.EvilTwins);
        }

        void FilterOperationsToApplyUnderAddInConflict(
            Dictionary<long, TreeNode> srcItemsUnderAdds,
            List<Difference> operationsToApply)
        {
            if (srcItemsUnderAdds == null ||
                srcItemsUnderAdds.Count == 0)
                return;

            Difference operation;

            // Walks backwards so RemoveAt keeps unvisited indexes valid. An operation is dropped
            // when its declaration id is one of the nested source nodes.
            for (int i = operationsToApply.Count - 1; i >= 0; i--)
            {
                operation = operationsToApply[i];

                if (!srcItemsUnderAdds.ContainsKey(operation.Declaration.Id))
                    continue;

                operationsToApply.RemoveAt(i);
            }
        }

        /// <summary>
        /// A conflict is removed if its source declaration is nested under a conflicting source
        /// add, or if it has a destination difference whose declaration is nested under a
        /// conflicting destination add. For example, with source set {5} and destination set {9},
        /// conflicts whose SrcDiff and DstDiff ids are (5, 2) or (3, 9) are removed, and (3, 2) is
        /// kept.
        /// </summary>
        void FilterConflictsUnderAddInConflict(
            Dictionary<long, TreeNode> srcItemsUnderAdds,
            Dictionary<long, TreeNode> dstItemsUnderAdds,
            List<Conflict> conflicts)
        {
            for (int i = conflicts.Count - 1; i >= 0; i--)
            {
                Conflict conflict = conflicts[i];

                if (srcItemsUnderAdds != null && 
                    srcItemsUnderAdds.ContainsKey(conflict.SrcDiff.Declaration.Id))
                {
                    conflicts.RemoveAt(i);
                    continue;
                }

                // A conflict with no destination difference is judged on the source side alone.
                if (conflict.DstDiff == null)
                    continue;

                if (dstItemsUnderAdds == null)
                    continue;

                if (!dstItemsUnderAdds.ContainsKey(conflict.DstDiff.Declaration.Id))
                    continue;

                conflicts.RemoveAt(i);
            }
        }

        void FillNodesUnderEvilTwins(
            TreeNode srcTree,
            TreeNode dstTree,
            Dictionary<long, TreeNode> srcItemsUnderAddsInConflict,
            Dictionary<long, TreeNode> dstItemsUnderAddsInConflict)
        {
            foreach(var evilTwin in mMergeResult.EvilTwins)
            {
                // Only container declarations are expanded; the tree nodes of other declarations
                // are never searched for children.
                if (!(evilTwin.SrcDiff.Declaration is ContainerDeclaration))
                    continue;

                // The evil twin declaration won't have the correct syncplit because now it's an add.
                // The best workaround is to fill from both sides.
                FillItemsUnderAddCache(
                    srcTree, evilTwin.SrcDiff, srcItemsUnderAddsInConflict);

                FillItemsUnderAddCache(
                    dstTree, evilTwin.DstDiff, dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// For AddedMoved the added side is read from SrcDiff against the source tree, and for
        /// MovedAdded from DstDiff against the destination tree. Each subtree therefore lands in
        /// the set for the tree it was found in.
        /// </summary>
        void FillNodesUnderAddMoveConflicts(
            TreeNode srcTree,
            TreeNode dstTree,
            Dictionary<long, TreeNode> srcItemsUnderAddsInConflict,
            Dictionary<long, TreeNode> dstItemsUnderAddsInConflict)
        {
            foreach (var addedMoved in mMergeResult.AddedMoved)
            {
                if (!(addedMoved.SrcDiff.Declaration is ContainerDeclaration))
                    continue;
                FillItemsUnderAddCache(
                    srcTree, addedMoved.SrcDiff, srcItemsUnderAddsInConflict);
            }

            foreach (var movedAdded in mMergeResult.MovedAdded)
            {
                if (!(movedAdded.DstDiff.Declaration is ContainerDeclaration))
                    continue;
                FillItemsUnderAddCache(
                    dstTree, movedAdded.DstDiff, dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// Mirrors the add/move case: AddedDeleted conflicts expand the source add in srcTree, and
        /// DeletedAdded conflicts expand the destination add in dstTree.
        /// </summary>
        internal void FillNodesUnderAddDeleteConflicts(
            TreeNode srcTree,
            TreeNode dstTree,
            Dictionary<long, TreeNode> srcItemsUnderAddsInConflict,
            Dictionary<long, TreeNode> dstItemsUnderAddsInConflict)
        {
            foreach (var addedDeleted in mMergeResult.AddedDeleted)
            {
                if (!(addedDeleted.SrcDiff.Declaration is ContainerDeclaration))
                    continue;
                FillItemsUnderAddCache(
                    srcTree, addedDeleted.SrcDiff,
                    srcItemsUnderAddsInConflict);
            }

            foreach (var deletedAdded in mMergeResult.DeletedAdded)
            {
                if (!(deletedAdded.DstDiff.Declaration is ContainerDeclaration))
                    continue;
                FillItemsUnderAddCache(
                    dstTree, deletedAdded.DstDiff,
                    dstItemsUnderAddsInConflict);
            }
        }

        /// <summary>
        /// A new finder is built on every call because consecutive calls alternate between the
        /// source and destination trees. The node is looked up by the added declaration's id.
        /// </summary>
        void FillItemsUnderAddCache(
            TreeNode tree, Difference add,
            Dictionary<long, TreeNode> itemsUnderAddsInConflict)
        {
            mTreeNodeFinder = new TreeNodeFinder(tree);

            TreeNode treeNode = mTreeNodeFinder.GetNode(add.Declaration.Id);

            FillItemsUnderAddCache(treeNode, itemsUnderAddsInConflict);
        }

        /// <summary>
        /// Adds every descendant of node, depth-first, but never node itself. For a container C
        /// with children m1 and m2, where m2 holds n, the set gains m1, m2 and n but not C.
        /// </summary>
        void FillItemsUnderAddCache(
            TreeNode node,
            Dictionary<long, TreeNode> itemsUnderAddsInConflict)
        {
            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                // Dictionary.Add throws on a duplicate key, and nested or repeated conflicting
                // containers can reach the same id twice. The recursion still descends into a
                // child that is already present.
                if (!itemsUnderAddsInConflict.ContainsKey(child.Declaration.Id))
                    itemsUnderAddsInConflict.Add(child.Declaration.Id, child);

                FillItemsUnderAddCache(child, itemsUnderAddsInConflict);
            }
        }

        bool HasAddInConflict(
            Dictionary<long, TreeNode> srcItemsUnderAdd,
            Dictionary<long, TreeNode> dstItemsUnderAdd)
        {
            // True when either set is non-null and non-empty.
            if (srcItemsUnderAdd != null && srcItemsUnderAdd.Count > 0)
                return true;

            return dstItemsUnderAdd != null && dstItemsUnderAdd.Count > 0;
        }

        SemanticMergeResult mMergeResult;
        /// <summary>
        /// Only read inside FillItemsUnderAddCache, right after that method replaces it.
        /// </summary>
        TreeNodeFinder mTreeNodeFinder;
    }
}

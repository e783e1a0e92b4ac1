/*
 * Builds the destination tree of a merge by applying tree changes and resolved directory
 * conflicts, and records the extra operations this causes. Adds found missing by the base builder,
 * and moves undone inside an add, are saved as add and move dependencies that callers can read
 * after building. Conflicts are applied in order of preference. A move whose source was previously
 * deleted is replayed as an add. Otherwise the conflict's operations are merged into a single one
 * when possible, and if not, the listed operations are undone and then applied.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MergeDstTreeBuilder : MergeTreeBuilder
    {
        internal MergeDstTreeBuilder(IMergeTreeRevisionProvider treeProvider)
            : base(treeProvider)
        {
            mAddDependencies = new List<DiffChanged>();
            mMoveDependencies = new List<DiffMoved>();
        }

        internal IList<DiffChanged> GetAddDependencies()
        {
            return mAddDependencies;
        }

        internal IList<DiffMoved> GetMoveDependencies()
        {
            return mMoveDependencies;
        }

        internal void ApplyChanges(TreeNode tree, TreeChangedNode changes)
        {
            if (changes == null)
                return;

            // The root node is checked out before the changes are applied when the change set
            // marks it as checked out.
            if (changes.CheckedOut)
                mTreeOperations.CheckoutNode(tree);

            DoApplyChanges(tree, changes, mTreeOperations);
        }

        protected override void ApplyConflict(
            TreeNode tree, DirectoryConflict conflict)
        {
            // This check comes first, because a move whose source item was deleted earlier cannot
            // be undone or merged as a move.
            if (NeedMoveAPreviouslyDeletedItem(conflict))
            {
                MoveAPreviouslyDeletedItem(tree, conflict);
                return;
            }

            if (TryUnifiedOperation(tree, conflict))
                return;

            // All undo operations run before any apply operation, so the operations being applied
            // act on a tree where the conflicting operations are already reverted.
            IList operationsToUndo = conflict.GetOperationsToUndo();

            foreach (Difference diff in operationsToUndo)
            {
                UndoOperation(tree, diff);
            }

            IList operationsToApply = conflict.GetOperationsToApply();

            foreach (Difference diff in operationsToApply)
            {
                ApplyOperation(tree, diff);
            }
        }

        protected override void ProcessMissingNodesAdded(IList<DiffChanged> adds)
        {
            // A null or empty list returns early, so the base processing is skipped as well.
            if (adds == null || adds.Count == 0)
                return;

            mAddDependencies.AddRange(adds);

            base.ProcessMissingNodesAdded(adds);
        }

        protected override void DoUndoMoveInsideAdd(
            TreeNode result,
            DiffMoved mv,
            string mvSrcPathFixed)
        {
            // Moves the node from its current path back to the fixed source path, then updates the
            // node finder so the item sits under its original source parent again.
            string itemPath = GetPathToUndo(result, mv);

            mTreeOperations.MoveNode(
                itemPath,
                mvSrcPathFixed,
                mv.ItemId,
                result);

            mTreeNodeFinder.MoveItem(mv.ItemId, mv.DstParentItemId, mv.SrcParentItemId);

            // The recorded move is built from the current path with the destination parent and the
            // fixed source path with the source parent, so it describes the move back.
            DiffMoved mvUndone = new DiffMoved(
                mv.RevInfo,
                mv.ItemFSProtection,
                itemPath,
                mv.DstParentItemId,
                mvSrcPathFixed,
                mv.SrcParentItemId);

            mMoveDependencies.Add(mvUndone);
        }

        static void DoApplyChanges(
            TreeNode result,
            TreeChangedNode changed,
            TreeOperations treeOperations)
        {
            ChangedTreeApplier applier = new ChangedTreeApplier(treeOperations, true);
            applier.ApplyChanges(result, changed);
        }

        bool NeedMoveAPreviouslyDeletedItem(DirectoryConflict conflict)
        {
            // True only when the deleted restorer is enabled, the conflict has no destination
            // resolution, it is a move/delete MoveSourceDeleteConflict, and the moved item was
            // previously deleted.
            if (mDeletedRestorer == null)
                return false;

            if (conflict.HasDestinationResolution())
                return false;

            if (!(conflict is MoveSourceDeleteConflict))
                return false;

            MoveSourceDeleteConflict moveDeleteConflict =
                (MoveSourceDeleteConflict)conflict;

            if (!moveDeleteConflict.IsMoveDelete)
                return false;

            return mDeletedRestorer.IsPreviouslyDeletedItem(
                moveDeleteConflict.SrcDiff.ItemId);
        }

        void MoveAPreviouslyDeletedItem(TreeNode tree, DirectoryConflict conflict)
        {
            DiffMoved mv = (DiffMoved)conflict.SrcDiff;

            Difference added = BuildAddedForMvDst(mv);

            ApplyOperation(tree, added);
        }

        bool TryUnifiedOperation(TreeNode tree, DirectoryConflict conflict)
        {
            // A null result means the operations cannot be combined, and the caller falls back to
            // undoing and applying them.
            Difference unified = OperationsMerger.MergeConflictOperations(conflict);

            if (unified == null)
                return false;

            ApplyOperation(tree, unified);
            return true;
        }

        List<DiffChanged> mAddDependencies;
        List<DiffMoved> mMoveDependencies;
    }
}

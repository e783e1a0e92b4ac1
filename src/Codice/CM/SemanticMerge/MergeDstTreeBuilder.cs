/*
 * Applies resolved conflicts and manual changes to a destination tree, extending the base builder.
 * A conflict takes one of three paths, checked in order. The first restores the move of an item
 * deleted earlier. The second applies one merged operation when the merger can produce it. The
 * third undoes one operation and applies another. Adds registered for missing nodes, and moves
 * undone inside adds, are recorded as dependencies, which the resolver later copies into the merge
 * result. The recorded adds are also replayed when the base builder cannot find a move source.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class MergeDstTreeBuilder : MergeTreeBuilder
    {
        internal MergeDstTreeBuilder()
        {
            mOperationsMerger = new OperationsMerger();
            mAddDependencies = new List<Difference>();
            mMoveDependencies = new List<Difference>();
        }

        internal IList<Difference> GetAddDependencies()
        {
            return mAddDependencies;
        }

        internal IList<Difference> GetMoveDependencies()
        {
            return mMoveDependencies;
        }

        /// <summary>
        /// Each manual difference is applied to dstTree in place, in list order. An empty list
        /// leaves the tree untouched.
        /// </summary>
        internal void ApplyChanges(TreeNode dstTree, List<Difference> manualChanges)
        {
            if (manualChanges.Count == 0)
                return;

            foreach (Difference diff in manualChanges)
                ApplyOperation(dstTree, diff);
        }

        protected override void ApplyConflict(TreeNode tree, Conflict conflict)
        {
            // The previously deleted item case is checked first because it applies an add built
            // from the move, instead of undoing one operation and applying another.
            if (NeedMoveAPreviouslyDeletedItem(conflict))
            {
                MoveAPreviouslyDeletedItem(tree, conflict);
                return;
            }

            if (TryUnifiedOperation(tree, conflict))
                return;

            UndoOperation(tree, conflict.GetOperationToUndo());
            ApplyOperation(tree, conflict.GetOperationToApply());
        }

        protected override void ProcessMissingNodesAdded(IList<Difference> adds)
        {
            // With a null or empty list, nothing is recorded and the base implementation is not
            // called.
            if (adds == null || adds.Count == 0)
                return;

            mAddDependencies.AddRange(adds);

            base.ProcessMissingNodesAdded(adds);
        }

        protected override void DoUndoMoveInsideAdd(
            TreeNode result, DiffMoved mv, TreeNode parent)
        {
            base.DoUndoMoveInsideAdd(result, mv, parent);

            // A new move difference is built from mv's type, base and current declaration, parent
            // id and position, and it is kept as a move dependency.
            DiffMoved moveDependency = DiffResult.CreateDiffMoved(
                mv.MovedType, mv.BaseDeclaration, mv.BaseParentId, mv.BasePosition,
                mv.Declaration, mv.ParentId, mv.Position);

            mMoveDependencies.Add(moveDependency);
        }

        /// <summary>
        /// If the base lookup finds nothing, every recorded add dependency is applied to result and
        /// the lookup is retried, so that a node brought back by those adds can be found. The
        /// result can still be null.
        /// </summary>
        protected override TreeNode GetMoveSrcNodeToUndo(TreeNode result, long nodeId)
        {
            TreeNode nodeToUndo = base.GetMoveSrcNodeToUndo(result, nodeId);

            if (nodeToUndo != null)
                return nodeToUndo;

            foreach (Difference diff in mAddDependencies)
                ApplyOperation(result, diff);

            return mTreeOperations.FindNode(result, nodeId);
        }

        /// <summary>
        /// True only when a deleted restorer is enabled, the conflict has no destination
        /// resolution, and it is a MoveSourceDeleteConflict with IsMoveDelete set whose source
        /// declaration id the restorer reports as previously deleted.
        /// </summary>
        bool NeedMoveAPreviouslyDeletedItem(Conflict conflict)
        {
            if (mDeletedRestorer == null)
                return false;

            if (conflict.HasDestinationResolution())
                return false;

            if (!(conflict is MoveSourceDeleteConflict))
                return false;

            MoveSourceDeleteConflict moveSrcDel = (MoveSourceDeleteConflict)conflict;

            if (!moveSrcDel.IsMoveDelete)
                return false;

            return mDeletedRestorer.IsPreviouslyDeletedItem(moveSrcDel.SrcDiff.Declaration.Id);
        }

        void MoveAPreviouslyDeletedItem(TreeNode tree, Conflict conflict)
        {
            DiffMoved srcMv = (DiffMoved)conflict.SrcDiff;

            // In place of the move, an add built from the move's destination is applied.
            ApplyOperation(tree, BuildAddedForMvDst(srcMv));
        }

        /// <summary>
        /// Returns false when the merger yields no combined difference, which leaves the caller to
        /// undo one operation and apply the other.
        /// </summary>
        bool TryUnifiedOperation(TreeNode tree, Conflict conflict)
        {
            Difference newDiff = mOperationsMerger.MergeConflictOperations(conflict);

            if (newDiff == null)
                return false;

            ApplyOperation(tree, newDiff);

            return true;
        }

        /// <summary>
        /// Both lists grow across calls and are never cleared here. The resolver reads them after
        /// the merge.
        /// </summary>
        List<Difference> mAddDependencies;
        List<Difference> mMoveDependencies;
        OperationsMerger mOperationsMerger;
    }
}

/*
 * Applies directory-conflict resolutions to a merge tree by replaying the operations each conflict
 * discards: first the discarded operation to undo is reverted, then the discarded operation to
 * apply is applied. Move-source/delete conflicts take a separate path that depends on the
 * destination resolution and on whether the moved item was previously deleted.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MergeSrcTreeBuilder : MergeTreeBuilder
    {
        internal MergeSrcTreeBuilder(IMergeTreeRevisionProvider treeProvider) :
            base(treeProvider)
        {
        }

        protected override void ApplyConflict(TreeNode tree, DirectoryConflict conflict)
        {
            if (conflict is MoveSourceDeleteConflict)
            {
                DiscardMoveSourceDeleteConflict(
                    tree, (MoveSourceDeleteConflict)conflict);
                return;
            }

            UndoOperation(tree, conflict.GetDiscardedOperationToUndo());
            ApplyOperation(tree, conflict.GetDiscardedOperationToApply());
        }

        private void DiscardMoveSourceDeleteConflict(
            TreeNode tree, MoveSourceDeleteConflict conflict)
        {
            // Without a destination resolution there is nothing to replay, and the tree is left
            // unchanged.
            if (!conflict.HasDestinationResolution())
                return;

            // For a move/delete, the item is first removed at the move's destination, and then the
            // destination's own difference is applied.
            if (conflict.IsMoveDelete)
            {
                ApplyOperation(tree, BuildDeleteForMvDst((DiffMoved)conflict.SrcDiff));
                ApplyOperation(tree, conflict.DstDiff);
                return;
            }

            DiffMoved dstMove = (DiffMoved)conflict.DstDiff;
            // If the restorer knows the moved item as previously deleted, the item is added at the
            // move destination instead of being moved. Without a restorer this check is skipped.
            if (mDeletedRestorer != null && mDeletedRestorer.IsPreviouslyDeletedItem(dstMove.ItemId))
            {
                ApplyOperation(tree, BuildAddedForMvDst(dstMove));
                return;
            }

            UndoOperation(tree, conflict.GetDiscardedOperationToUndo());
            ApplyOperation(tree, dstMove);
        }

        /// <summary>
        /// Describes a deletion at the move's destination path and parent, reusing the move's
        /// revision and protection.
        /// </summary>
        private Difference BuildDeleteForMvDst(DiffMoved mv)
        {
            return new DiffChanged(
                mv.RevInfo,
                mv.ItemFSProtection,
                mv.DstPath,
                mv.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }
    }
}

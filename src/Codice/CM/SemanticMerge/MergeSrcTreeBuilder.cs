using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Builds the source-side tree by replaying the discarded side of each solved conflict.
    /// </summary>
    internal class MergeSrcTreeBuilder : MergeTreeBuilder
    {
        protected override void ApplyConflict(TreeNode tree, Conflict conflict)
        {
            // Modified-modified conflicts change no structure, so nothing is replayed for them.
            if (conflict is ModifiedModifiedConflict)
                return;

            if (conflict is MoveSourceDeleteConflict)
            {
                DiscardMoveSourceDeleteConflict(tree, (MoveSourceDeleteConflict)conflict);
                return;
            }

            UndoOperation(tree, conflict.GetDiscardedOperationToUndo());
            ApplyOperation(tree, conflict.GetDiscardedOperationToApply());
        }

        void DiscardMoveSourceDeleteConflict(
            TreeNode tree, MoveSourceDeleteConflict conflict)
        {
            // A move-source-delete conflict is replayed only when it was resolved towards the
            // destination.
            if (!conflict.HasDestinationResolution())
                return;

            // For a move against a delete, the moved copy is deleted and then the destination
            // delete is applied.
            if (conflict.IsMoveDelete)
            {
                ApplyOperation(
                    tree, BuildDeleteForMoveDst((DiffMoved)conflict.SrcDiff));
                ApplyOperation(tree, conflict.DstDiff);
                return;
            }

            DiffMoved dstMv = (DiffMoved)conflict.DstDiff;

            // A target already deleted in source cannot be moved, so it is added at the
            // destination position instead.
            if (mDeletedRestorer != null &&
                mDeletedRestorer.IsPreviouslyDeletedItem(dstMv.Declaration.Id))
            {
                ApplyOperation(tree, BuildAddedForMvDst(dstMv));
                return;
            }

            UndoOperation(tree, conflict.GetDiscardedOperationToUndo());
            ApplyOperation(tree, dstMv);
        }
    }
}

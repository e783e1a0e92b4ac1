/*
 * Folds the undo and apply operations of a conflict into one difference that has their combined
 * effect. MergeConflictOperations returns null unless the conflict has both operations.
 * MergeOperations then picks a rule from the pair of difference types; a pair with no rule, or one
 * that fails its id or container check, also gives null. Each rule builds its result with the
 * DiffResult factory methods. Where the result has both a start and a target state, the target
 * comes from the operation to apply and the start from the one to undo.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class OperationsMerger
    {
        public Difference MergeConflictOperations(Conflict conflict)
        {
            if (!conflict.HasOperationToApply() || !conflict.HasOperationToUndo())
                return null;

            Difference opToUndo = conflict.GetOperationToUndo();
            Difference opToApply = conflict.GetOperationToApply();

            return MergeOperations(opToUndo, opToApply);
        }

        /// <summary>
        /// The tests run in order and the first match wins; the six type pairs don't overlap, so
        /// the order doesn't change the result. Any other pair, such as one involving an add, gives
        /// null.
        /// </summary>
        private Difference MergeOperations(Difference opToUndo, Difference opToApply)
        {
            // opToApply must be a moved and opToUndo a moved
            if (IsMoved(opToUndo) && IsMoved(opToApply))
                return MergeMoveOperations(opToUndo as DiffMoved, opToApply as DiffMoved);

            // opToApply must be a deleted and opToUndo a moved
            if (IsDeleted(opToApply) && IsMoved(opToUndo))
                return MergeDeleteMoveOperations(opToUndo as DiffMoved, opToApply);

            // opToApply must be a deleted and opToUndo a changed
            if (IsDeleted(opToApply) && IsChanged(opToUndo))
                return MergeDeleteChangeOperations(opToUndo as DiffChanged, opToApply);

            // opToApply must be a moved and opToUndo a deleted
            if (IsMoved(opToApply) && IsDeleted(opToUndo))
                return MergeMoveDeleteOperations(opToUndo, opToApply as DiffMoved);

            // opToApply must be a changed and opToUndo a deleted
            if (IsChanged(opToApply) && IsDeleted(opToUndo))
                return MergeChangeDeleteOperations(opToUndo, opToApply as DiffChanged);

            // opToApply must be a changed and opToUndo a changed
            if (IsChanged(opToApply) && IsChanged(opToUndo))
                return MergeChangeOperations(opToUndo as DiffChanged, opToApply as DiffChanged);

            return null;
        }

        /// <summary>
        /// Both moves must start from the same base declaration. Their MovedType flags are combined
        /// bitwise: a Renamed undo and a ParentChanged apply give Renamed plus ParentChanged, so
        /// the merged move carries both changes.
        /// </summary>
        private Difference MergeMoveOperations(DiffMoved moveToUndo, DiffMoved moveToApply)
        {
            if (moveToUndo.BaseDeclaration.Id != moveToApply.BaseDeclaration.Id)
                return null;

            MovedType movedType = moveToUndo.MovedType;
            movedType |= moveToApply.MovedType;

            return DiffResult.CreateDiffMoved(
                movedType,
                moveToApply.Declaration, moveToApply.ParentId, moveToApply.Position,
                moveToUndo.Declaration, moveToUndo.ParentId, moveToUndo.Position);
        }

        /// <summary>
        /// Undoing a move and applying a delete of its base declaration becomes a delete of the
        /// moved declaration at its moved parent and position.
        /// </summary>
        private Difference MergeDeleteMoveOperations(DiffMoved moveToUndo, Difference delToApply)
        {
            if (moveToUndo.BaseDeclaration.Id != delToApply.Declaration.Id)
                return null;

            return DiffResult.CreateDiffDeleted(
                moveToUndo.Declaration, moveToUndo.ParentId, moveToUndo.Position);
        }

        /// <summary>
        /// A deleted declaration that the other side moved comes back as an add at the move's
        /// target parent and position; container declarations give null.
        /// </summary>
        private Difference MergeMoveDeleteOperations(Difference delToUndo, DiffMoved moveToApply)
        {
            if (delToUndo.Declaration.Id != moveToApply.Declaration.Id)
                return null;

            if (ContainerDeclaration.IsContainer(moveToApply.Declaration))
                return null;

            return DiffResult.CreateDiffAdded(
                moveToApply.Declaration, moveToApply.ParentId, moveToApply.Position);
        }

        private Difference MergeDeleteChangeOperations(DiffChanged changeToUndo, Difference delToApply)
        {
            if (changeToUndo.Declaration.Id != delToApply.Declaration.Id)
                return null;

            return DiffResult.CreateDiffDeleted(
                changeToUndo.Declaration, changeToUndo.ParentId, changeToUndo.Position);
        }

        /// <summary>
        /// Like the move case, but the changed version is re-added at its parent and position; a
        /// container declaration gives null.
        /// </summary>
        private Difference MergeChangeDeleteOperations(Difference delToUndo, DiffChanged changeToApply)
        {
            if (delToUndo.Declaration.Id != changeToApply.Declaration.Id)
                return null;

            if (ContainerDeclaration.IsContainer(changeToApply.Declaration))
                return null;

            return DiffResult.CreateDiffAdded(
                changeToApply.Declaration, changeToApply.ParentId, changeToApply.Position);
        }

        /// <summary>
        /// The change to apply gives the new declaration and location, and the undone change's
        /// declaration becomes the base.
        /// </summary>
        private Difference MergeChangeOperations(DiffChanged changeToUndo, DiffChanged changeToApply)
        {
            return DiffResult.CreateDiffChanged(
                changeToApply.Declaration, changeToApply.ParentId, changeToApply.Position,
                changeToUndo.Declaration);
        }

        private bool IsMoved(Difference diff)
        {
            return diff.Type == DifferenceType.Moved;
        }

        private bool IsDeleted(Difference diff)
        {
            return diff.Type == DifferenceType.Deleted;
        }

        private bool IsChanged(Difference diff)
        {
            return diff.Type == DifferenceType.Changed;
        }
    }
}

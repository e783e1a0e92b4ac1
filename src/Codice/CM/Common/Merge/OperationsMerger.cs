/*
 * Collapses a directory conflict with exactly one operation to undo and one to apply into a single
 * Difference with the combined effect. MergeOperations picks a combiner from the two statuses, and
 * each combiner first requires both operations to share an ItemId. Null is returned for other
 * counts, unhandled pairs, different items, and directories in the cases that re-add an item.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    public class OperationsMerger
    {
        public static Difference MergeConflictOperations(
            DirectoryConflict conflict)
        {
            System.Collections.IList undoOperations = conflict.GetOperationsToUndo();
            System.Collections.IList applyOperations = conflict.GetOperationsToApply();

            if (undoOperations.Count != 1)
                return null;

            if (applyOperations.Count != 1)
                return null;

            Difference opToUndo = undoOperations[0] as Difference;
            Difference opToApply = applyOperations[0] as Difference;

            return MergeOperations(opToUndo, opToApply);
        }

        static Difference MergeOperations(Difference opToUndo, Difference opToApply)
        {
            if (IsMoved(opToUndo) && IsMoved(opToApply))
            {
                return MergeMoveOperations(opToUndo as DiffMoved, opToApply as DiffMoved );
            }

            if(IsDeleted(opToApply) && IsMoved(opToUndo))
            {
                return MergeDeleteMoveOperations(opToUndo as DiffMoved, opToApply);
            }

            if(IsDeleted(opToApply) && IsChanged(opToUndo))
            {
                return MergeDeleteChangeOperations(opToUndo, opToApply);
            }

            if (IsMoved(opToApply) && IsDeleted(opToUndo))
            {
                return MergeMoveDeleteOperations(opToUndo, opToApply as DiffMoved);
            }

            if (IsChanged(opToApply) && IsDeleted(opToUndo))
            {
                return MergeChangeDeleteOperations(opToUndo, opToApply);
            }

            // Two changes collapse to the change being applied.
            if (IsChanged(opToApply) && IsChanged(opToUndo))
            {
                return opToApply;
            }

            return null;
        }

        /// <summary>
        /// The combined move starts where undoing leaves the item and ends at the applied
        /// destination: undoing /a to /b and applying /a to /c gives /b to /c.
        /// </summary>
        static Difference MergeMoveOperations(
            DiffMoved moveToUndo, DiffMoved moveToApply)
        {
            if (!moveToUndo.ItemId.Equals(moveToApply.ItemId))
                return null;

            return MergePathOperations.CreateMoveOperation(
                moveToUndo.DstPath, moveToUndo.DstParentItemId,
                moveToApply.DstPath, moveToApply.DstParentItemId, 
                moveToApply.RevInfo, moveToApply.ItemFSProtection);
        }

        /// <summary>
        /// Deleting an item that the undone move had placed at its destination becomes a Deleted
        /// difference at that destination, keeping the xlink for xlinks.
        /// </summary>
        static Difference MergeDeleteMoveOperations(
            DiffMoved moveToUndo, Difference delToApply)
        {
            if (!moveToUndo.ItemId.Equals(delToApply.ItemId))
                return null;

            DiffXlinkChanged xlink = delToApply as DiffXlinkChanged;

            if (xlink == null)
            {
                return new DiffChanged(
                    delToApply.RevInfo, delToApply.ItemFSProtection,
                    moveToUndo.DstPath, moveToUndo.DstParentItemId,
                    Difference.DiffNodeStatus.Deleted);
            }

            return new DiffXlinkChanged(xlink.Xlink, xlink.ItemFSProtection,
                moveToUndo.DstPath, moveToUndo.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }

        /// <summary>
        /// Undoing a delete and then moving the item becomes an Added difference at the move's
        /// destination. Directories give null.
        /// </summary>
        static Difference MergeMoveDeleteOperations(
            Difference delToUndo, DiffMoved moveToApply)
        {
            if (!delToUndo.ItemId.Equals(moveToApply.ItemId))
                return null;

            if (delToUndo.IsDirectory)
                return null;

            DiffXlinkChanged xlink = delToUndo as DiffXlinkChanged;

            if (xlink == null)
            {
                return new DiffChanged(
                    delToUndo.RevInfo, delToUndo.ItemFSProtection,
                    moveToApply.DstPath, moveToApply.DstParentItemId,
                    Difference.DiffNodeStatus.Added);
            }

            return new DiffXlinkChanged(xlink.Xlink, xlink.ItemFSProtection,
                moveToApply.DstPath, moveToApply.DstParentItemId,
                Difference.DiffNodeStatus.Added);
        }

        /// <summary>
        /// Undoing the change does not matter once the item is deleted, so the delete is returned
        /// unchanged.
        /// </summary>
        static Difference MergeDeleteChangeOperations(
            Difference changeToUndo, Difference delToApply)
        {
            if (!changeToUndo.ItemId.Equals(delToApply.ItemId))
                return null;

            // if we apply the delete and we undo the change, we keep the delete
            return delToApply;
        }

        /// <summary>
        /// Undoing a delete and then changing the item becomes an Added difference at the deleted
        /// path, using the change's revision and parent id. Directories give null.
        /// </summary>
        static Difference MergeChangeDeleteOperations(
            Difference delToUndo, Difference changeToApply)
        {
            if (!delToUndo.ItemId.Equals(changeToApply.ItemId))
                return null;

            if (delToUndo.IsDirectory)
                return null;

            DiffXlinkChanged xlink = changeToApply as DiffXlinkChanged;

            if(xlink == null)
            {
                return new DiffChanged(
                    changeToApply.RevInfo, changeToApply.ItemFSProtection,
                    delToUndo.Path, changeToApply.ParentItemId,
                    Difference.DiffNodeStatus.Added);
            }

            return new DiffXlinkChanged(xlink.Xlink, xlink.ItemFSProtection,
                delToUndo.Path, changeToApply.ParentItemId,
                Difference.DiffNodeStatus.Added);
        }

        static bool IsMoved(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Moved;
        }

        static bool IsDeleted(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Deleted;
        }

        static bool IsChanged(Difference diff)
        {
            return diff.Status == Difference.DiffNodeStatus.Changed;
        }
    }
}

/*
 * Decides, for one directory conflict, which differences must be applied and which undone, and
 * appends them to lists owned by the caller. A move/delete whose moved item was previously deleted
 * yields only the undo of a deletion. Otherwise a single merged operation is used when
 * OperationsMerger can build one. Only when it can't are the conflict's own apply and undo lists
 * copied.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToDirectoryConflictOperations
    {
        internal static void CalculateDirectoryConflictOperations(
            DirectoryConflict conflict,
            DeletedTreeRestorer deletedRestorer,
            List<Difference> opsToApply,
            List<Difference> opsToUndo)
        {
            if (NeedMoveAPreviouslyDeletedItem(conflict, deletedRestorer))
            {
                opsToUndo.Add(GetDeleteToRestore(conflict, deletedRestorer));
                return;
            }

            Difference mergeOperation = OperationsMerger.MergeConflictOperations(conflict);
            if (mergeOperation != null)
            {
                opsToApply.Add(mergeOperation);
                return;
            }

            AddRangeToDifferencesList(opsToApply, conflict.GetOperationsToApply());
            AddRangeToDifferencesList(opsToUndo, conflict.GetOperationsToUndo());
        }

        /// <summary>
        /// Holds only for a MoveSourceDeleteConflict that has no destination resolution, is a
        /// move/delete, and whose source item the restorer reports as previously deleted.
        /// </summary>
        private static bool NeedMoveAPreviouslyDeletedItem(
            DirectoryConflict conflict,
            DeletedTreeRestorer deletedRestorer)
        {
            if (conflict.HasDestinationResolution())
                return false;

            if (!(conflict is MoveSourceDeleteConflict))
                return false;

            MoveSourceDeleteConflict moveSrcConflict = (MoveSourceDeleteConflict)conflict;
            if (!moveSrcConflict.IsMoveDelete)
                return false;

            return deletedRestorer.IsPreviouslyDeletedItem(moveSrcConflict.SrcDiff.ItemId);
        }

        /// <summary>
        /// Builds a deletion at the move's destination path and parent, taking the revision from
        /// the previously deleted tree rather than from the move.
        /// </summary>
        private static DiffChanged GetDeleteToRestore(
            DirectoryConflict conflict,
            DeletedTreeRestorer deletedRestorer)
        {
            DiffMoved dstDelete = (DiffMoved)conflict.SrcDiff;

            TreeNode tree = deletedRestorer.GetPreviouslyDeleteTree(dstDelete.ItemId);

            return new DiffChanged(tree.RevInfo, dstDelete.ItemFSProtection,
                dstDelete.DstPath, dstDelete.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }

        /// <summary>
        /// Copies an untyped list into the typed one. An element that isn't a Difference makes the
        /// cast throw InvalidCastException.
        /// </summary>
        private static void AddRangeToDifferencesList(
            List<Difference> result, System.Collections.IList itemsToAdd)
        {
            foreach (Difference item in itemsToAdd)
            {
                result.Add(item);
            }
        }
    }
}

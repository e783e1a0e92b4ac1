/*
 * Drops operations made pointless by deleting a directory. When the only operation to apply is a
 * directory delete, every operation under the deleted directory is removed from ops and reported
 * to progress as already applied. For any other input the same ops list is returned unchanged.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;

namespace Codice.CM.Common.Merge.ApplyMergeOperations
{
    internal static class DirectoryConflictOperationsFilter
    {
        internal static List<Difference> FilterOpsUnderDeleteToApply(
            List<Difference> opsToApply,
            List<Difference> ops,
            IItemUnderFolderChecker underFolderChecker,
            UpdateProgress updateProgress)
        {
            if (opsToApply.Count != 1)
                return ops;

            Difference diff = opsToApply[0];

            if (diff.Status != Difference.DiffNodeStatus.Deleted)
                return ops;

            if (!diff.IsDirectory)
                return ops;

            List<Difference> result = new List<Difference>();

            foreach (Difference op in ops)
            {
                if (IsDifferenceUnderItem(op, diff.ItemId, underFolderChecker))
                {
                    if (updateProgress != null)
                        updateProgress.AddAppliedOperation();

                    continue;
                }

                result.Add(op);
            }

            return result;
        }

        /// <summary>
        /// Non-move operations are tested by the parent of their path. A move is dropped only when
        /// both its source parent and its destination parent are under the deleted item, so a move
        /// out of the directory is kept.
        /// </summary>
        static bool IsDifferenceUnderItem(
            Difference diff, object item, IItemUnderFolderChecker underFolderChecker)
        {
            if (diff.Status != Difference.DiffNodeStatus.Moved)
                return IsItemUnderFolder(
                    GetParentPath(diff.Path), diff.ParentItemId,
                    item, underFolderChecker);

            DiffMoved diffMoved = (DiffMoved)diff;

            if (!IsItemUnderFolder(GetParentPath(diffMoved.SrcPath),
                    diffMoved.SrcParentItemId, item, underFolderChecker))
                return false;

            return IsItemUnderFolder(
                GetParentPath(diffMoved.DstPath), diffMoved.DstParentItemId,
                item, underFolderChecker);
        }

        static bool IsItemUnderFolder(
            string cmPath, long itemId, object folderItemId,
            IItemUnderFolderChecker underFolderChecker)
        {
            // long.Equals(object) is true only when folderItemId is a boxed long of the same
            // value; in every other case the checker decides.
            if (itemId.Equals(folderItemId))
                return true;

            return underFolderChecker.IsItemUnderFolder(cmPath, itemId, folderItemId);
        }

        static string GetParentPath(string cmPath)
        {
            return MergePathOperations.GetParent(cmPath);
        }
    }
}

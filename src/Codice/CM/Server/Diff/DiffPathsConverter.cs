/*
 * Rewrites source-side paths of moved and deleted items so they sit under the destination location
 * of a moved ancestor. For each diff, FindMovedParent climbs the source parent chain, starting at
 * the item's parent, until it reaches an item in movedByItem. ConvertToDstPath then joins that
 * move's DstPath with the tail of the old path below the moved ancestor, and GetRelativePath
 * measures that tail.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    internal static class DiffPathsConverter
    {
        internal static void ConvertSourceMovesToDestinationPath(
            DifferenceArray moved,
            Dictionary<object, DiffMoved> movedByItem,
            ParentItemCache srcParents)
        {
            foreach (DiffMoved diff in moved)
            {
                // A move within the same parent keeps its directory, so its source path is left
                // untouched.
                if (diff.SrcParentItemId == diff.DstParentItemId)
                    continue;

                DiffMoved movedParent =
                    FindMovedParent(diff.SrcParentItemId, movedByItem, srcParents);

                if (movedParent != null)
                     diff.SetSourcePath(
                        ConvertToDstPath(diff.ItemId,
                            diff.SrcPath, movedParent, srcParents));

            }
        }

        internal static void ConvertDeletesToDestinationPath(
            DifferenceArray deleted,
            Dictionary<object, DiffMoved> movedByItem,
            ParentItemCache srcParents)
        {
            // With no moves there is no ancestor to relocate deletions under.
            if (movedByItem.Count == 0)
                return;

            foreach (DiffChanged diff in deleted)
            {
                DiffMoved movedParent =
                    FindMovedParent(diff.ParentItemId, movedByItem, srcParents);

                if (movedParent != null)
                    diff.SetPath(
                        ConvertToDstPath(diff.ItemId,
                            diff.Path, movedParent, srcParents));
            }
        }

        static DiffMoved FindMovedParent(
            object itemId,
            Dictionary<object, DiffMoved> movedByItem,
            ParentItemCache srcParents)
        {
            // The walk stops when the parent cache yields null, which means no ancestor was moved.
            while (itemId != null)
            {
                DiffMoved diffMoved;

                if (movedByItem.TryGetValue(itemId, out diffMoved))
                    return diffMoved;

                itemId = srcParents.GetParentItemId(itemId);
            }

            return null;
        }

        static string ConvertToDstPath(
            object itemId,
            string path,
            DiffMoved movedParent,
            ParentItemCache srcParents)
        {
            return movedParent.DstPath +
                "/" + GetRelativePath(
                    itemId,
                    path,
                    movedParent.ItemId,
                    srcParents);
        }

        static string GetRelativePath(
            object itemId,
            string path,
            object parentId,
            ParentItemCache srcParents)
        {
            IList<object> parents =
                srcParents.GetItemRelativeParents(itemId, parentId);

            int relativeParentIdx = 0;
            // Scans slashes from the end and keeps one segment per relative parent plus the item's
            // own name; if parents holds one item, '/a/b/c/file' yields 'c/file'.
            for (int i = path.Length - 1; i >= 0; i--)
            {
                if (path[i] != '/')
                    continue;

                if (relativeParentIdx == parents.Count)
                    return path.Substring(i + 1);

                ++relativeParentIdx;
            }

            // Reached when the path has fewer slashes than the parent chain needs.
            throw new System.NotSupportedException(
                "Relative path cannot be found");
        }
    }
}

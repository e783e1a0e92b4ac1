/*
 * Turns a flat merge result into one that also holds multi-file conflicts. Each refactor group
 * gets an empty MultiFileConflict, and a lookup maps every item id in a group to that conflict.
 * Delete/change, change/delete and file conflicts, then source and destination differences, are
 * looked up by item id in MergeItems and moved into the matching group. Conflicts moved this way
 * are removed from the flat lists, while items with no id or outside every group stay where they
 * were.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.SemanticMerge.MultiFile;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class MergeConflictsAdapter
    {
        internal static MultiFileMergeTreeResult Adapt(
            MergeTreeResult mergeConflicts,
            MergeItems items,
            List<RefactorGroup> refactorGroups)
        {
            MultiFileMergeTreeResult result = new MultiFileMergeTreeResult();
            // The fill steps below read and remove conflicts through this object, so its flat
            // lists lose every conflict that moves into a group.
            result.Conflicts = mergeConflicts;

            FillMultiFileConflicts(result, items, refactorGroups);

            return result;
        }

        static void FillMultiFileConflicts(
            MultiFileMergeTreeResult result,
            MergeItems items,
            List<RefactorGroup> refactorGroups)
        {
            // Groups must exist before the lookup is built, because the lookup pairs
            // refactorGroups[i] with MultiFileConflicts[i] by position.
            CreateEmptyMultiFileConflicts(result, refactorGroups);

            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache =
                CreateItemIdMultiFileConflictSetCache(refactorGroups, result.MultiFileConflicts);

            FillMultiFileConflictForConflicts(
                result.Conflicts.DeleteChangeConflicts, items, itemIdMultiFileConflictSetCache);

            FillMultiFileConflictForConflicts(
                result.Conflicts.ChangeDeleteConflicts, items, itemIdMultiFileConflictSetCache);

            FillMultiFileConflictForConflicts(
                result.Conflicts.FileConflicts, items, itemIdMultiFileConflictSetCache);

            FillMultiFileConflictForSrcDifferences(
                result.Conflicts.FilesModifiedOnSource, items, itemIdMultiFileConflictSetCache);

            // Destination differences come last and, unlike source ones, are never matched against
            // or removed from a flat list.
            FillMultiFileConflictForDstDifferences(
                items, itemIdMultiFileConflictSetCache);
        }

        static void FillMultiFileConflictForConflicts(
            MergeConflictArray mergeConflicts,
            MergeItems items,
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache)
        {
            // Walks backwards so RemoveAt(i) only shifts elements already visited; for example,
            // with three conflicts, removing index 2 leaves indexes 0 and 1 in place for the next
            // steps.
            for (var i = mergeConflicts.Count - 1; i >= 0; i--)
            {
                var mergeConflict = (MergeConflict)mergeConflicts[i];

                long itemId;
                if (!items.TryGetConflictItemId(mergeConflict, out itemId))
                    continue;

                MultiFileConflict multiFileConflictSet;
                if (!itemIdMultiFileConflictSetCache.TryGetValue(
                        itemId,
                        out multiFileConflictSet))
                    continue;

                // Only conflicts whose item belongs to some group reach this point; all others
                // stay in the flat list.
                mergeConflicts.RemoveAt(i);
                multiFileConflictSet.Conflicts.Add(itemId, mergeConflict);
            }
        }

        static void FillMultiFileConflictForSrcDifferences(
            MergeConflictArray filesModifiedOnSource,
            MergeItems items,
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache)
        {
            foreach (var srcDifference in items.GetSrcDifferenceItems())
            {
                var itemId = srcDifference.Key;

                MultiFileConflict multiFileConflictSet;
                if (!itemIdMultiFileConflictSetCache.TryGetValue(
                        itemId,
                        out multiFileConflictSet))
                    continue;

                // Added source items become a new FileConflict with a null destination side and
                // leave FilesModifiedOnSource untouched; the cast assumes the difference is a
                // DiffChanged.
                if (srcDifference.Value.Status == Difference.DiffNodeStatus.Added)
                {
                    multiFileConflictSet.Conflicts.Add(
                        itemId,
                        new FileConflict((DiffChanged)srcDifference.Value, null));
                    continue;
                }

                // Any other status reuses the existing FileConflict whose Src matches this
                // difference, moving it out of FilesModifiedOnSource into the group.
                FileConflict srcConflict =
                    GetFileConflict(filesModifiedOnSource, srcDifference.Value);

                filesModifiedOnSource.Remove(srcConflict);

                multiFileConflictSet.Conflicts.Add(itemId, srcConflict);
            }
        }

        static void FillMultiFileConflictForDstDifferences(
            MergeItems items,
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache)
        {
            foreach (var dstDifference in items.GetDstDifferenceItems())
            {
                var itemId = dstDifference.Key;

                MultiFileConflict multiFileConflictSet;
                if (!itemIdMultiFileConflictSetCache.TryGetValue(
                        itemId,
                        out multiFileConflictSet))
                    continue;

                // Each destination difference in a group becomes a new FileConflict with a null
                // source side; the cast assumes a DiffChanged.
                multiFileConflictSet.Conflicts.Add(
                    itemId,
                    new FileConflict(null, (DiffChanged)dstDifference.Value));
            }
        }

        static void CreateEmptyMultiFileConflicts(
            MultiFileMergeTreeResult result,
            List<RefactorGroup> refactorGroups)
        {
            for (int i = 0; i < refactorGroups.Count; ++i)
                result.MultiFileConflicts.Add(new MultiFileConflict(refactorGroups[i]));
        }

        /// <summary>
        /// Dictionary.Add throws if one item id appears in two groups, so groups must not share
        /// items.
        /// </summary>
        static Dictionary<long, MultiFileConflict> CreateItemIdMultiFileConflictSetCache(
            List<RefactorGroup> refactorGroups, List<MultiFileConflict> multiFileConflicts)
        {
            Dictionary<long, MultiFileConflict> itemIdMultiFileConflictSetCache =
                new Dictionary<long, MultiFileConflict>();

            for (int i = 0; i < refactorGroups.Count; ++i)
            {
                foreach (long itemId in refactorGroups[i].ItemIds)
                    itemIdMultiFileConflictSetCache.Add(itemId, multiFileConflicts[i]);
            }

            return itemIdMultiFileConflictSetCache;
        }


        /// <summary>
        /// Linear search returning the first conflict whose Src equals the difference, or null when
        /// none does.
        /// </summary>
        static FileConflict GetFileConflict(MergeConflictArray filesModifiedOnSource, Difference difference)
        {
            foreach (FileConflict fileConflict in filesModifiedOnSource)
            {
                if (fileConflict.Src != difference)
                    continue;

                return fileConflict;
            }

            return null;
        }
    }
}

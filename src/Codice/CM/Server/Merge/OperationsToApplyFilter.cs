/*
 * Builds the merge result's lists of adds, moves and deletes to apply, and prunes those lists and
 * several conflict lists so that no item is both applied and left in conflict. Every method reads
 * and writes the one MergeTreeResult passed to the constructor, changing its lists in place. Each
 * Calculate method first copies the source tree's diffs of one kind into the result, then gathers
 * the item ids held by the related conflict and discard lists, then removes any copied diff whose
 * item id was gathered. The Filter methods remove entries that repeat the source side of a
 * change/delete conflict, or that sit inside a directory added in conflict. The conflict lists
 * must already be filled in the result before these methods run; FilterWritableXlinksConflicts
 * only sees the xlink conflicts that CalculateAddsToApply registers if it runs after it.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Filtering operations to apply:
    ///  - Operations which are in conflict
    ///  - Operations which had already been discarded (zero-op)
    /// </summary>
    internal class OperationsToApplyFilter
    {
        /// <summary>
        /// Only keeps references; the discarded lists are read later by CalculateAddsToApply and
        /// CalculateMovesToApply, and the flag decides whether the removal loops stop at the first
        /// match.
        /// </summary>
        internal OperationsToApplyFilter(
            MergeTreeResult result,
            DifferenceArray discardedAdds,
            DifferenceArray discardedMoved,
            bool bMultipleDiffsPerItem)
        {
            mbMultipleDiffsPerItem = bMultipleDiffsPerItem;

            mDiscardedAdds = discardedAdds;
            mDiscardedMoves = discardedMoved;

            mResult = result;
        }

        /// <summary>
        /// The ids of the source side of evil twin, add/move, change/delete and loaded-twice
        /// conflicts, plus every discarded add, are gathered, and matching adds are removed. For
        /// example, if the source adds are items 5 and 7 and item 7 is the source of an evil twin,
        /// only item 5 is left to apply.
        /// </summary>
        internal void CalculateAddsToApply(DiffTree srcDiffs)
        {
            mResult.AddsToApply.AddRange(srcDiffs.GetAdded());

            // The dictionary serves as a set of item ids: values are always null, and assigning
            // through the indexer lets the same id be added more than once without error.
            Dictionary<object, object> cache = new Dictionary<object, object>();

            FillSourceItemIdsFromConflictList(mResult.EvilTwins, cache);
            FillSourceItemIdsFromConflictList(mResult.AddMoveConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.ChangeDeleteConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.LoadedTwiceConflicts, cache);

            FillItemIdsFromDifferenceList(mDiscardedAdds, cache);

            CleanDifferenceListBasedOnItemIds(mResult.AddsToApply, cache);

            // This runs after the cleanup, so an add already in conflict never also gets a
            // writable xlink conflict.
            foreach (Difference diff in mResult.AddsToApply)
            {
                if (!XlinkChecker.IsWritableXlinkCopied(diff))
                    continue;

                // The cast assumes a copied writable xlink diff is a DiffXlinkChanged; any other
                // type would throw InvalidCastException here.
                ConflictListOperations.AddConflict(mResult.WritableXlinkConflicts,
                    new WritableXlinkConflict((DiffXlinkChanged)diff, null));
            }
        }

        /// <summary>
        /// The gathered ids come from divergent, cyclic, move/add, moved evil twin, move/delete and
        /// move-source/delete conflicts, the discarded-move warnings and the discarded moves given
        /// to the constructor; every source move whose item is among them is removed.
        /// </summary>
        internal void CalculateMovesToApply(DiffTree srcDiffs)
        {
            mResult.MovesToApply.AddRange(srcDiffs.GetMoved());

            Dictionary<object, object> cache = new Dictionary<object, object>();

            FillSourceItemIdsFromConflictList(mResult.DivergentMoveConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.CyleMoveConflicts, cache);

            // For add/move conflicts the destination side's id is used here, while
            // CalculateAddsToApply takes the source side of the same list.
            FillDestinationItemIdsFromConflictList(mResult.AddMoveConflicts, cache);

            FillSourceItemIdsFromConflictList(mResult.MoveAddConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.MovedEvilTwins, cache);
            FillSourceItemIdsFromConflictList(mResult.MoveDeleteConflicts, cache);
            FillItemIdsFromDifferenceList(mResult.DiscardedMovesWarnings, cache);

            FillItemIdsFromDifferenceList(mDiscardedMoves, cache);

            FillSourceItemIdsFromConflictList(mResult.MoveSourceDeleteConflicts, cache);

            CleanDifferenceListBasedOnItemIds(mResult.MovesToApply, cache);
        }

        /// <summary>
        /// Deletes are pruned in two ways: delete/delete warnings remove their diffs directly, and
        /// the other lists remove by item id.
        /// </summary>
        internal void CalculateDeletesToApply(DiffTree srcDiffs)
        {
            mResult.DeletesToApply.AddRange(srcDiffs.GetDeleted());

            Dictionary<object, object> cache = new Dictionary<object, object>();

            // Both sides of each delete/delete warning are removed through ConflictListOperations,
            // which also gets the multiple-diffs flag.
            foreach (DeleteDeleteWarning warning in mResult.DeleteDeleteWarnings)
            {
                RemoveSolvedConflictFromPending(mResult.DeletesToApply, warning.SrcDelete);
                RemoveSolvedConflictFromPending(mResult.DeletesToApply, warning.DstDelete);
            }

            FillItemIdsFromDifferenceList(mResult.DiscardedDeletesWarnings, cache);
            // Change/delete conflicts give their destination side's id, while delete/change and
            // the delete/move lists give their source side.
            FillDestinationItemIdsFromConflictList(mResult.ChangeDeleteConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.DeleteChangeConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.DeleteMoveConflicts, cache);
            FillSourceItemIdsFromConflictList(mResult.DeleteMoveSourceConflicts, cache);

            CleanDifferenceListBasedOnItemIds(mResult.DeletesToApply, cache);
        }

        /// <summary>
        /// For each change/delete conflict whose source is a content change, entries of
        /// FilesModifiedOnSource whose Src compares equal to that source are removed, so the file
        /// is reported only as the conflict.
        /// </summary>
        internal void FilterModifiedOnSource()
        {
            // Nothing can match when either list is empty, so the loops are skipped.
            if (mResult.ChangeDeleteConflicts.Count == 0 || mResult.FilesModifiedOnSource.Count == 0)
                return;

            foreach (ChangeDeleteConflict conflict in mResult.ChangeDeleteConflicts)
            {
                if (conflict.Src.Status != Difference.DiffNodeStatus.Changed)
                    continue;

                if (!conflict.Src.IsContentChanged)
                    continue;

                // The loop runs backwards so RemoveAt never shifts an index that is still to be
                // visited.
                for (int i = mResult.FilesModifiedOnSource.Count - 1; i >= 0; i--)
                {
                    // The cast assumes every entry in FilesModifiedOnSource is a FileConflict.
                    FileConflict modifiedOnSource = (FileConflict)mResult.FilesModifiedOnSource[i];

                    if (modifiedOnSource.Src != conflict.Src)
                        continue;

                    mResult.FilesModifiedOnSource.RemoveAt(i);

                    // When one item may have several diffs, more entries can match, so the scan
                    // goes on; otherwise the first match ends it.
                    if (mbMultipleDiffsPerItem)
                        continue;

                    break;
                }
            }
        }

        /// <summary>
        /// Same pattern as FilterModifiedOnSource, but it matches change/delete conflicts whose
        /// source changed only the filesystem protection against the FSProtectionsToApply list.
        /// </summary>
        internal void FilterFSProtectionsToApply()
        {
            if (mResult.ChangeDeleteConflicts.Count == 0 || mResult.FSProtectionsToApply.Count == 0)
                return;

            foreach (ChangeDeleteConflict conflict in mResult.ChangeDeleteConflicts)
            {
                if (conflict.Src.Status != Difference.DiffNodeStatus.Changed)
                    continue;

                if (!conflict.Src.OnlyChangedItemFsProtection)
                    continue;

                for (int i = mResult.FSProtectionsToApply.Count - 1; i >= 0; i--)
                {
                    // The cast assumes every entry in FSProtectionsToApply is a DiffChanged.
                    DiffChanged fsProtectionChanged = (DiffChanged)mResult.FSProtectionsToApply[i];

                    if (fsProtectionChanged != conflict.Src)
                        continue;

                    mResult.FSProtectionsToApply.RemoveAt(i);

                    if (mbMultipleDiffsPerItem)
                        continue;

                    break;
                }
            }
        }

        /// <summary>
        /// Removes copy-merge writable xlink conflicts whose Src compares equal to the source of
        /// any change/delete conflict; unlike the two filters above, the source's status is not
        /// checked.
        /// </summary>
        internal void FilterWritableXlinksConflicts()
        {
            if (mResult.WritableXlinkConflicts.Count == 0)
                return;

            foreach (ChangeDeleteConflict conflict in mResult.ChangeDeleteConflicts)
            {
                for (int i = mResult.WritableXlinkConflicts.Count - 1; i >= 0; i--)
                {
                    // Every entry must be a WritableXlinkConflict: with the as cast, any other
                    // type gives null and the next line throws.
                    WritableXlinkConflict writableXlink = mResult.WritableXlinkConflicts[i] as WritableXlinkConflict;

                    if (!writableXlink.IsCopyMerge)
                        continue;

                    if (writableXlink.Src != conflict.Src)
                        continue;

                    mResult.WritableXlinkConflicts.RemoveAt(i);

                    if (mbMultipleDiffsPerItem)
                        continue;

                    break;
                }
            }
        }

        /// <summary>
        /// Item ids under directories added in conflict are gathered separately for the source and
        /// destination trees, then used to drop operations and conflicts for those items.
        /// </summary>
        internal void FilterConflictsAndOperationsUnderAddInConflict(TreeNode src, TreeNode dst)
        {
            Dictionary<object, object> srcItemsUnderAdds = new Dictionary<object, object>();
            Dictionary<object, object> dstItemsUnderAdds = new Dictionary<object, object>();

            FillItemsUnderEvilTiwnsConflicts(src, dst, srcItemsUnderAdds, dstItemsUnderAdds);
            FillItemsUnderAddMoveConflicts(src, dst, srcItemsUnderAdds, dstItemsUnderAdds);
            FillItemsUnderAddDeleteConflicts(src, dst, srcItemsUnderAdds, dstItemsUnderAdds);
            FillItemsUnderLoadedTwiceConflicts(src, dst, srcItemsUnderAdds, dstItemsUnderAdds);

            FilterOperationsAndConflictUnderAddInConflict(srcItemsUnderAdds, dstItemsUnderAdds);
        }

        void RemoveSolvedConflictFromPending(DifferenceArray pendingConflicts, Difference diffToRemove)
        {
            ConflictListOperations.RemoveSolvedConflictFromPending(
                pendingConflicts, diffToRemove, mbMultipleDiffsPerItem);
        }

        /// <summary>
        /// True only for directories that are not xlinks, so adds of xlinks or files never mark
        /// items below them.
        /// </summary>
        bool IsDirectoryDiff(Difference diff)
        {
            if (!diff.IsDirectory)
                return false;

            return !XlinkChecker.IsXlinkDiff(diff);
        }

        /// <summary>
        /// For each evil twin on a directory, the items under the source add are marked in the
        /// source set and those under the destination add in the destination set.
        /// </summary>
        void FillItemsUnderEvilTiwnsConflicts(
            TreeNode srcTree, TreeNode dstTree,
            Dictionary<object, object> srcItemsUnderAdds,
            Dictionary<object, object> dstItemsUnderAdds)
        {
            for (int i = mResult.EvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict conflict = mResult.EvilTwins[i] as EvilTwinConflict;

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                FillItemsUnderAddCache(srcTree, conflict.Src, srcItemsUnderAdds);
                FillItemsUnderAddCache(dstTree, conflict.Dst, dstItemsUnderAdds);
            }
        }

        /// <summary>
        /// Source-side items come from add/move conflicts and destination-side items from move/add
        /// conflicts; both loops test the conflict's Src to decide whether it is a directory.
        /// </summary>
        void FillItemsUnderAddMoveConflicts(
            TreeNode srcTree, TreeNode dstTree,
            Dictionary<object, object> srcItemsUnderAdds,
            Dictionary<object, object> dstItemsUnderAdds)
        {
            for (int i = mResult.AddMoveConflicts.Count - 1; i >= 0; i--)
            {
                AddMoveConflict conflict = mResult.AddMoveConflicts[i] as AddMoveConflict;

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                FillItemsUnderAddCache(srcTree, conflict.Src, srcItemsUnderAdds);
            }

            for (int i = mResult.MoveAddConflicts.Count - 1; i >= 0; i--)
            {
                AddMoveConflict conflict = mResult.MoveAddConflicts[i] as AddMoveConflict;

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                FillItemsUnderAddCache(dstTree, conflict.Dst, dstItemsUnderAdds);
            }
        }

        /// <summary>
        /// Only conflicts whose added side is a directory count: the source of a change/delete
        /// conflict and the destination of a delete/change conflict must have status Added.
        /// </summary>
        internal void FillItemsUnderAddDeleteConflicts(
            TreeNode srcTree, TreeNode dstTree,
            Dictionary<object, object> srcItemsUnderAdds,
            Dictionary<object, object> dstItemsUnderAdds)
        {
            for (int i = mResult.ChangeDeleteConflicts.Count - 1; i >= 0; i--)
            {
                ChangeDeleteConflict conflict = mResult.ChangeDeleteConflicts[i] as ChangeDeleteConflict;

                if (conflict.Src.Status != Difference.DiffNodeStatus.Added)
                    continue;

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                FillItemsUnderAddCache(srcTree, conflict.Src, srcItemsUnderAdds);
            }

            for (int i = mResult.DeleteChangeConflicts.Count - 1; i >= 0; i--)
            {
                ChangeDeleteConflict conflict = mResult.DeleteChangeConflicts[i] as ChangeDeleteConflict;

                if (conflict.Dst.Status != Difference.DiffNodeStatus.Added)
                    continue;

                if (!IsDirectoryDiff(conflict.Dst))
                    continue;

                FillItemsUnderAddCache(dstTree, conflict.Dst, dstItemsUnderAdds);
            }
        }

        /// <summary>
        /// Like the evil twin case, both sides of each directory conflict are marked in their own
        /// tree.
        /// </summary>
        void FillItemsUnderLoadedTwiceConflicts(
            TreeNode srcTree, TreeNode dstTree,
            Dictionary<object, object> srcItemsUnderAdds,
            Dictionary<object, object> dstItemsUnderAdds)
        {
            if (mResult.LoadedTwiceConflicts.Count == 0)
                return;

            for (int i = mResult.LoadedTwiceConflicts.Count - 1; i >= 0; i--)
            {
                LoadedTwiceConflict conflict = mResult.LoadedTwiceConflicts[i] as LoadedTwiceConflict;

                if (!IsDirectoryDiff(conflict.Src))
                    continue;

                FillItemsUnderAddCache(srcTree, conflict.Src, srcItemsUnderAdds);
                FillItemsUnderAddCache(dstTree, conflict.Dst, dstItemsUnderAdds);
            }
        }

        /// <summary>
        /// The node at the add's path is looked up, an item-id map of that subtree is built, and
        /// every id except the added directory's own is marked. For example, adding directory 10
        /// with children 11 and 12 marks 11 and 12 but not 10, so the conflict on 10 itself is
        /// kept.
        /// </summary>
        void FillItemsUnderAddCache(
            TreeNode tree, Difference add,
            Dictionary<object, object> itemsUnderAddsInConflict)
        {
            Dictionary<object, TreeNode> nodeByItemId = ItemNodeCacheBuilder.BuildItemsCache(
                TreeWalker.GetNodeForPath(add.Path, tree));
            nodeByItemId.Remove(add.ItemId);

            foreach (object itemId in nodeByItemId.Keys)
                itemsUnderAddsInConflict[itemId] = null;
        }

        /// <summary>
        /// Nothing is removed unless at least one set has an id. Operations to apply are checked
        /// only against source-side ids, while conflicts are checked against both sets.
        /// </summary>
        void FilterOperationsAndConflictUnderAddInConflict(
            Dictionary<object, object> srcItemsUnderAdd,
            Dictionary<object, object> dstItemsUnderAdd)
        {
            if (!HasAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd))
                return;

            FilterOperationsToApplyUnderAddInConflict(srcItemsUnderAdd, mResult.AddsToApply);
            FilterOperationsToApplyUnderAddInConflict(srcItemsUnderAdd, mResult.MovesToApply);
            FilterOperationsToApplyUnderAddInConflict(srcItemsUnderAdd, mResult.FSProtectionsToApply);

            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.FilesModifiedOnSource);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.FileConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.DivergentMoveConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.CyleMoveConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.MovedEvilTwins);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.AddMoveConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.MoveAddConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.MoveDeleteConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.DeleteMoveConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.LoadedTwiceConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.MoveSourceDeleteConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.DeleteMoveSourceConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.ChangeDeleteConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.DeleteChangeConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.EvilTwins);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.ReadonlyXlinkConflicts);
            FilterConflictsUnderAddInConflict(srcItemsUnderAdd, dstItemsUnderAdd, mResult.WritableXlinkConflicts);
        }

        /// <summary>
        /// Either set may be null or empty; one non-empty set is enough.
        /// </summary>
        bool HasAddInConflict(
            Dictionary<object, object> srcItemsUnderAdd,
            Dictionary<object, object> dstItemsUnderAdd)
        {
            if (srcItemsUnderAdd != null && srcItemsUnderAdd.Count > 0)
                return true;

            return dstItemsUnderAdd != null && dstItemsUnderAdd.Count > 0;
        }

        /// <summary>
        /// Removes, walking backwards, every operation whose item id is marked as under a source
        /// add.
        /// </summary>
        void FilterOperationsToApplyUnderAddInConflict(
            Dictionary<object, object> srcItemsUnderAdds,
            DifferenceArray operationsToApply)
        {
            if (srcItemsUnderAdds == null || srcItemsUnderAdds.Count == 0)
                return;

            for (int i = operationsToApply.Count - 1; i >= 0; i--)
            {
                Difference operation = operationsToApply[i] as Difference;

                if (!srcItemsUnderAdds.ContainsKey(operation.ItemId))
                    continue;

                operationsToApply.RemoveAt(i);
            }
        }

        /// <summary>
        /// A conflict is removed when its source diff's item is under a source add, or when it has
        /// a destination diff whose item is under a destination add. Conflicts without a
        /// destination diff are checked only on the source side.
        /// </summary>
        void FilterConflictsUnderAddInConflict(
            Dictionary<object, object> srcItemsUnderAdds,
            Dictionary<object, object> dstItemsUnderAdds,
            MergeConflictArray conflicts)
        {
            for (int i = conflicts.Count - 1; i >= 0; i--)
            {
                MergeConflict conflict = conflicts[i] as MergeConflict;

                if (srcItemsUnderAdds != null &&
                    srcItemsUnderAdds.ContainsKey(conflict.SrcDiff.ItemId))
                {
                    conflicts.RemoveAt(i);
                    continue;
                }

                if (conflict.DstDiff == null)
                    continue;

                if (dstItemsUnderAdds == null)
                    continue;

                if (!dstItemsUnderAdds.ContainsKey(conflict.DstDiff.ItemId))
                    continue;

                conflicts.RemoveAt(i);
            }
        }

        /// <summary>
        /// The foreach casts each entry to DirectoryConflict, so an entry of another type would
        /// throw InvalidCastException.
        /// </summary>
        void FillSourceItemIdsFromConflictList(
            MergeConflictArray conflicts, Dictionary<object, object> cache)
        {
            foreach (DirectoryConflict conflict in conflicts)
                cache[conflict.SrcDiff.ItemId] = null;
        }

        void FillDestinationItemIdsFromConflictList(
            MergeConflictArray conflicts, Dictionary<object, object> cache)
        {
            foreach (DirectoryConflict conflict in conflicts)
                cache[conflict.DstDiff.ItemId] = null;
        }

        void FillItemIdsFromDifferenceList(DifferenceArray diffs, Dictionary<object, object> cache)
        {
            foreach (Difference change in diffs)
                cache[change.ItemId] = null;
        }

        /// <summary>
        /// Walks backwards so removals keep the remaining indices valid; diffs whose item id is not
        /// in the set stay.
        /// </summary>
        void CleanDifferenceListBasedOnItemIds(DifferenceArray diffs, Dictionary<object, object> cache)
        {
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                object itemId = ((Difference)diffs[i]).ItemId;
                if (!cache.ContainsKey(itemId))
                    continue;

                diffs.RemoveAt(i);
            }
        }

      /// <summary>
      /// Whether one item may own several diffs; when set, the removal loops keep scanning after a
      /// match instead of stopping.
      /// </summary>
      bool mbMultipleDiffsPerItem;
        DifferenceArray mDiscardedAdds;
        DifferenceArray mDiscardedMoves;

        /// <summary>
        /// Shared result that all methods read from and change in place.
        /// </summary>
        MergeTreeResult mResult;
    }
}

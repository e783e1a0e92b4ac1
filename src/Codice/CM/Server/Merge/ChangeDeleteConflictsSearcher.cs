/*
 * Finds conflicts between source-side changes and destination-side deletes in a merge and records
 * them in a shared MergeTreeResult. FindChangesOnDelete first indexes the destination deletes and
 * moves. It then walks the source moves, modifications, deletes and adds in that order. For each
 * item it climbs the source tree's parents to learn whether the item lies under a directory
 * deleted on the destination. Moves go first because each move-source-on-delete conflict they
 * record is remembered, and later items whose delete root is that moved item are skipped. The
 * bSrcDstWay flag picks the argument order of each conflict or warning and the result list that
 * receives it.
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
    /// Holds per-search state that InitializeSearcher rebuilds on each FindChangesOnDelete call, so
    /// an instance serves one search at a time.
    /// </summary>
    internal class ChangeDeleteConflictsSearcher
    {
        /// <summary>
        /// bMultipleDiffsPerItem decides whether removing pending FS-protection entries stops at
        /// the first entry for an item or removes all of them.
        /// </summary>
        internal ChangeDeleteConflictsSearcher(
            MergeTreeResult result,
            bool bMultipleDiffsPerItem)
        {
            mResult = result;
            mbMultipleDiffsPerItem = bMultipleDiffsPerItem;
        }

        internal void FindChangesOnDelete(
            DiffTree srcDiffs,
            DiffTree dstDiffs,
            TreeNode src,
            TreeNode dst,
            bool bSrcDstWay)
        {
            // With no destination deletes no change can collide with a delete, so the caches are
            // not even built.
            if (dstDiffs.GetDeleted().Count == 0)
                return;

            InitializeSearcher(srcDiffs, dstDiffs, src, dst, bSrcDstWay);

            // Moves run first because CreateMoveSourceOnDeleteConflict fills mSourceMoveConflicts,
            // which IsUnderSourceMove consults for the later modified, deleted and added items.
            FindConflictsForMoved(srcDiffs.GetMoved());
            FindConflictsForModified(srcDiffs.GetModified());
            FindConflictsForDeleted(srcDiffs.GetDeleted());
            FindConflictsForAdded(srcDiffs.GetAdded());
        }

        void FindConflictsForModified(DifferenceArray modified)
        {
            foreach (Difference dif in modified)
            {
                object deleteTreeroot;

                // A modified item only counts if the destination deleted that very item;
                // IsUnderDelete then climbs source parents to find the deleted ancestor it belongs
                // to.
                if (!mDstDiffs.IsDeleted(dif.ItemId))
                    continue;

                if (!IsUnderDelete(dif.ItemId, out deleteTreeroot))
                    continue;

                // Skips the item when its deleted root is an item that already has a
                // move-source-on-delete conflict.
                if (IsUnderSourceMove(deleteTreeroot))
                    continue;

                DiffChanged deleteDiff = GetDeleteDiff(deleteTreeroot);

                CreateDiffItemOnDelete(dif, deleteDiff);
            }
        }

        /// <summary>
        /// Source deletes go through the same checks as modifications; CreateDiffItemOnDelete tells
        /// them apart by status.
        /// </summary>
        void FindConflictsForDeleted(DifferenceArray deletes)
        {
            FindConflictsForModified(deletes);
        }

        void FindConflictsForAdded(DifferenceArray added)
        {
            foreach (Difference dif in added)
            {
                object deleteTreeroot;
                // Unlike modifications, an added item is not required to be deleted on the
                // destination itself, so only the ancestor walk applies.
                if (!IsUnderDelete(dif.ItemId, out deleteTreeroot))
                    continue;

                if (IsUnderSourceMove(deleteTreeroot))
                    continue;

                DiffChanged deleteDiff = GetDeleteDiff(deleteTreeroot);

                CreateDiffItemOnDelete(dif, deleteDiff);
            }
        }

        /// <summary>
        /// Handles three cases in turn: the moved item is itself deleted on the destination, the
        /// item and its new parent both lie under a delete, or only its old parent lies under a
        /// delete and the destination did not also move it.
        /// </summary>
        void FindConflictsForMoved(DifferenceArray moves)
        {
            foreach (DiffMoved move in moves)
            {
                if (IsMoveDirectlyDeleted(move))
                {
                    // GetDeleteDiff climbs to the root of the destination delete, so the conflict
                    // pairs the move with the topmost deleted directory.
                    CreateDiffItemOnDelete(move, GetDeleteDiff(move.ItemId));
                    continue;
                }

                object deleteMoveItemRootSrc;
                bool bUnderDeleteMoveItemSrc = IsUnderDelete(move.ItemId, out deleteMoveItemRootSrc);

                bool bUnderDeleteDstParentItem = IsUnderDelete(move.DstParentItemId);
                if (bUnderDeleteMoveItemSrc && bUnderDeleteDstParentItem)
                {
                    // we are checking if we are moving a node under another deleted directory
                    // so when the source deleted node was created a AddMoveConflict was raised
                    // The idea is that the user solves this conflict moving the node to another
                    // place outside the deleted folder.
                    if (!IsUnderSourceMove(deleteMoveItemRootSrc))
                    {
                        CreateDiffItemOnDelete(move, GetDeleteDiff(deleteMoveItemRootSrc));
                    }

                    continue;
                }

                object deleteRoot;

                bool bUnderSrcDeleteParentItem = IsUnderDelete(move.SrcParentItemId, out deleteRoot);

                if (!bUnderSrcDeleteParentItem)
                    continue;

                // When the destination also moved the item, it survives outside the deleted
                // parent, so no conflict is raised.
                if (IsDiscardableBecauseItWasMovedOnDst(move))
                    continue;

                DiffChanged deleteDiff = GetDeleteDiff(deleteRoot);

                CreateMoveSourceOnDeleteConflict(move, deleteDiff);
            }
        }

        bool IsMoveDirectlyDeleted(DiffMoved move)
        {
            return DoGetDeleteDiff(move.ItemId) != null;
        }

        bool IsUnderDelete(object itemId)
        {
            object deleteRootItem;
            return IsUnderDelete(itemId, out deleteRootItem);
        }

        /// <summary>
        /// Walks from itemId up the source tree until an item deleted on the destination is found
        /// or the parent chain ends in null; deletedItem is null when nothing is found. Example:
        /// file f in directory d, d deleted on the destination: f is not deleted, so previousItemId
        /// becomes f and the walk reaches d; the result is then true unless the destination moved
        /// f.
        /// </summary>
        bool IsUnderDelete(object itemId, out object deletedItem)
        {
            object previousItemId = null;

            while (itemId != null)
            {
                if (mDstDiffs.IsDeleted(itemId))
                {
                    deletedItem = itemId;

                    // The starting item is itself deleted, so there is no child on the path to
                    // check.
                    if (previousItemId == null)
                        return true;

                    // we got here because itemId is deleted
                    // however previousItemId could be outside itemId

                    return !IOutsideDelete(previousItemId);
                }

                previousItemId = itemId;
                itemId = mSrcParentItemCache.GetParentItemId(previousItemId);
            }

            deletedItem = null;
            return false;
        }

        /// <summary>
        /// True when the destination moved this item, which lets a child keep living after its
        /// parent was deleted; only the child directly below the deleted item is checked.
        /// </summary>
        bool IOutsideDelete(object itemId)
        {
            DiffMoved move = null;
            if (!mDstMoved.TryGetValue(itemId, out move))
                return false;

            return true;
        }

        bool IsDiscardableBecauseItWasMovedOnDst(DiffMoved srcMove)
        {
            return mDstMoved.ContainsKey(srcMove.ItemId);
        }

        DiffChanged GetDeleteDiff(object itemId)
        {
            // GetRootOfDeleted maps the item to the top of its destination delete; DoGetDeleteDiff
            // yields null when no delete diff is indexed for that id.
            object deleteRootItemId = mDstDiffs.GetRootOfDeleted(itemId);
            return DoGetDeleteDiff(deleteRootItemId);
        }

        DiffChanged DoGetDeleteDiff(object itemId)
        {
            DiffChanged deleteDiff;
            // TryGetValue leaves deleteDiff null on a miss, which IsMoveDirectlyDeleted uses as
            // its test.
            mDstDeleted.TryGetValue(itemId, out deleteDiff);
            return deleteDiff;
        }

        void InitializeSearcher(DiffTree srcDiffs, DiffTree dstDiffs,
            TreeNode src, TreeNode dst, bool bSrcDstWay)
        {
            mDstDiffs = dstDiffs;
            mbSrcDstWay = bSrcDstWay;
            // Parent lookups for IsUnderDelete are answered from the source tree.
            mSrcParentItemCache = new ParentItemCache(src);

            mDstDeleted = new Dictionary<object, DiffChanged>();
            // Indexed by item id; a later delete for the same id replaces an earlier one.
            foreach (DiffChanged dif in dstDiffs.GetDeleted())
                mDstDeleted[dif.ItemId] = dif;

            mDstMoved = new Dictionary<object, DiffMoved>();
            foreach (DiffMoved move in dstDiffs.GetMoved())
                mDstMoved[move.ItemId] = move;

            // Reset each search so conflicts from a previous call do not make items look covered.
            mSourceMoveConflicts =
                new Dictionary<object, MoveSourceDeleteConflict>();
        }

        /// <summary>
        /// Adds the change as a warning, then drops matching pending FS-protection entries,
        /// scanning backwards so RemoveAt never shifts an entry still to be visited.
        /// </summary>
        void DiscardDeletedFsProtectionToApply(Difference discardedFSProtection)
        {
            mResult.DiscardedFSProtectionsWarnings.Add(discardedFSProtection);

            for (int i = mResult.FSProtectionsToApply.Count - 1;
                 i >= 0;
                 i--)
            {
                Difference difFSProtection = mResult.FSProtectionsToApply[i] as Difference;
                if (!discardedFSProtection.ItemId.Equals(difFSProtection.ItemId))
                    continue;

                mResult.FSProtectionsToApply.RemoveAt(i);

                if (!mbMultipleDiffsPerItem)
                    return;
            }
        }

        /// <summary>
        /// Returns true for a plain change whose content did not change, so only metadata differs;
        /// such a change raises no conflict with a delete. In the source-to-destination direction
        /// its FS-protection change is also withdrawn.
        /// </summary>
        bool DiscardFsProtectionChangeOnDelete(Difference changed, DiffChanged removed)
        {
            if (changed.Status != Difference.DiffNodeStatus.Changed)
                return false;

            if (SameContentChecker.IsContentChanged(changed))
                return false;

            if (mbSrcDstWay && changed.IsItemFSProtectionChanged)
            {
                DiscardDeletedFsProtectionToApply(changed);
            }

            return true;
        }

        /// <summary>
        /// Dispatches on the source status: moves become move/delete conflicts, adds and changes
        /// become change/delete conflicts, and deletes become a discarded-delete or a delete/delete
        /// warning. Each conflict gets its argument order and target list from mbSrcDstWay.
        /// </summary>
        void CreateDiffItemOnDelete(Difference changed, DiffChanged removed)
        {
            if (DiscardFsProtectionChangeOnDelete(changed, removed))
                return;

            if (changed.Status == Difference.DiffNodeStatus.Moved)
            {
                DiffMoved removedMove = changed as DiffMoved;

                if (mbSrcDstWay)
                {
                    MoveDeleteConflict moveDeleteConflict = new MoveDeleteConflict(removedMove, removed);

                    ConflictListOperations.AddConflict(mResult.MoveDeleteConflicts, moveDeleteConflict);
                }
                else
                {
                    MoveDeleteConflict deleteMoveConflict = new MoveDeleteConflict(removed, removedMove);

                    ConflictListOperations.AddConflict(mResult.DeleteMoveConflicts, deleteMoveConflict);
                }

                return;
            }

            DiffChanged removedChanged = changed as DiffChanged;

            if (removedChanged.Status == Difference.DiffNodeStatus.Added ||
                removedChanged.Status == Difference.DiffNodeStatus.Changed)
            {
                if (mbSrcDstWay)
                {
                    ChangeDeleteConflict conflict = new ChangeDeleteConflict(removedChanged, removed);
                    ConflictListOperations.AddConflict(mResult.ChangeDeleteConflicts, conflict);
                }
                else
                {
                    ChangeDeleteConflict conflict = new ChangeDeleteConflict(removed, removedChanged);
                    ConflictListOperations.AddConflict(mResult.DeleteChangeConflicts, conflict);
                }

                return;
            }

            if (removedChanged.Status == Difference.DiffNodeStatus.Deleted)
            {
                // Both sides deleted the same path, so it is kept once as a discarded delete,
                // matched by path.
                if (removedChanged.Path == removed.Path)
                {
                    // both are deletes with the same path, so there is no problem...

                    foreach (DiffChanged discarded in mResult.DiscardedDeletesWarnings)
                    {
                        if (discarded.Path == removedChanged.Path)
                            return;
                    }

                    ConflictListOperations.AddDifference(mResult.DiscardedDeletesWarnings, removedChanged);

                    return;
                }

                // The paths differ. In the source-to-destination direction only a warning is
                // raised; otherwise the destination delete is also queued in DeletesToApply.
                if (mbSrcDstWay)
                {
                    ConflictListOperations.AddWarning(
                        mResult.DeleteDeleteWarnings,
                        new DeleteDeleteWarning(removedChanged, removed));
                    return;
                }

                ConflictListOperations.AddDifference(
                    mResult.DeletesToApply,
                    removed);

                ConflictListOperations.AddWarning(
                    mResult.DeleteDeleteWarnings,
                    new DeleteDeleteWarning(removed, removedChanged));
            }
        }

        /// <summary>
        /// Records the conflict in the list for the current direction and keys it by the moved item
        /// id, so later items whose delete root is that item are skipped by IsUnderSourceMove.
        /// </summary>
        void CreateMoveSourceOnDeleteConflict(DiffMoved moved, DiffChanged removed)
        {
            MoveSourceDeleteConflict moveSourceDelete;
            if (mbSrcDstWay)
            {
                moveSourceDelete = new MoveSourceDeleteConflict(moved, removed);

                mResult.MoveSourceDeleteConflicts.Add(moveSourceDelete);
            }
            else
            {
                moveSourceDelete = new MoveSourceDeleteConflict(removed, moved);

                mResult.DeleteMoveSourceConflicts.Add(moveSourceDelete);
            }

            mSourceMoveConflicts[moved.ItemId] = moveSourceDelete;
        }

        bool IsUnderSourceMove(object itemId)
        {
            return mSourceMoveConflicts.ContainsKey(itemId);
        }

        MergeTreeResult mResult;
        bool mbMultipleDiffsPerItem;

        DiffTree mDstDiffs;
        ParentItemCache mSrcParentItemCache;
        /// <summary>
        /// Destination deletes by item id, used to look up the delete diff of a root.
        /// </summary>
        Dictionary<object, DiffChanged> mDstDeleted;
        /// <summary>
        /// Destination moves by item id, used to tell whether the destination also moved an item.
        /// </summary>
        Dictionary<object, DiffMoved> mDstMoved;
        Dictionary<object, MoveSourceDeleteConflict> mSourceMoveConflicts;
        /// <summary>
        /// Set per search; chooses argument order and result lists when conflicts and warnings are
        /// created.
        /// </summary>
        bool mbSrcDstWay;
    }
}

/*
 * Corrects the positions stored on the adds and moves to apply so they fit a destination tree that
 * has its own adds, moves and deletes, then orders the moves. NeedFixPositions tells whether any
 * correction is needed. FixPositions builds a ChangesPositionCalculator, which indexes source and
 * destination position changes by parent id. It asks the calculator for a shift for each add's
 * position and for each non-rename move's base and new positions, and adds each shift in place.
 * Finally MovesToApply is sorted: moves under different parents keep their existing order, and
 * moves under the same parent go in reverse source-location order.
 */
using System;
using System.Collections.Generic;

using Codice.Tree;


namespace Codice.CM.SemanticMerge
{
    class OperationsToApplyPositionsFixer
    {
        class MovesToApplyByPositionComparer : IComparer<Difference>
        {
            /// <summary>
            /// Records each difference's index in the list as it stands before sorting.
            /// Dictionary.Add throws if the same difference, by Equals, appears twice.
            /// </summary>
            internal MovesToApplyByPositionComparer(
                List<Difference> differences)
            {
                foreach (var difference in differences)
                    mSortedByIndexDiffs.Add(difference, mSortedByIndexDiffs.Count);
            }

            /// <summary>
            /// Two nulls are equal, and a single null compares greater whichever side it is on.
            /// Equal differences compare equal; otherwise the parents decide which rule applies.
            /// </summary>
            public int Compare(Difference xDifference, Difference yDifference)
            {
                if (xDifference == null && yDifference == null)
                    return 0;

                if (xDifference == null || yDifference == null)
                    return 1;

                if (xDifference.Equals(yDifference))
                    return 0;

                // Moves under different parents keep the order they had in the list given to the
                // constructor.
                if (xDifference.ParentId != yDifference.ParentId)
                    return CompareDifferencePosition(
                            xDifference, yDifference, mSortedByIndexDiffs);

                return CompareDeclarationPosition(
                    xDifference.Declaration,
                    yDifference.Declaration);
            }

            static int CompareDeclarationPosition(
                Declaration xDeclaration,
                Declaration yDeclaration)
            {
                if (xDeclaration.LocationSpan.StartLine <
                    yDeclaration.LocationSpan.StartLine)
                    return 1;

                if (xDeclaration.LocationSpan.StartLine >
                    yDeclaration.LocationSpan.StartLine)
                    return -1;

                if (xDeclaration.LocationSpan.StartColumn <
                    yDeclaration.LocationSpan.StartColumn)
                    return 1;

                // Also reached when both start at the same line and column, which returns -1
                // rather than 0.
                return -1;
            }

            static int CompareDifferencePosition(
                Difference xDifference,
                Difference yDifference,
                Dictionary<Difference, int> sortedByIndexDiffs)
            {
                int xPosition = GetDiffSortIndex(xDifference, sortedByIndexDiffs);
                int yPosition = GetDiffSortIndex(yDifference, sortedByIndexDiffs);

                // A difference missing from the index map counts as -1 and so sorts first. Equal
                // indexes also give -1.
                if (xPosition <= yPosition)
                    return -1;

                return 1;
            }

            static int GetDiffSortIndex(
                Difference difference,
                Dictionary<Difference, int> sortedByIndexDiffs)
            {
                int diffSortIndex;

                if (sortedByIndexDiffs.TryGetValue(difference, out diffSortIndex))
                    return diffSortIndex;

                return -1;
            }

            Dictionary<Difference, int> mSortedByIndexDiffs =
                new Dictionary<Difference, int>();
        }

        /// <summary>
        /// Keeps four maps from parent id to differences. Two record items entering and leaving a
        /// parent on the source side (moves and deletes to apply), and two do the same on the
        /// destination side (destination adds, moves and deletes).
        /// </summary>
        class ChangesPositionCalculator
        {
            internal ChangesPositionCalculator(
                SemanticMergeResult mergeResult,
                DiffResult dstDiffs)
            {
                // The source maps hold the same Difference objects that FixPositions later shifts.
                // A lookup therefore reads positions already updated by earlier iterations.
                CalculateChangesPositionOnSrc(mergeResult);

                CalculateChangesPositionOnDst(dstDiffs);
            }

            /// <summary>
            /// Counts source-side removals before position (which raise it) and source-side entries
            /// added before it (which lower it), and moves position by the net amount. It then
            /// counts destination adds and removals before that adjusted position. Example:
            /// position 5, source deletes at 2 and 8, and a source move-in at 1 give 1 - 1 = 0.
            /// Destination adds at 3 and 4 with a destination delete at 9 give 2 - 0 = 2. The
            /// result is 2, so the caller moves the item to 7.
            /// </summary>
            internal int GetChangesPosition(
                Difference diffToFix,
                long parentId,
                long position)
            {
                int deletedChanges =
                    GetChangesPositionForDeleted(
                        mSrcDeletedPositionCache, diffToFix, parentId, position);

                int addedChangesForSrc =
                    GetChangesPositionForAddedOnSrc(
                        parentId, position);

                int changesOnSrc = deletedChanges - addedChangesForSrc;

                // position is a local copy, so this change only affects the destination lookups
                // below. The caller applies the returned total itself.
                position += changesOnSrc;

                int addedChangesForDst =
                    GetChangesPositionForAddedOnDst(parentId, position);

                int deletedChangesForDst =
                    GetChangesPositionForDeleted(
                        mDstDeletedPositionCache, diffToFix, parentId, position);

                int changesOnDst = addedChangesForDst - deletedChangesForDst;

                int changesToApply = changesOnSrc + changesOnDst;

                // When the adjusted position is 0 or below, a negative total is clamped to 0, so
                // an item at the start is never pushed before it.
                if (position > 0)
                    return changesToApply;

                return Math.Max(0, changesToApply);
            }

            void CalculateChangesPositionOnSrc(SemanticMergeResult mergeResult)
            {
                mSrcAddedPositionCache =
                        new Dictionary<long, List<Difference>>();

                mSrcDeletedPositionCache =
                    new Dictionary<long, List<Difference>>();

                // A move counts as an entry added to its new parent and as one removed from its
                // base parent.
                foreach (DiffMoved moveByDelete in mergeResult.MovesToApply)
                {
                    FillPositionCache(
                        mSrcAddedPositionCache, moveByDelete, moveByDelete.ParentId);

                    FillPositionCache(
                        mSrcDeletedPositionCache, moveByDelete, moveByDelete.BaseParentId);
                }

                foreach (Difference deleteToApply in mergeResult.DeletesToApply)
                {
                    FillPositionCache(
                        mSrcDeletedPositionCache, deleteToApply, deleteToApply.ParentId);
                }
            }

            void CalculateChangesPositionOnDst(
                DiffResult dstDiffs)
            {
                mDstAddedPositionCache =
                    new Dictionary<long, List<Difference>>();

                mDstDeletedPositionCache =
                    new Dictionary<long, List<Difference>>();

                // Destination adds and then moves join the destination added map in list order,
                // and that order affects GetChangesPositionForAddedOnDst.
                foreach (Difference dstAdd in dstDiffs.Added)
                {
                    FillPositionCache(
                        mDstAddedPositionCache, dstAdd, dstAdd.ParentId);
                }

                foreach (DiffMoved moveByDelete in dstDiffs.Moved)
                {
                    FillPositionCache(
                        mDstAddedPositionCache, moveByDelete, moveByDelete.ParentId);

                    FillPositionCache(
                        mDstDeletedPositionCache, moveByDelete, moveByDelete.BaseParentId);
                }

                foreach (Difference dstDelete in dstDiffs.Deleted)
                {
                    FillPositionCache(
                        mDstDeletedPositionCache, dstDelete, dstDelete.ParentId);
                }
            }

            /// <summary>
            /// Counts the source entries added to parentId at a position strictly below position.
            /// </summary>
            int GetChangesPositionForAddedOnSrc(
                long parentId,
                long position)
            {
                if (!mSrcAddedPositionCache.ContainsKey(parentId))
                    return 0;

                int changes = 0;

                foreach (Difference addedToParent in mSrcAddedPositionCache[parentId])
                {
                    if (position <= addedToParent.Position)
                        continue;

                    changes++;
                }

                return changes;
            }

            /// <summary>
            /// Each counted add lowers the threshold for the next one by one. With position 5 and
            /// adds at 3 then 4, the first counts (5 &gt; 3), and the second is compared as 4 - 1 =
            /// 3 and counts too, giving 2. The result therefore depends on the order of the cached
            /// list.
            /// </summary>
            int GetChangesPositionForAddedOnDst(
                long parentId,
                long position)
            {
                if (!mDstAddedPositionCache.ContainsKey(parentId))
                    return 0;

                int changes = 0;

                foreach (Difference addedToParent in mDstAddedPositionCache[parentId])
                {
                    if (position <= addedToParent.Position - changes)
                        continue;

                    changes++;
                }

                return changes;
            }

            /// <summary>
            /// Counts removals from parentId strictly before position, skipping diffToFix so a move
            /// never counts its own removal. Moves are compared by BasePosition, which pairs with
            /// the BaseParentId they were cached under; deletes are compared by Position.
            /// </summary>
            int GetChangesPositionForDeleted(
                Dictionary<long, List<Difference>> deletedPositionCache,
                Difference diffToFix,
                long parentId,
                long position)
            {
                if (!deletedPositionCache.ContainsKey(parentId))
                    return 0;

                int changes = 0;
                int positionInDiff = -1;

                foreach (Difference deletedToParent in deletedPositionCache[parentId])
                {
                    if (diffToFix == deletedToParent)
                        continue;

                    positionInDiff =
                        deletedToParent is DiffMoved ?
                            ((DiffMoved)deletedToParent).BasePosition :
                            deletedToParent.Position;

                    if (position <= positionInDiff)
                        continue;

                    changes++;
                }

                return changes;
            }

            /// <summary>
            /// Gets or creates the list for parentId, then appends the difference.
            /// </summary>
            void FillPositionCache(
                Dictionary<long, List<Difference>> positionCache,
                Difference dstDiff,
                long parentId)
            {
                List<Difference> dstDiffs;

                if (!positionCache.TryGetValue(parentId, out dstDiffs))
                {
                    dstDiffs = new List<Difference>();
                    positionCache[parentId] = dstDiffs;
                }

                dstDiffs.Add(dstDiff);
            }

            Dictionary<long, List<Difference>> mDstAddedPositionCache;
            Dictionary<long, List<Difference>> mDstDeletedPositionCache;

            Dictionary<long, List<Difference>> mSrcAddedPositionCache;
            Dictionary<long, List<Difference>> mSrcDeletedPositionCache;
        }

        internal OperationsToApplyPositionsFixer(
            SemanticMergeResult mergeResult,
            DiffResult dstDiffs)
        {
            mDstDiffs = dstDiffs;
            mMergeResult = mergeResult;
        }

        /// <summary>
        /// Returns false when there are no adds or moves to apply. It also returns false when there
        /// are no deletes to apply and the destination has no adds, moves or deletes. Otherwise it
        /// returns true.
        /// </summary>
        internal bool NeedFixPositions()
        {
            if (HasOperationsInvolvingChangesPositionOnSrc())
                return false;

            if (HasOperationsInvolvingChangesPositionOnDst())
                return false;

            return true;
        }

        /// <summary>
        /// Adds are shifted within their own parent. Each move not classified as Renamed has its
        /// base position shifted within its base parent, then its new position within its new
        /// parent. The move passes itself so its own removal is not counted.
        /// </summary>
        internal void FixPositions()
        {
            OperationsToApplyPositionsFixer.ChangesPositionCalculator
                changesPositionCalculator =
                    new OperationsToApplyPositionsFixer.ChangesPositionCalculator(
                        mMergeResult, mDstDiffs);

            foreach (Difference difference in mMergeResult.AddsToApply)
            {
                difference.Position +=
                    changesPositionCalculator.GetChangesPosition(
                        difference,
                        difference.ParentId,
                        difference.Position);
            }

            foreach (DiffMoved movedByDelete in mMergeResult.MovesToApply)
            {
                if (MovedTypesOperator.AreEquals(movedByDelete.MovedType, MovedType.Renamed))
                    continue;

                movedByDelete.BasePosition +=
                    changesPositionCalculator.GetChangesPosition(
                        movedByDelete,
                        movedByDelete.BaseParentId,
                        movedByDelete.BasePosition);

                movedByDelete.Position +=
                    changesPositionCalculator.GetChangesPosition(
                        movedByDelete,
                        movedByDelete.ParentId,
                        movedByDelete.Position);
            }

            // Sorting happens after all shifts, and the comparer's index map is taken from the
            // list's order at this point.
            mMergeResult.MovesToApply.Sort(
                new MovesToApplyByPositionComparer(
                    mMergeResult.MovesToApply));
        }

        bool HasOperationsInvolvingChangesPositionOnSrc()
        {
            // True when there are neither adds nor moves to apply.
            return
                mMergeResult.AddsToApply.Count == 0 &&
                mMergeResult.MovesToApply.Count == 0;
        }

        bool HasOperationsInvolvingChangesPositionOnDst()
        {
            // True when there are no deletes to apply and the destination has no adds, moves or
            // deletes.
            return
                mMergeResult.DeletesToApply.Count == 0 &&
                mDstDiffs.Added.Count == 0 &&
                mDstDiffs.Moved.Count == 0 &&
                mDstDiffs.Deleted.Count == 0;
        }

        DiffResult mDstDiffs;

        SemanticMergeResult mMergeResult;
    }
}

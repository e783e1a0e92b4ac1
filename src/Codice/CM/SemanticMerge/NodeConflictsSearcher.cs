/*
 * Pairs source and destination differences that touch the same declaration id and turns each pair
 * into a conflict. It then drops pairs that need no user decision and registers the rest on the
 * shared SemanticMergeResult. FindConflicts must come first, because it stores the two diff
 * results that the private steps read; modified pairs are handled before moved pairs. Modified
 * pairs whose declarations compare equal become discarded modifications. Moved pairs are kept,
 * marked automatic, or removed and recorded as discarded moves, and sometimes a rename is queued
 * in MovesToApply.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    internal class NodeConflictsSearcher
    {
        internal NodeConflictsSearcher(SemanticMergeResult mergeResult)
        {
            mMergeResult = mergeResult;
        }

        internal void FindConflicts(DiffResult srcDiffs, DiffResult dstDiffs)
        {
            mSrcDiffs = srcDiffs;
            mDstDiffs = dstDiffs;

            FindModifiedModifiedConflicts();

            FindMovedMovedConflicts();
        }

        void FindModifiedModifiedConflicts()
        {
            // Null when either side has no modifications; the filter returns early on null, and
            // the null is still handed to AddConflicts.
            List<Conflict> conflicts = GetConflicts(mSrcDiffs.Modified, mDstDiffs.Modified);

            FilterEqualModified(conflicts);

            mMergeResult.AddConflicts(conflicts, mMergeResult.ModifiedModified);
        }

        void FindMovedMovedConflicts()
        {
            List<Conflict> conflicts = GetConflicts(mSrcDiffs.Moved, mDstDiffs.Moved);

            FilterEqualMoved(conflicts);

            mMergeResult.AddConflicts(conflicts, mMergeResult.DivergentMoved);
        }

        /// <summary>
        /// For each source difference it searches the destination list by declaration id, so the
        /// cost is source count times destination count. Only the first destination match is used.
        /// Returns null, not an empty list, when either side is empty or no id matches.
        /// </summary>
        List<Conflict> GetConflicts(List<Difference> srcDiffs, List<Difference> dstDiffs)
        {
            if (srcDiffs == null || srcDiffs.Count == 0 || dstDiffs == null || dstDiffs.Count == 0)
                return null;

            List<Conflict> result = null;
            foreach (DiffChanged diff in srcDiffs)
            {
                Difference sameNodeDifference = GetSameNodeDifference(
                    diff.Declaration.Id, dstDiffs);

                if (sameNodeDifference == null)
                    continue;

                if (result == null)
                    result = new List<Conflict>();

                result.Add(CreateConflict(diff, sameNodeDifference));
            }
            return result;
        }

        Difference GetSameNodeDifference(long declarationId, List<Difference> differences)
        {
            if (differences == null || differences.Count == 0)
                return null;

            foreach (DiffChanged difference in differences)
            {
                if (difference.Declaration.Id == declarationId)
                    return difference;
            }
            return null;
        }

        void FilterEqualModified(List<Conflict> conflictList)
        {
            if (conflictList == null || conflictList.Count == 0)
                return;

            // Iterates a copy because matching conflicts are removed from the original list inside
            // the loop, and removing from a list being enumerated would throw.
            List<Conflict> tmpConflictList = new List<Conflict>(conflictList);
            foreach (ModifiedModifiedConflict conflict in tmpConflictList)
            {
                if (DeclarationComparer.EqualsDeclaration(
                        conflict.SrcDiff.Declaration, conflict.DstDiff.Declaration))
                {
                    // Only the source side of an equal pair is recorded as discarded.
                    mMergeResult.DiscardedModified.Add(conflict.SrcDiff);
                    conflictList.Remove(conflict);
                }
            }
        }

        void FilterEqualMoved(List<Conflict> conflictList)
        {
            if (conflictList == null || conflictList.Count == 0)
                return;

            List<Conflict> tmpConflictList = new List<Conflict>(conflictList);

            foreach (DivergentMoveConflict conflict in tmpConflictList)
            {
                // Parent and rename conflicts stay in the list untouched, so they reach
                // DivergentMoved as real conflicts.
                if (conflict.IsParentChangedConflict)
                    continue;

                if (conflict.IsRenamedConflict)
                    continue;

                // Position-only conflicts stay in the list but are marked automatic. When only the
                // source side also renamed, a rename-only difference built from the source is
                // queued so its name change is still applied.
                if (conflict.IsPositionChangedConflict)
                {
                    if (MovedTypesOperator.ContainsAny(conflict.Src.MovedType, MovedType.Renamed) &&
                        !MovedTypesOperator.ContainsAny(conflict.Dst.MovedType, MovedType.Renamed))
                        mMergeResult.MovesToApply.Add(CreateRenamedDifference(conflict.Src));

                    conflict.SetAutomatic();
                    continue;
                }

                // Both sides made the same move: the source is recorded as discarded and the
                // conflict dropped.
                if (conflict.Src.IsSameMoved(conflict.Dst))
                {
                    mMergeResult.AddDiscardedDifference(conflict.SrcDiff,
                        mMergeResult.DiscardedMoved);
                    conflictList.Remove(conflict);
                    continue;
                }

                // Skips only this conflict: later conflicts in the list are still filtered.
                if (conflict.Src.IsConflictedMoved(conflict.Dst))
                    continue;

                // "equal element moved to same position to different destiny"
                if (MovedTypesOperator.AreEquals(conflict.Src.MovedType, MovedType.Renamed) ||
                    MovedTypesOperator.AreEquals(conflict.Dst.MovedType, MovedType.Renamed))
                {
                    // One side only renamed: the whole source move is queued, recorded as
                    // discarded, and the conflict removed.
                    mMergeResult.MovesToApply.Add(conflict.SrcDiff);
                    mMergeResult.AddDiscardedDifference(conflict.SrcDiff,
                        mMergeResult.DiscardedMoved);
                    conflictList.Remove(conflict);
                    continue;
                }

                // Remaining moves don't conflict: any source rename is kept as a rename-only move,
                // then both sides are discarded and the conflict dropped.
                if (MovedTypesOperator.ContainsAny(conflict.Src.MovedType, MovedType.Renamed))
                    mMergeResult.MovesToApply.Add(CreateRenamedDifference(conflict.Src));

                mMergeResult.AddDiscardedDifference(conflict.SrcDiff,
                    mMergeResult.DiscardedMoved);

                mMergeResult.AddDiscardedDifference(conflict.DstDiff,
                    mMergeResult.DiscardedMoved);

                conflictList.Remove(conflict);
            }
        }

        /// <summary>
        /// Passes the same parent id and position for both locations, with the base declaration as
        /// the second declaration, so the two sides differ only in the declaration itself.
        /// </summary>
        DiffMoved CreateRenamedDifference(DiffMoved diffMoved)
        {
            return new DiffMoved(
                MovedType.Renamed,
                diffMoved.Declaration, diffMoved.ParentId, diffMoved.Position,
                DifferenceType.Moved,
                diffMoved.BaseDeclaration, diffMoved.ParentId, diffMoved.Position);
        }

        /// <summary>
        /// The source difference's type picks the conflict kind: Changed gives a modified/modified
        /// conflict, and anything else gives a divergent move with both sides cast to DiffMoved.
        /// </summary>
        Conflict CreateConflict(Difference srcDiff, Difference dstDiff)
        {
            if (srcDiff.Type == DifferenceType.Changed)
                return new ModifiedModifiedConflict(srcDiff, dstDiff);

            return new DivergentMoveConflict(
                srcDiff as DiffMoved,
                dstDiff as DiffMoved);
        }

        SemanticMergeResult mMergeResult;
        DiffResult mSrcDiffs;
        DiffResult mDstDiffs;
    }
}

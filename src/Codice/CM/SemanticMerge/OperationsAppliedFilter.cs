/*
 * Works out which destination differences can be applied without conflict. For each kind it copies
 * the destination diffs into the matching applied list on the shared merge result. It then removes
 * every difference already held in a conflict, discard or warning list. Conflict detection must
 * have filled those lists first, since only entries present at this point are filtered out. Adds,
 * modifies, moves and deletes each fill and clean their own list, so the order of the four steps
 * does not change the result.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    internal class OperationsAppliedFilter
    {
        internal OperationsAppliedFilter(SemanticMergeResult mergeResult)
        {
            mMergeResult = mergeResult;
        }

        internal void CalculateOperationsApplied(DiffResult dstDiffs)
        {
            CalculateAddsApplied(dstDiffs);
            CalculateModifiesApplied(dstDiffs);
            CalculateMovesApplied(dstDiffs);
            CalculateDeletesApplied(dstDiffs);
        }

        void CalculateAddsApplied(DiffResult dstDiffs)
        {
            mMergeResult.AddDifferences(dstDiffs.Added, mMergeResult.AddsApplied);

            // do not apply added if there is a conflict
            CleanDifferences(mMergeResult.AddsApplied, mMergeResult.EvilTwins);
            CleanDifferences(mMergeResult.AddsApplied, mMergeResult.MovedAdded);
            CleanDifferences(mMergeResult.AddsApplied, mMergeResult.DeletedAdded);
        }

        void CalculateMovesApplied(DiffResult dstDiffs)
        {
            mMergeResult.AddDifferences(dstDiffs.Moved, mMergeResult.MovesApplied);

            // do not apply moves if there is a conflict
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.DiscardedMoved);
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.AddedMoved);
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.DivergentMoved);
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.MovedEvilTwins);
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.CycleMoved);
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.DeletedMoved);
            CleanDifferences(mMergeResult.MovesApplied, mMergeResult.DeletedMovedSource);
        }

        void CalculateDeletesApplied(DiffResult dstDiffs)
        {
            mMergeResult.AddDifferences(dstDiffs.Deleted, mMergeResult.DeletesApplied);

            // do not apply deletes if there is a conflict
            CleanDifferences(mMergeResult.DeletesApplied, mMergeResult.AddedDeleted);
            CleanDifferences(mMergeResult.DeletesApplied, mMergeResult.ModifiedDeleted);
            CleanDifferences(mMergeResult.DeletesApplied, mMergeResult.MovedDeleted);
            CleanDifferences(mMergeResult.DeletesApplied, mMergeResult.MovedSourceDeleted);
            CleanDifferences(mMergeResult.DeletesApplied, mMergeResult.DeletedDeletedWarning);
        }

        void CalculateModifiesApplied(DiffResult dstDiffs)
        {
            mMergeResult.AddDifferences(dstDiffs.Modified, mMergeResult.ModifiesApplied);

            // do not apply modified if there is a conflict
            CleanDifferences(mMergeResult.ModifiesApplied, mMergeResult.ModifiedModified);
            CleanDifferences(mMergeResult.ModifiesApplied, mMergeResult.DeletedModified);
        }

        /// <summary>
        /// Removes only the destination side of each conflict, matching the destination diffs
        /// copied in. A DstDiff not in the list is skipped, since Remove just returns false.
        /// </summary>
        void CleanDifferences(IList<Difference> diffs, IList<Conflict> conflictsList)
        {
            if (conflictsList.Count == 0)
                return;

            foreach (Conflict conflict in conflictsList)
            {
                diffs.Remove(conflict.DstDiff);
            }
        }

        /// <summary>
        /// Removes both deletes of each warning, because either may be in the list; an absent one
        /// leaves the list unchanged. An empty warning list simply skips the loop.
        /// </summary>
        void CleanDifferences(List<Difference> diffs, List<DeleteDeleteWarning> warningsToRemove)
        {
            foreach (DeleteDeleteWarning warning in warningsToRemove)
            {
                diffs.Remove(warning.SrcDelete);
                diffs.Remove(warning.DstDelete);
            }
        }

        /// <summary>
        /// Remove drops only the first equal entry, so a difference present twice in diffs keeps
        /// one copy.
        /// </summary>
        void CleanDifferences(IList<Difference> diffs, IList<Difference> diffsToRemove)
        {
            if (diffsToRemove.Count == 0)
                return;

            foreach (Difference diff in diffsToRemove)
            {
                diffs.Remove(diff);
            }
        }

        SemanticMergeResult mMergeResult;
    }
}

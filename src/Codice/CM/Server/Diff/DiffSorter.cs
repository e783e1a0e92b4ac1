/*
 * Assembles the final list of diffs from the modified, added, deleted and moved groups. When
 * additions, deletions and moves may depend on each other, DiffTreeDependenciesChecker orders them
 * against the source tree. Otherwise they are concatenated as they are. In both paths of
 * GetSortedDiffs, modified diffs go last.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    //Keeps track of which order operations should be performed regarding
    //added, moved and deleted nodes
    internal static class DiffSorter
    {
        internal static DifferenceArray GetSortedDiffs(
            TreeNode src,
            DifferenceArray modified,
            DifferenceArray added,
            DifferenceArray deleted,
            DifferenceArray moved)
        {
            DifferenceArray diffs = new DifferenceArray();

            if (!NeedsSortOperations(added, deleted, moved))
            {
                // Adds come first, then deletes, then moves, and modified entries follow these
                // structural changes.
                diffs.AddRange(added);
                diffs.AddRange(deleted);
                diffs.AddRange(moved);
                diffs.AddRange(modified);
                return diffs;
            }

            var depChecker = new DiffTreeDependenciesChecker(src);

            DifferenceArray sortedAddedDeletedAndMoved =
                depChecker.GetSortedOperations(added, deleted, moved);

            diffs.AddRange(sortedAddedDeletedAndMoved);
            diffs.AddRange(modified);
            return diffs;
        }

        internal static DifferenceArray GetUnsortedDiffs(
            DifferenceArray modified,
            DifferenceArray added,
            DifferenceArray deleted,
            DifferenceArray moved)
        {
            // Unlike GetSortedDiffs, this puts modified diffs first.
            var diffs = new DifferenceArray();
            diffs.AddRange(modified);
            diffs.AddRange(added);
            diffs.AddRange(deleted);
            diffs.AddRange(moved);
            return diffs;
        }

        static bool NeedsSortOperations(
            DifferenceArray added,
            DifferenceArray deleted,
            DifferenceArray moved)
        {
            // A single move on its own needs no ordering, but two moves, or a move with any add or
            // delete, does.
            if (!IsEmpty(moved))
                return moved.Count > 1 || !IsEmpty(added) || !IsEmpty(deleted);

            //there is no moved element
            if (IsEmpty(added) || IsEmpty(deleted))
                return false;

            // Without moves, ordering is needed only when there are both adds and deletes, for
            // example one of each.
            return true;
        }

        static bool IsEmpty(DifferenceArray diffs)
        {
            return diffs.Count == 0;
        }
    }
}

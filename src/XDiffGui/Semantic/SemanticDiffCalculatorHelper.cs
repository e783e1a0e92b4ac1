/*
 * Filters lists of semantic differences and conflicts by kind and by declaration id for the
 * drawing code in SemanticDiffInfoCalculator. Each method builds a new list and leaves its inputs
 * unchanged. Matching uses linear scans over Declaration.Id, or over a conflict's DstDiff
 * declaration, so filtering two lists costs their sizes multiplied. Several loops cast each
 * element to a concrete subtype, so a list holding another subtype throws InvalidCastException.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences.Graphic;
using Codice.CM.SemanticMerge;
using Codice.Tree;

namespace XDiffGui.Semantic
{
    public static class SemanticDiffCalculatorHelper
    {
        public static List<Conflict> GetRenamedRenamedConflicts(
            List<Conflict> divergentMovedConflicts)
        {
            List<Conflict> result = new List<Conflict>();

            // The foreach cast requires every element to be a DivergentMoveConflict.
            foreach (DivergentMoveConflict conflict in divergentMovedConflicts)
            {
                if (conflict.IsRenamedConflict)
                    result.Add(conflict);
            }

            return result;
        }

        public static List<Conflict> GetModifiedModifiedWithoutRenamedRenamed(
           List<Conflict> modifiedModifiedConflicts,
           List<Conflict> renamedRenamedConflicts)
        {
            List<Conflict> result = new List<Conflict>();

            foreach (Conflict conflict in modifiedModifiedConflicts)
            {
                // Drops a modified/modified conflict whose destination declaration also has a
                // renamed/renamed conflict, so that declaration keeps only the renamed one.
                if (ContainsConflictForDeclaration(
                    renamedRenamedConflicts, conflict.DstDiff.Declaration.Id))
                    continue;

                result.Add(conflict);
            }

            return result;
        }

        public static List<Difference> GetTopLevelAdded(List<Difference> addedDifferences)
        {
            List<Difference> result = new List<Difference>();

            foreach (Difference addedDifference in addedDifferences)
            {
                // An added item whose parent was also added is skipped, which keeps only the roots
                // of added subtrees; e.g. an added class with two added methods gives just the
                // class.
                if (ContainsDifferenceForDeclaration(
                    addedDifferences, addedDifference.ParentId))
                    continue;

                result.Add(addedDifference);
            }

            return result;
        }

        public static List<Difference> GetOnlyRenamed(List<Difference> movedDifferences)
        {
            List<Difference> result = new List<Difference>();

            foreach (DiffMoved movedDifference in movedDifferences)
            {
                // Keeps only items whose MovedType compares equal to Renamed through
                // MovedTypesOperator.
                if (MovedTypesOperator.AreEquals(
                    movedDifference.MovedType, MovedType.Renamed))
                    result.Add(movedDifference);
            }

            return result;
        }

        public static List<Difference> GetMovedWithoutOnlyRenamed(
            List<Difference> movedDifferences)
        {
            List<Difference> result = new List<Difference>();

            // The renamed list is computed once, and the loop then drops every moved item whose
            // declaration id appears in it.
            List<Difference> renamed = GetOnlyRenamed(movedDifferences);

            foreach (DiffMoved movedDifference in movedDifferences)
            {
                if (ContainsDifferenceForDeclaration(
                    renamed, movedDifference.Declaration.Id))
                    continue;

                result.Add(movedDifference);
            }

            return result;
        }

        public static void GetMovedDifferences(
            List<Difference> differences,
            out List<Difference> withinFileDifferences,
            out List<Difference> outOfFileDifferences)
        {
            withinFileDifferences = new List<Difference>();
            outOfFileDifferences = new List<Difference>();

            // Each item lands in exactly one of the two out lists, depending on IsMultiFile.
            foreach (DiffChanged difference in differences)
            {
                if (difference.IsMultiFile())
                {
                    outOfFileDifferences.Add(difference);
                    continue;
                }

                withinFileDifferences.Add(difference);
            }
        }

        public static List<Difference> GetModifiedWithoutMoved(
        List<Difference> modifiedDifferences,
        List<Difference> movedDifferences)
        {
            List<Difference> result = new List<Difference>();

            foreach (DiffChanged difference in modifiedDifferences)
            {
                // A modified declaration that also appears as moved is left out here, because
                // GenerateMoveRegions draws its changes with the move.
                if (ContainsDifferenceForDeclaration(
                    movedDifferences, difference.Declaration.Id))
                    continue;

                result.Add(difference);
            }

            return result;
        }

        public static List<Difference> GetContainedDifferences(
           List<Difference> differences,
           List<Difference> differencesToCheck)
        {
            List<Difference> result = new List<Difference>();

            foreach (Difference difference in differencesToCheck)
            {
                // The result keeps the order of differencesToCheck, and items are matched by
                // DifferenceComparer rather than by reference.
                if (ContainsDifference(differences, difference))
                {
                    result.Add(difference);
                }
            }

            return result;
        }

        public static bool ContainsDifference(
          List<Difference> differences, Difference difference)
        {
            foreach (Difference diff in differences)
            {
                if (DifferenceComparer.EqualsDifference(diff, difference))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsDifferenceForDeclaration(
            List<Difference> differences, long declarationId)
        {
            foreach (Difference diff in differences)
            {
                // Compares each item's own Declaration, not its ParentId or BaseDeclaration.
                if (diff.Declaration.Id == declarationId)
                {
                    return true;
                }
            }

            return false;
        }

        static bool ContainsConflictForDeclaration(
            List<Conflict> conflicts, long declarationId)
        {
            foreach (Conflict conflict in conflicts)
            {
                if (conflict.DstDiff.Declaration.Id == declarationId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

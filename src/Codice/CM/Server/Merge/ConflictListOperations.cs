/*
 * Static helpers that add entries to merge result lists only when an equal entry is not already
 * present, remove or find differences by item id, and compare two moves. The bMultipleDiffsPerItem
 * flag passed in by callers decides whether a search stops at the first entry for an item or goes
 * on to all of them.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Merge
{
    internal class ConflictListOperations
    {
        /// <summary>
        /// Private constructor keeps the class from being instantiated; every member is static.
        /// </summary>
        ConflictListOperations() { }

        /// <summary>
        /// An entry counts as already present only when revision info, path, item id, status and
        /// base all match; the scan is linear, so adding n entries costs on the order of n squared
        /// comparisons.
        /// </summary>
        internal static void AddDifference(
            DifferenceArray differences, Difference differenceToAdd)
        {
            foreach (Difference current in differences)
            {
                if (current.RevInfo == differenceToAdd.RevInfo &&
                    current.Path == differenceToAdd.Path &&
                    current.ItemId.Equals(differenceToAdd.ItemId) &&
                    current.Status == differenceToAdd.Status &&
                    current.Base == differenceToAdd.Base)
                    return;
            }

            differences.Add(differenceToAdd);
        }

        /// <summary>
        /// Duplicates are matched on the DstDelete and SrcDelete pair compared with ==.
        /// </summary>
        internal static void AddWarning(
            System.Collections.IList warnings, DeleteDeleteWarning warning)
        {
            foreach (DeleteDeleteWarning currentWarn in warnings)
            {
                if (currentWarn.DstDelete == warning.DstDelete &&
                    currentWarn.SrcDelete == warning.SrcDelete)
                    return;
            }
            warnings.Add(warning);
        }

        internal static void AddConflict(
            MergeConflictArray conflicts, MergeConflict conflict)
        {
            AddConflict(conflicts, conflict, true);
        }

        /// <summary>
        /// With bCheckIfExists false the scan is skipped; otherwise MergeConflict.Equals decides
        /// duplicates.
        /// </summary>
        internal static void AddConflict(
            MergeConflictArray conflicts, MergeConflict conflict, bool bCheckIfExists)
        {
            if (bCheckIfExists)
            {
                foreach (MergeConflict currentConflict in conflicts)
                {
                    if (currentConflict.Equals(conflict))
                        return;
                }
            }

            conflicts.Add(conflict);
        }

        internal static void RemoveSolvedConflictFromPending(
            DifferenceArray pendingConflicts, Difference diffToRemove,
            bool bMultipleDiffsPerItem)
        {
            // Runs backwards so RemoveAt never shifts an entry that is still to be visited.
            for (int i = pendingConflicts.Count - 1; i >= 0; i--)
            {
                Difference conflictItem = pendingConflicts[i] as Difference;
                if (!conflictItem.ItemId.Equals(diffToRemove.ItemId))
                    continue;

                pendingConflicts.RemoveAt(i);

                if (!bMultipleDiffsPerItem)
                    return;
            }
        }

        /// <summary>
        /// Returns null, never an empty list, when the list is null or nothing matches, so callers
        /// must test for null.
        /// </summary>
        internal static List<Difference> FindDifferences(
            DifferenceArray list, Difference diffToFind,
            bool bMultipleDiffsPerItem)
        {
            if (list == null)
                return null;

            List<Difference> result = new List<Difference>();

            foreach (Difference current in list)
            {
                if (!current.ItemId.Equals(diffToFind.ItemId))
                    continue;

                result.Add(current);

                if (!bMultipleDiffsPerItem)
                    break;
            }

            if (result.Count == 0)
                return null;

            return result;
        }

        /// <summary>
        /// Two moves are the same when they share item id, source parent, destination parent and
        /// final name; the directory part of the paths is not compared.
        /// </summary>
        internal static bool AreSameMoveOperation(DiffMoved srcMove, DiffMoved dstMove)
        {
            if (!srcMove.ItemId.Equals(dstMove.ItemId))
                return false;

            if (srcMove.DstParentItemId != dstMove.DstParentItemId)
                return false;

            if (srcMove.SrcParentItemId != dstMove.SrcParentItemId)
                return false;

            return (MergePathOperations.GetName(srcMove.Path) ==
                    MergePathOperations.GetName(dstMove.Path));
        }
    }
}

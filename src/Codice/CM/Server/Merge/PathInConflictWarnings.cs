/*
 * Collects path-in-conflict warnings keyed by the item id of each warning's difference, so a later
 * warning for the same item replaces the earlier one. Add builds a warning from a difference and
 * the name MergePathOperations.GetName takes from the new path. AddRange merges another collection
 * under the same replace rule. The Get and CopyTo methods hand out the stored warnings in new or
 * caller-supplied collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public class PathInConflictWarnings
    {
        internal PathInConflictWarnings()
        {
            mWarningByItemId = new Dictionary<object, PathInConflictWarning>();
        }

        internal void Add(Difference diff, string newPath, bool bIsOperationToApply)
        {
            PathInConflictWarning warning = new PathInConflictWarning(
                diff, MergePathOperations.GetName(newPath), bIsOperationToApply);

            AddWarning(warning);
        }

        internal void Remove(PathInConflictWarning warning)
        {
            if (warning == null || warning.Diff == null)
                return;

            // Removal goes by the difference's item id, so it drops whatever warning is stored for
            // that item, not necessarily this instance.
            mWarningByItemId.Remove(warning.Diff.ItemId);
        }

        internal void AddRange(PathInConflictWarnings warnings)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            foreach (PathInConflictWarning warning in warnings.mWarningByItemId.Values)
            {
                AddWarning(warning);
            }
        }

        internal bool IsEmpty()
        {
            return mWarningByItemId == null || mWarningByItemId.Count == 0;
        }

        internal void CopyTo(List<PathInConflictWarning> list)
        {
            list.AddRange(mWarningByItemId.Values);
        }

        internal void CopyTo(ArrayList list)
        {
            list.AddRange(mWarningByItemId.Values);
        }

        internal Dictionary<object, PathInConflictWarning> GetPathInConflictWarningsByItemId()
        {
            if (mWarningByItemId == null)
                return null;

            Dictionary<object, PathInConflictWarning> warnings =
                new Dictionary<object, PathInConflictWarning>(mWarningByItemId.Count);

            foreach (PathInConflictWarning warning in mWarningByItemId.Values)
            {
                // The new dictionary is keyed again by each warning's difference item id, the same
                // key it was stored under.
                warnings.Add(warning.Diff.ItemId, warning);
            }

            return warnings;
        }

        internal IList<PathInConflictWarning> GetPathInConflictWarnings()
        {
            if (mWarningByItemId == null)
                return null;

            return new List<PathInConflictWarning>(mWarningByItemId.Values);
        }

        void AddWarning(PathInConflictWarning warning)
        {
            mWarningByItemId[warning.Diff.ItemId] = warning;
        }

        Dictionary<object, PathInConflictWarning> mWarningByItemId;
    }
}

/*
 * Chooses which changeset becomes a branch's head after its head is deleted, using the deleted
 * head's parent id and the branch changesets that have no children.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    internal static class NewBranchHead
    {
        internal static long Get(
            long deletedHeadParentId, List<ChangesetInfo> brCsetsWithoutChildren)
        {
            // With no candidates the parent is used; a single candidate wins outright; the parent
            // wins when it is among several candidates; otherwise the newest by UTC timestamp
            // wins.
            if (brCsetsWithoutChildren == null || brCsetsWithoutChildren.Count == 0)
                return deletedHeadParentId;

            if (brCsetsWithoutChildren.Count == 1)
                return brCsetsWithoutChildren[0].ChangesetId;

            if (IsParentContainedInCsetsCandidates(brCsetsWithoutChildren, deletedHeadParentId))
                return deletedHeadParentId;

            return GetMostRecentlyChangeset(brCsetsWithoutChildren);
        }

        static long GetMostRecentlyChangeset(IList<ChangesetInfo> csets)
        {
            // Sorting a copy keeps the caller's list order; the ascending comparer puts the newest
            // changeset last.
            List<ChangesetInfo> listToSort = new List<ChangesetInfo>(csets);
            listToSort.Sort(new ChangesetComparer());
            ChangesetInfo cset = listToSort[listToSort.Count - 1];
            return cset.ChangesetId;
        }

        static bool IsParentContainedInCsetsCandidates(
            IList<ChangesetInfo> csetsWithoutChildren, long oldHeadParentId)
        {
            foreach (ChangesetInfo cset in csetsWithoutChildren)
            {
                if (cset.ChangesetId == oldHeadParentId)
                    return true;
            }
            return false;
        }

        class ChangesetComparer : IComparer<ChangesetInfo>
        {
            public int Compare(ChangesetInfo x, ChangesetInfo y)
            {
                return x.UtcTimeStamp.CompareTo(y.UtcTimeStamp);
            }
        }
    }
}

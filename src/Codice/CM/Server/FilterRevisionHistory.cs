/*
 * Removes from a history array the entries belonging to branches the caller may not view. Branch
 * entries are checked for view permission once per branch id, and then every entry whose branch id
 * is in the hidden set is dropped, whether it is the branch entry itself or a revision on that
 * branch.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class FilterRevisionHistory
    {
        public static HistoryBase[] Filter(
            HistoryBase[] hist,
            ICheckPermission checkPermission)
        {
            // Null, empty and fully visible histories return the same array instance; only a
            // filtered result is a new array.
            if (hist == null || hist.Length == 0)
                return hist;

            HashSet<long> notVisibleBranches =
                GetNotVisibleBranches(checkPermission, hist);

            if (notVisibleBranches.Count == 0)
                return hist;

            return FilterNotVisibleBranchesHistory(hist, notVisibleBranches);
        }

        static HistoryBase[] FilterNotVisibleBranchesHistory(
            HistoryBase[] hist, HashSet<long> notVisibleBranches)
        {
            List<HistoryBase> newHist = new List<HistoryBase>(hist);
            // Walking backwards keeps the remaining indices valid after each RemoveAt.
            for(int i = newHist.Count - 1; i >= 0; i--)
            {
                if (notVisibleBranches.Contains(GetBranchId(newHist[i])))
                    newHist.RemoveAt(i);
            }

            return newHist.ToArray();
        }

        static HashSet<long> GetNotVisibleBranches(
            ICheckPermission checkPermission,
            HistoryBase[] hist)
        {
            HashSet<long> notVisibleBranches = new HashSet<long>();
            HashSet<long> visibleBranches = new HashSet<long>();
            foreach (HistoryBase entry in hist)
            {
                // Only HistoryBranch entries decide visibility, so a revision whose branch has no
                // branch entry in the array is always kept.
                if (!(entry is HistoryBranch))
                    continue;

                if (visibleBranches.Contains(entry.Id))
                    continue;

                if (notVisibleBranches.Contains(entry.Id))
                    continue;

                if (checkPermission.CheckRepObjectPermission(
                        entry.RepId, entry.Id, entry.Owner, entry.FIdAcl, Permissions.view))
                {
                    visibleBranches.Add(entry.Id);
                    continue;
                }

                notVisibleBranches.Add(entry.Id);
            }
            return notVisibleBranches;
        }

        static long GetBranchId(HistoryBase entry)
        {
            if (entry is HistoryBranch)
                return entry.Id;

            // Any entry that is not a branch is cast to HistoryRevision, so any other HistoryBase
            // type throws InvalidCastException.
            return ((HistoryRevision)entry).BranchId;
        }
    }
}

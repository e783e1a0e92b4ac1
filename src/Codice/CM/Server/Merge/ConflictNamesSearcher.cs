/*
 * Detects name clashes between source and destination changes in the same parent directory: evil
 * twins, where both sides added or both moved an item to the same name, and add/move conflicts,
 * where one side adds and the other moves an item to that name. Each search clones the diff lists,
 * drops entries whose parent has no counterpart on the other side, groups the rest by parent item
 * id and compares names pairwise within each group. Pairs that turn out to be one item or one move
 * seen from both sides are taken back out and recorded as discarded adds or discarded move
 * warnings.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal class ConflictNamesSearcher
    {
        /// <summary>
        /// discardedAdds belongs to the caller; FindEvilTwins appends source adds to it.
        /// </summary>
        internal ConflictNamesSearcher(MergeTreeResult result,
            DifferenceArray discardedAdds)
        {
            mDiscardedAdds = discardedAdds;
            mResult = result;
        }

        internal void FindEvilTwins(DiffTree srcDiffs, DiffTree dstDiffs)
        {
            // Cloned because MatchCandidates removes entries from these lists in place.
            DifferenceArray srcAdded = srcDiffs.GetAdded().Clone();
            DifferenceArray dstAdded = dstDiffs.GetAdded().Clone();

            IList<SameParentDifferences> candidates = MatchCandidates(srcAdded, dstAdded);

            FindNameConflicts(candidates, mResult.EvilTwins, true);

            // Walks backwards so RemoveAt keeps unvisited indices valid; it scans the whole
            // EvilTwins list, including entries left by earlier calls.
            for (int i = mResult.EvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict evilTwin = mResult.EvilTwins[i] as EvilTwinConflict;

                // if the conflict is (due to the several modes of the merge) src/dst
                // or dst/src, remove it from the list and discard the src add
                if (evilTwin.Src.ItemId.Equals(evilTwin.Dst.ItemId))
                {
                    mResult.EvilTwins.RemoveAt(i);
                    mDiscardedAdds.Add(evilTwin.Src);
                }
            }
        }

        internal void FindMovedEvilTwins(DiffTree srcDiffs, DiffTree dstDiffs)
        {
            DifferenceArray srcMoved = srcDiffs.GetMoved().Clone();
            DifferenceArray dstMoved = dstDiffs.GetMoved().Clone();

            IList<SameParentDifferences> candidates = MatchCandidates(srcMoved, dstMoved);

            FindNameConflicts(candidates, mResult.MovedEvilTwins, true);

            for (int i = mResult.MovedEvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict evilTwin = mResult.MovedEvilTwins[i] as EvilTwinConflict;
                DiffMoved srcMove = evilTwin.Src as DiffMoved;
                DiffMoved dstMove = evilTwin.Dst as DiffMoved;

                // if the conflict is (due to the several modes of the merge) src/dst
                // or dst/src, remove it from the list and discard the src move
                if (ConflictListOperations.AreSameMoveOperation(srcMove, dstMove))
                {
                    mResult.MovedEvilTwins.RemoveAt(i);

                    // Contains keeps the same move from being warned about twice.
                    if (!mResult.DiscardedMovesWarnings.Contains(srcMove))
                        mResult.DiscardedMovesWarnings.Add(srcMove);
                }
            }
        }

        /// <summary>
        /// Two passes: source adds against destination moves, then destination adds against source
        /// moves. Passing false in the second pass flips the arguments, so each AddMoveConflict
        /// always gets the source-side diff first.
        /// </summary>
        internal void FindAddMoveConflicts(DiffTree srcDiffs, DiffTree dstDiffs)
        {
            DifferenceArray srcAdded = srcDiffs.GetAdded().Clone();
            DifferenceArray dstMoved = dstDiffs.GetMoved().Clone();

            IList<SameParentDifferences> candidates = MatchCandidates(srcAdded, dstMoved);

            FindNameConflicts(candidates, mResult.AddMoveConflicts, true);

            DifferenceArray dstAdded = dstDiffs.GetAdded().Clone();
            DifferenceArray srcMoved = srcDiffs.GetMoved().Clone();

            candidates = MatchCandidates(dstAdded, srcMoved);

            FindNameConflicts(candidates, mResult.MoveAddConflicts, false);
        }

        void FindNameConflicts(
            IList<SameParentDifferences> sameParentDiffs,
            MergeConflictArray result,
            bool bSrcDstWay)
        {
            foreach (SameParentDifferences sameParentDiff in sameParentDiffs)
            {
                FindNameConflicts(
                    sameParentDiff.SrcDiffs, sameParentDiff.DstDiffs,
                    result, bSrcDstWay);
            }
        }

        /// <summary>
        /// The source name is computed once per source diff, and only when some destination diff
        /// shares its parent. Two changed diffs or two moved diffs become an evil twin, added
        /// without a duplicate check; a mixed pair becomes a deduplicated AddMoveConflict.
        /// </summary>
        void FindNameConflicts(List<Difference> src, List<Difference> dst,
            MergeConflictArray result, bool bSrcDstWay)
        {
            foreach (Difference srcDif in src)
            {
                string srcDifName = null;

                foreach (Difference dstDif in dst)
                {
                    if (srcDif.ParentItemId != dstDif.ParentItemId)
                        continue;

                    if (srcDifName == null)
                        srcDifName = MergePathOperations.GetName(srcDif.Path);

                    if (srcDifName != MergePathOperations.GetName(dstDif.Path))
                        continue;

                    // && binds tighter than ||, so this means both changed, or both moved.
                    if (IsDiffChanged(srcDif) && IsDiffChanged(dstDif) ||
                        IsDiffMoved(srcDif) && IsDiffMoved(dstDif))
                    {
                        EvilTwinConflict conflict = new EvilTwinConflict(srcDif, dstDif);
                        result.Add(conflict);
                    }
                    else
                    {
                        AddMoveConflict conflict;
                        if (bSrcDstWay)
                            conflict = new AddMoveConflict(srcDif, dstDif);
                        else
                            conflict = new AddMoveConflict(dstDif, srcDif);

                        ConflictListOperations.AddConflict(result, conflict);
                    }
                }
            }
        }

        /// <summary>
        /// Both parent sets are built before either list is filtered. Example: source parents {5,
        /// 7} and destination parents {7, 9} drop source entries under 5 and destination entries
        /// under 9, leaving only the group for parent 7.
        /// </summary>
        IList<SameParentDifferences> MatchCandidates(
            DifferenceArray srcDiffs, DifferenceArray dstDiffs)
        {
            Dictionary<long, object> srcParents = BuildParentCache(srcDiffs);
            Dictionary<long, object> dstParents = BuildParentCache(dstDiffs);

            FilterDiffsWithImposibleConflict(srcDiffs, dstParents);
            FilterDiffsWithImposibleConflict(dstDiffs, srcParents);

            return Match(srcDiffs, dstDiffs);
        }

        Dictionary<long, object> BuildParentCache(DifferenceArray diffs)
        {
            Dictionary<long, object> parents = new Dictionary<long, object>();

            foreach (Difference dif in diffs)
            {
                // The dictionary serves as a set; only its keys are read.
                parents[dif.ParentItemId] = null;
            }

            return parents;
        }

        void FilterDiffsWithImposibleConflict(
            DifferenceArray diffs,
            Dictionary<long, object> parents)
        {
            // Backwards so RemoveAt does not skip the next entry.
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                if (parents.ContainsKey(((Difference)diffs[i]).ParentItemId))
                    continue;

                diffs.RemoveAt(i);
            }
        }

        List<SameParentDifferences> Match(
            DifferenceArray srcDiffs, DifferenceArray dstDiffs)
        {
            Dictionary<long, SameParentDifferences> result =
                new Dictionary<long, SameParentDifferences>();

            foreach (Difference srcDif in srcDiffs)
            {
                SameParentDifferences item = GetParentItemDiffs(srcDif.ParentItemId, result);
                item.SrcDiffs.Add(srcDif);
            }

            foreach (Difference dstDif in dstDiffs)
            {
                SameParentDifferences item = GetParentItemDiffs(dstDif.ParentItemId, result);
                item.DstDiffs.Add(dstDif);
            }

            // Groups come out in dictionary enumeration order.
            return new List<SameParentDifferences>(result.Values);
        }

        SameParentDifferences GetParentItemDiffs(
            long parentItemId,
            Dictionary<long, SameParentDifferences> cache)
        {
            SameParentDifferences result;
            if (cache.TryGetValue(parentItemId, out result))
                return result;

            result = new SameParentDifferences();
            cache[parentItemId] = result;
            return result;
        }

        bool IsDiffMoved(Difference diff)
        {
            return diff as DiffMoved != null;
        }

        bool IsDiffChanged(Difference diff)
        {
            // A DiffMoved never counts as changed, even if it is also a DiffChanged.
            return !(diff as DiffMoved != null) &&
                    (diff as DiffChanged != null);
        }

        /// <summary>
        /// One bucket per parent item id, holding that parent's source and destination diffs.
        /// </summary>
        class SameParentDifferences
        {
            internal List<Difference> SrcDiffs = new List<Difference>();
            internal List<Difference> DstDiffs = new List<Difference>();
        }

        DifferenceArray mDiscardedAdds;
        MergeTreeResult mResult;
    }
}

/*
 * Given an added directory, finds the deleted directory it most likely replaces, judged by the
 * children that were moved from that directory into it. Children that are move destinations are
 * grouped by the parent of their move source; source parents that are not deleted, or whose
 * contents differ too much, are dropped. A single survivor is returned directly; otherwise
 * candidates sharing the added directory's parent are preferred, then those matching the most
 * parent name levels, then a same name, and finally the smallest changes-per-unit ratio. Null
 * means no candidate passed.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class SimilarDirectoryCandidateFinder
    {
        internal static TreeChangedNode FindDeletedFor(
            TreeChangedNode addedDir,
            double allowedChangesPerUnit)
        {
            Dictionary<TreeChangedNode, IList<TreeMovedNode>> movedBySrcParent =
                GroupMovedBySrcParent(addedDir);

            if (movedBySrcParent.Count == 0)
                return null;

            FilterNotValidCandidates(movedBySrcParent, allowedChangesPerUnit);

            if (movedBySrcParent.Count == 0)
                return null;

            if (movedBySrcParent.Count == 1)
                return GetFirst(movedBySrcParent.Keys);

            return GetBestCandidate(addedDir, movedBySrcParent);
        }

        /// <summary>
        /// Each key is the parent of a move source, compared with
        /// TreeChangedNodeReferenceComparer.Default; its list holds the added directory's children
        /// moved out of it. A list is created only when its first node is added, so no list is ever
        /// empty.
        /// </summary>
        static Dictionary<TreeChangedNode, IList<TreeMovedNode>> GroupMovedBySrcParent(
            TreeChangedNode addedDir)
        {
            Dictionary<TreeChangedNode, IList<TreeMovedNode>> movedBySrcParent =
                new Dictionary<TreeChangedNode, IList<TreeMovedNode>>(
                    TreeChangedNodeReferenceComparer.Default);

            foreach (TreeChangedNode child in addedDir.Children)
            {
                // Only children flagged as move destinations are cast to TreeMovedNode and
                // grouped.
                if (!child.MovedDst)
                    continue;

                TreeMovedNode movedDst = (TreeMovedNode)child;
                TreeMovedNode movedSrc = movedDst.GetSource();

                if (!movedBySrcParent.TryGetValue(
                        movedSrc.Parent, out IList<TreeMovedNode> moved))
                {
                    moved = new List<TreeMovedNode>();
                    movedBySrcParent.Add(movedSrc.Parent, moved);
                }

                moved.Add(movedDst);
            }

            return movedBySrcParent;
        }

        static void FilterNotValidCandidates(
            Dictionary<TreeChangedNode, IList<TreeMovedNode>> movedBySrcParent,
            double allowedChangesPerUnit)
        {
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // changed while its keys are being enumerated.
            IList<TreeChangedNode> toDelete = new List<TreeChangedNode>();

            foreach (TreeChangedNode srcParent in movedBySrcParent.Keys)
            {
                // Only a deleted source parent can be the answer.
                if (!srcParent.Deleted)
                {
                    toDelete.Add(srcParent);
                    continue;
                }

                double changesPerUnit = GetChangesPerUnit(
                    srcParent, movedBySrcParent[srcParent]);

                // The ratio must not exceed the caller's allowed changes per unit; an equal ratio
                // passes.
                if (changesPerUnit > allowedChangesPerUnit)
                    toDelete.Add(srcParent);
            }

            foreach (TreeChangedNode toRemove in toDelete)
                movedBySrcParent.Remove(toRemove);
        }

        /// <summary>
        /// Returns the only key when exactly one candidate remains.
        /// </summary>
        static TreeChangedNode GetFirst(ICollection<TreeChangedNode> srcParents)
        {
            foreach (TreeChangedNode node in srcParents)
                return node;

            return null;
        }

        static TreeChangedNode GetBestCandidate(
            TreeChangedNode addedDir,
            Dictionary<TreeChangedNode, IList<TreeMovedNode>> movedBySrcParent)
        {
            // Candidates whose parent is the added directory's parent win first; among several of
            // them, name and similarity decide.
            IList<TreeChangedNode> sameParentCandidates = GetSameParentCandidates(
                addedDir, movedBySrcParent.Keys);

            if (sameParentCandidates.Count > 0)
            {
                if (sameParentCandidates.Count == 1)
                    return sameParentCandidates[0];

                return GetBestCandidate(
                    addedDir, sameParentCandidates, movedBySrcParent);
            }

            // No candidate shares the parent, so keep those matching the most parent name levels.
            IList<TreeChangedNode> bestMatchedParentNameLvlsCandidates =
                GetBestMatchedParentNameLvlsCandidates(addedDir, movedBySrcParent.Keys);

            if (bestMatchedParentNameLvlsCandidates.Count == 1)
                return bestMatchedParentNameLvlsCandidates[0];

            return GetBestCandidate(
                addedDir, bestMatchedParentNameLvlsCandidates, movedBySrcParent);
        }

        static IList<TreeChangedNode> GetSameParentCandidates(
            TreeChangedNode addedDir, ICollection<TreeChangedNode> deletedCandidates)
        {
            IList<TreeChangedNode> sameParentCandidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode srcParent in deletedCandidates)
            {
                if (addedDir.Parent != srcParent.Parent)
                    continue;

                sameParentCandidates.Add(srcParent);
            }

            return sameParentCandidates;
        }

        static IList<TreeChangedNode> GetBestMatchedParentNameLvlsCandidates(
            TreeChangedNode addedDir,
            ICollection<TreeChangedNode> deletedCandidates)
        {
            // Starting at zero means candidates matching no levels are kept while nothing better
            // has been seen. Example: levels 2, 3, 3 keep the last two; ties are all kept and a
            // higher count clears the list.
            int maxMatchedLvls = 0;
            IList<TreeChangedNode> bestMatchedCandidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode deletedCandidate in deletedCandidates)
            {
                // int.MaxValue places no cap on how many levels are counted.
                int matchedLvls = MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(
                    deletedCandidate, addedDir, int.MaxValue);

                if (matchedLvls < maxMatchedLvls)
                    continue;

                if (matchedLvls > maxMatchedLvls)
                {
                    maxMatchedLvls = matchedLvls;
                    bestMatchedCandidates.Clear();
                }

                bestMatchedCandidates.Add(deletedCandidate);
            }
            return bestMatchedCandidates;
        }

        static TreeChangedNode GetBestCandidate(
            TreeChangedNode addedDir,
            IList<TreeChangedNode> candidates,
            Dictionary<TreeChangedNode, IList<TreeMovedNode>> movedBySrcParent)
        {
            // First, looking for dirs with same name

            IList<TreeChangedNode> sameNameCandidates = GetSameNameCandidates(
                addedDir, candidates);

            // Without a same-named candidate, every candidate is scored by similarity.
            if (sameNameCandidates.Count == 0)
                return GetMostSimilarCandidate(candidates, movedBySrcParent);

            if (sameNameCandidates.Count == 1)
                return sameNameCandidates[0];

            return GetMostSimilarCandidate(sameNameCandidates, movedBySrcParent);
        }

        static IList<TreeChangedNode> GetSameNameCandidates(
            TreeChangedNode addedDir, IList<TreeChangedNode> candidates)
        {
            IList<TreeChangedNode> sameNameCandidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode candidate in candidates)
            {
                if (candidate.Name != addedDir.Name)
                    continue;

                sameNameCandidates.Add(candidate);
            }

            return sameNameCandidates;
        }

        static TreeChangedNode GetMostSimilarCandidate(
            IList<TreeChangedNode> candidates,
            Dictionary<TreeChangedNode, IList<TreeMovedNode>> movedBySrcParent)
        {
            TreeChangedNode best = null;
            double minChangesPerUnit = double.MaxValue;

            foreach (TreeChangedNode candidate in candidates)
            {
                // Every candidate is a key of movedBySrcParent, so the indexer finds its list.
                double changesPerUnit = GetChangesPerUnit(
                    candidate, movedBySrcParent[candidate]);

                // Only a strictly larger ratio is skipped, so on ties the later candidate replaces
                // the earlier one.
                if (changesPerUnit > minChangesPerUnit)
                    continue;

                best = candidate;
                minChangesPerUnit = changesPerUnit;

                // A ratio of zero cannot be beaten, so the search stops.
                if (minChangesPerUnit == 0)
                    return best;
            }

            return best;
        }

        static double GetChangesPerUnit(
            TreeChangedNode srcParent, IList<TreeMovedNode> moved)
        {
            // Children of the source that were not moved out count as changes, as do destination
            // children that were not moved in.
            int changedSrcCount = srcParent.ChildrenCount - moved.Count;
            // The first moved node's parent supplies the destination child count; the lists are
            // never empty.
            int changedDstCount = moved[0].Parent.ChildrenCount - moved.Count;
            int changedTotal = changedSrcCount + changedDstCount;

            // The total is normalized by the source's size. Example: a source with 10 children, 8
            // of them moved into a destination of 9 children, gives (2 + 1) / 10 = 0.3.
            return (double)changedTotal / (double)srcParent.ChildrenCount;
        }
    }
}

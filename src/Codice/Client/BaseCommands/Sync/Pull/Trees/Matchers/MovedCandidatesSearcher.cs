/*
 * Groups added and deleted change-tree nodes into per-level candidate lists for move matching. A
 * node's level is how many of its consecutive ancestors share its own status. FillCandidates walks
 * the tree breadth-first and appends each qualifying node to the list for its level, creating
 * lists on demand through GetLvlCandidates. EqualizeLastCandidatesLvl must run afterwards so both
 * lists have the same count, because callers index added and deleted levels with the same number.
 */
using System.Collections.Generic;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    static class MovedCandidatesSearcher
    {
        internal static void FillCandidates(
            TreeChangedNode chgTree,
            bool bIsDiretoryMatching,
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl,
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl)
        {
            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(chgTree);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();
                // A node with no RevInfo is skipped together with its whole subtree, since its
                // children are never enqueued.
                if (node.RevInfo == null)
                    continue;

                // A node qualifies only when its directory-ness equals bIsDiretoryMatching, so
                // directories and files are gathered in separate calls.
                if (node.Added && node.IsDirectory() == bIsDiretoryMatching)
                    AddCandidate(node, addedCandidatesByLvl);

                if (node.Deleted && node.IsDirectory() == bIsDiretoryMatching)
                    AddCandidate(node, deletedCandidatesByLvl);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodes.Enqueue(child);
            }
        }

        internal static void EqualizeLastCandidatesLvl(
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl,
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl)
        {
            if (addedCandidatesByLvl.Count == deletedCandidatesByLvl.Count)
                return;

            // Forcing level 0 to exist gives each list at least one entry, so Count - 1 below is
            // never negative.
            GetLvlCandidates(0, addedCandidatesByLvl);
            GetLvlCandidates(0, deletedCandidatesByLvl);

            // Example: added has levels 0..3 and deleted has 0..1, so added levels 3 and 2 are
            // removed and appended to added[1], leaving two levels in each.
            if (addedCandidatesByLvl.Count > deletedCandidatesByLvl.Count)
            {
                SetCandidatesLastLvlTo(
                    deletedCandidatesByLvl.Count - 1,
                    addedCandidatesByLvl);
                return;
            }

            SetCandidatesLastLvlTo(
                addedCandidatesByLvl.Count - 1,
                deletedCandidatesByLvl);
        }

        static void SetCandidatesLastLvlTo(
            int lastAllowedLvl,
            IList<PotentialList<TreeChangedNode>> candidatesByLvl)
        {
            // Walks from the deepest level up, so deeper candidates are appended to the target
            // level first.
            for (int currentLvl = candidatesByLvl.Count - 1; currentLvl > lastAllowedLvl; currentLvl--)
            {
                PotentialList<TreeChangedNode> srcList = candidatesByLvl[currentLvl];
                candidatesByLvl.RemoveAt(currentLvl);
                candidatesByLvl[lastAllowedLvl].AddRange(srcList);
            }
        }

        static void AddCandidate(
            TreeChangedNode candidate,
            IList<PotentialList<TreeChangedNode>> candidatesByLvl)
        {
            int candidateLvl = GetCandidateLvl(candidate);
            PotentialList<TreeChangedNode> lvlCandidates = GetLvlCandidates(candidateLvl, candidatesByLvl);
            lvlCandidates.Add(candidate);
        }

        static PotentialList<TreeChangedNode> GetLvlCandidates(
            int lvl,
            IList<PotentialList<TreeChangedNode>> candidatesByLvl)
        {
            // Pads with empty lists so index lvl exists; intermediate levels stay empty when no
            // candidate lands on them.
            while (candidatesByLvl.Count <= lvl)
            {
                candidatesByLvl.Add(new PotentialList<TreeChangedNode>());
            }

            return candidatesByLvl[lvl];
        }

        static int GetCandidateLvl(
            TreeChangedNode candidate)
        {
            int result = 0;
            // Example: a file added inside an added directory whose parent is only changed gets
            // level 1. A candidate whose parent has a different status, or that has no parent,
            // gets level 0.
            for (TreeChangedNode node = candidate; node != null; node = node.Parent)
            {
                TreeChangedNode parent = node.Parent;

                if (parent == null || parent.Status != candidate.Status)
                    return result;

                result++;
            }

            return result;
        }
    }
}

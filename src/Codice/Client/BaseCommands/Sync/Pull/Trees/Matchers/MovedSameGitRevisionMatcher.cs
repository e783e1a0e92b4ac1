/*
 * Matches deleted nodes to added nodes by Git revision and turns each matched pair into a moved
 * node, with separate entry points for directories and files. MovedCandidatesSearcher splits the
 * candidates into equalized per-level lists. Levels are then processed from deepest to shallowest:
 * each level's added candidates are fed to a SameGitRevisionCandidateFinder, and three passes of
 * decreasing strictness are tried. Deleted candidates left unmatched at a level are appended to
 * the level above, where they are tried against shallower added nodes. Directory moves are
 * followed by cleanup and by path matching of their contents.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    static class MovedSameGitRevisionMatcher
    {
        internal static void MatchAddedDirectoriesByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            MatchByGitRevision(
                chgTree, nodeConverter, revTranslator, gitRevisionByChgNode, true);
        }

        internal static void MatchAddedFilesByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            MatchByGitRevision(
                chgTree, nodeConverter, revTranslator, gitRevisionByChgNode, false);
        }

        static void MatchByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            bool bIsDirectoryMatching)
        {
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();

            MovedCandidatesSearcher.FillCandidates(
                chgTree, bIsDirectoryMatching,
                addedCandidatesByLvl, deletedCandidatesByLvl);

            // Without both added and deleted candidates no pair can exist; this check comes before
            // equalization, which would otherwise create an empty level 0.
            if (addedCandidatesByLvl.Count == 0 || deletedCandidatesByLvl.Count == 0)
                return;

            MovedCandidatesSearcher.EqualizeLastCandidatesLvl(
                addedCandidatesByLvl, deletedCandidatesByLvl);

            SameGitRevisionCandidateFinder addedCandidateFinder =
                new SameGitRevisionCandidateFinder(
                    gitRevisionByChgNode,
                    revTranslator);

            // After equalization both lists have the same count, so addedCandidatesByLvl[i] is
            // always a valid index here.
            for (int i = deletedCandidatesByLvl.Count - 1; i >= 0; i--)
            {
                addedCandidateFinder.AddAddedCandidates(addedCandidatesByLvl[i]);
                PotentialList<TreeChangedNode> deletedCandidates = deletedCandidatesByLvl[i];

                // Passes run from strictest to loosest: RenamedOnly, then SameNameOnly, then Any.
                // A candidate matched in an earlier pass is removed before the next pass
                // enumerates the list.
                MatchCandidates(
                    deletedCandidates,
                    i,
                    SameGitRevisionCandidateFinder.AllowedCandidates.RenamedOnly,
                    addedCandidateFinder,
                    nodeConverter);

                MatchCandidates(
                    deletedCandidates,
                    i,
                    SameGitRevisionCandidateFinder.AllowedCandidates.SameNameOnly,
                    addedCandidateFinder,
                    nodeConverter);

                MatchCandidates(
                    deletedCandidates,
                    i,
                    SameGitRevisionCandidateFinder.AllowedCandidates.Any,
                    addedCandidateFinder,
                    nodeConverter);

                // Level 0 has nowhere to pass leftovers. For the other levels, AddRange below
                // enumerates the list, which first drops the candidates matched at this level.
                if (i == 0)
                    break;

                // no match found at current lvl, the current deleted candidates
                // are passed to the next (higher) lvl
                deletedCandidatesByLvl[i - 1].AddRange(deletedCandidates);
            }
        }

        static void MatchCandidates(
            PotentialList<TreeChangedNode> deletedCandidates,
            int lvlsToMatch,
            SameGitRevisionCandidateFinder.AllowedCandidates allowed,
            SameGitRevisionCandidateFinder addedCandidateFinder,
            PlasticNodeConverter nodeConverter)
        {
            // DelayedRemove only records the item, so it can be called while this foreach runs
            // over the same list; the removal takes effect at the next enumeration.
            foreach (TreeChangedNode deletedCandidate in deletedCandidates)
            {
                // A deleted candidate with no parent is dropped from the list and not matched.
                if (IsOutOfDate(deletedCandidate))
                {
                    deletedCandidates.DelayedRemove(deletedCandidate);
                    continue;
                }

                TreeChangedNode addedMatch = addedCandidateFinder.FindAddedFor(
                    deletedCandidate, lvlsToMatch, allowed);

                if (addedMatch == null)
                    continue;

                deletedCandidates.DelayedRemove(deletedCandidate);
                TreeMovedNode mvNode = nodeConverter.ConvertDeletedPlusAddedToMoved(
                    deletedCandidate, addedMatch);

                // A moved node without children needs no follow-up.
                if (!mvNode.HasChildren)
                    continue;

                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                    mvNode, nodeConverter);

                MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                    mvNode, nodeConverter);
            }
        }

        static bool IsOutOfDate(TreeChangedNode deleted)
        {
            return deleted.Parent == null;
        }
    }
}

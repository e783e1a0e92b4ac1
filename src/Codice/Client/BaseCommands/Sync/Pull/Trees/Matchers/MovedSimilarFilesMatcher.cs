/*
 * Pairs deleted files with similar added files and turns each pair into a moved node. It follows
 * the same level scheme as the Git revision matcher: MovedCandidatesSearcher groups and equalizes
 * file candidates by level, and levels are handled from deepest to shallowest. Matching uses a
 * SimilarFileCandidateFinder built from the diff options and downloader, and unmatched deleted
 * files move up one level. Only files are matched, so no directory follow-up is done after a
 * conversion.
 */
using System.Collections.Generic;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    static class MovedSimilarFilesMatcher
    {
        internal static void MatchSimilarFiles(
            TreeChangedNode chgTree,
            DiffOptions diffOptions,
            PlasticNodeConverter nodeConverter,
            IPlasticCachedDownloader plasticDataDownloader)
        {
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();

            MovedCandidatesSearcher.FillCandidates(chgTree, false,
                addedCandidatesByLvl, deletedCandidatesByLvl);

            if (addedCandidatesByLvl.Count == 0 || deletedCandidatesByLvl.Count == 0)
                return;

            MovedCandidatesSearcher.EqualizeLastCandidatesLvl(
                addedCandidatesByLvl, deletedCandidatesByLvl);

            SimilarFileCandidateFinder addedCandidateFinder = new SimilarFileCandidateFinder(
                diffOptions, plasticDataDownloader);

            for (int i = deletedCandidatesByLvl.Count - 1; i >= 0; i--)
            {
                addedCandidateFinder.AddAddedCandidates(addedCandidatesByLvl[i]);
                PotentialList<TreeChangedNode> deletedCandidates = deletedCandidatesByLvl[i];

                // Passes narrow the allowed pairs in a fixed order: renamed with the same
                // extension, then same name, then same extension.
                MatchCandidates(
                    deletedCandidates,
                    i,
                    SimilarFileCandidateFinder.AllowedCandidates.RenamedWithSameExtensionOnly,
                    addedCandidateFinder,
                    nodeConverter);

                MatchCandidates(
                    deletedCandidates,
                    i,
                    SimilarFileCandidateFinder.AllowedCandidates.SameNameOnly,
                    addedCandidateFinder,
                    nodeConverter);

                MatchCandidates(
                    deletedCandidates,
                    i,
                    SimilarFileCandidateFinder.AllowedCandidates.SameExtensionOnly,
                    addedCandidateFinder,
                    nodeConverter);

                // Level 0 has nowhere to pass leftovers. For the other levels, AddRange enumerates
                // the list and so first drops the files matched at this level.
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
            SimilarFileCandidateFinder.AllowedCandidates allowed,
            SimilarFileCandidateFinder addedCandidateFinder,
            PlasticNodeConverter nodeConverter)
        {
            // Unlike the Git revision matcher, there is no parent check here, and the moved node
            // returned by the conversion is not used.
            foreach (TreeChangedNode deletedCandidate in deletedCandidates)
            {
                TreeChangedNode addedMatch = addedCandidateFinder.FindAddedFor(
                    deletedCandidate, lvlsToMatch, allowed);

                if (addedMatch == null)
                    continue;

                // The item is only recorded for removal, so the foreach above is not disturbed.
                deletedCandidates.DelayedRemove(deletedCandidate);
                nodeConverter.ConvertDeletedPlusAddedToMoved(
                    deletedCandidate, addedMatch);
            }
        }
    }
}

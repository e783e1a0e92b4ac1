/*
 * Groups added and modified file differences from both contributors into per-language lists of
 * added candidates. The public entry takes an injectable checker and detector; the internal
 * overload wires in the default ones. Added files are accepted on the checker's answer alone.
 * Modified files must also parse on both revisions and show at least one added node in a tree
 * diff, and their parsed trees are then stored in ContributorTreeNodes. Because the checker
 * rejects revisions already stored there, the pass order matters: src adds, src modifies, dst
 * adds, dst modifies.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.Tree;
using Difference = Codice.CM.Common.Merge.Difference;

namespace Codice.CM.Server.Merge.MultiFile
{
    /// <summary>
    /// Per-language result: the differences accepted as added candidates, one list per contributor
    /// side, never null.
    /// </summary>
    public class AddedDifferenceCandidates
    {
        public List<Difference> AddedOnSrc { get; private set; }
        public List<Difference> AddedOnDst { get; private set; }

        public AddedDifferenceCandidates()
        {
            AddedOnSrc = new List<Difference>();
            AddedOnDst = new List<Difference>();
        }
    }

    public static class AddedDifferenceCandidatesCalculator
    {
        /// <summary>
        /// Builds the default checker over the deleted-conflict map and the same
        /// ContributorTreeNodes that the modified pass fills, so both see each other's updates.
        /// </summary>
        internal static Dictionary<Language, AddedDifferenceCandidates> CalculateByLanguage(
            List<Difference> srcAdds,
            List<Difference> srcModifies,
            List<Difference> dstAdds,
            List<Difference> dstModifies,
            Settings textSettings,
            Dictionary<Language, DeletedConflictCandidates> conflictCandidates,
            ContributorTreeNodes contributorTreeNodes)
        {
            return CalculateByLanguage(
                srcAdds,
                srcModifies,
                dstAdds,
                dstModifies,
                textSettings,
                new AddedCandidateChecker(conflictCandidates, contributorTreeNodes),
                new AddedDifferenceDetector(),
                contributorTreeNodes);
        }

        /// <summary>
        /// All four passes write into one dictionary, and a language entry is created only when its
        /// first candidate is accepted. Languages with no accepted difference are absent, not
        /// present with empty lists.
        /// </summary>
        public static Dictionary<Language, AddedDifferenceCandidates> CalculateByLanguage(
            List<Difference> srcAdds,
            List<Difference> srcModifies,
            List<Difference> dstAdds,
            List<Difference> dstModifies,
            Settings textSettings,
            IAddedCandidateChecker addedCandidateChecker,
            IAddedDifferenceDetector addedDifferenceDetector,
            ContributorTreeNodes contributorTreeNodes)
        {
            var addedCandidates = new Dictionary<Language, AddedDifferenceCandidates>();

            CalculateCandidatesByLanguageForAdded(
                srcAdds,
                addedCandidates,
                AddedContributor.Src,
                addedCandidateChecker);

            // Runs after the src adds, so trees stored by this pass can make the checker reject
            // later dst differences with the same revision id.
            CalculateCandidatesByLanguageForModified(
                srcModifies,
                addedCandidates,
                AddedContributor.Src,
                textSettings,
                addedCandidateChecker,
                addedDifferenceDetector, contributorTreeNodes);

            CalculateCandidatesByLanguageForAdded(
                dstAdds,
                addedCandidates,
                AddedContributor.Dst,
                addedCandidateChecker);

            CalculateCandidatesByLanguageForModified(
                dstModifies,
                addedCandidates,
                AddedContributor.Dst,
                textSettings,
                addedCandidateChecker,
                addedDifferenceDetector, contributorTreeNodes);

            return addedCandidates;
        }

        private static void CalculateCandidatesByLanguageForAdded(
            List<Difference> addedDifferences,
            Dictionary<Language, AddedDifferenceCandidates> candidates,
            AddedContributor contributor,
            IAddedCandidateChecker addedCandidateChecker)
        {
            foreach (Difference added in addedDifferences)
            {
                // The language comes from the path alone; the checker then drops any language
                // without deleted candidates on this side.
                LanguageInfo languageInfo = LanguageInfo.GetLanguageInfo(added.Path);

                if (!addedCandidateChecker.IsPossibleCandidate(added, contributor, languageInfo.Language))
                    continue;

                AddCandidate(
                    languageInfo.Language,
                    added,
                    candidates,
                    contributor);
            }
        }

        private static void CalculateCandidatesByLanguageForModified(
            List<Difference> modifiedDifferences,
            Dictionary<Language, AddedDifferenceCandidates> candidates,
            AddedContributor contributor,
            Settings textSettings,
            IAddedCandidateChecker addedCandidateChecker,
            IAddedDifferenceDetector addedDifferenceDetector, ContributorTreeNodes contributorTreeNodes)
        {
            foreach (Difference modified in modifiedDifferences)
            {
                LanguageInfo languageInfo = LanguageInfo.GetLanguageInfo(modified.Path);

                if (!addedCandidateChecker.IsPossibleCandidate(modified, contributor, languageInfo.Language))
                    continue;

                // Despite its name, this returns the parsed base and new trees, or null when
                // either cannot be built or the diff finds no additions.
                AddedDifferenceTrees addedTrees = addedDifferenceDetector.HasAddedDifference(
                    modified,
                    languageInfo,
                    textSettings);

                if (addedTrees == null)
                    continue;

                // Records the base and new revision trees so that later checks skip these
                // revisions and later steps can reuse the parsed trees.
                contributorTreeNodes.AddTreeNodesFromDifference(modified, addedTrees);

                AddCandidate(
                    languageInfo.Language,
                    modified,
                    candidates,
                    contributor);
            }
        }

        /// <summary>
        /// Puts the difference in the Src list when the contributor is Src, and in the Dst list for
        /// any other value.
        /// </summary>
        private static void AddCandidate(
            Language language,
            Difference differenceCandidate,
            Dictionary<Language, AddedDifferenceCandidates> candidates,
            AddedContributor contributor)
        {
            AddedDifferenceCandidates addedCandidates = GetAddedCandidates(language, candidates);

            if (contributor == AddedContributor.Src)
            {
                addedCandidates.AddedOnSrc.Add(differenceCandidate);
                return;
            }

            addedCandidates.AddedOnDst.Add(differenceCandidate);
        }

        /// <summary>
        /// Get-or-create: the first accepted difference of a language creates its entry, and later
        /// ones reuse it.
        /// </summary>
        private static AddedDifferenceCandidates GetAddedCandidates(
            Language language, Dictionary<Language, AddedDifferenceCandidates> addedCandidates)
        {
            AddedDifferenceCandidates addedCandidatesForLanguage;

            if (!addedCandidates.TryGetValue(language, out addedCandidatesForLanguage))
            {
                addedCandidatesForLanguage = new AddedDifferenceCandidates();
                addedCandidates.Add(language, addedCandidatesForLanguage);
            }

            return addedCandidatesForLanguage;
        }

        /// <summary>
        /// Lets callers substitute the tree-parsing step; a null result means the modified file is
        /// not an added candidate.
        /// </summary>
        public interface IAddedDifferenceDetector
        {
            AddedDifferenceTrees HasAddedDifference(Difference modified, LanguageInfo languageInfo, Settings textSettings);
        }

        /// <summary>
        /// SrcTree holds the base revision's tree and DstTree the new revision's tree, as
        /// AddedDifferenceDetector builds them, each with its encoding.
        /// </summary>
        public class AddedDifferenceTrees
        {
            internal TreeNodeWithEncoding SrcTree { get; private set; }
            internal TreeNodeWithEncoding DstTree { get; private set; }

            public AddedDifferenceTrees(TreeNodeWithEncoding srcTree, TreeNodeWithEncoding dstTree)
            {
                SrcTree = srcTree;
                DstTree = dstTree;
            }
        }

        private class AddedDifferenceDetector : IAddedDifferenceDetector
        {
            AddedDifferenceTrees IAddedDifferenceDetector.HasAddedDifference(Difference modified, LanguageInfo languageInfo, Settings textSettings)
            {
                // The base revision and the changed revision are both parsed with the language
                // derived from the path.
                var oldTreeNode = RevisionTreeNode.Get(modified.Base.RepId, modified.Base.Id, languageInfo);
                var newTreeNode = RevisionTreeNode.Get(modified.RevInfo.RepId, modified.RevInfo.Id, languageInfo);

                // If either revision yields no tree, the file cannot be compared and is dropped.
                if (oldTreeNode == null || newTreeNode == null)
                    return null;

                IFormatter formatter = FormatterFactory.GetFormatter(languageInfo.Language);

                // Diff() is called before Differences.Added is read.
                var differences = new DiffTree(oldTreeNode.Node, newTreeNode.Node, textSettings, formatter);
                differences.Diff();

                // A diff with an empty Added list yields null, whatever other differences it
                // found.
                if (differences.Differences.Added.Count == 0)
                    return null;

                // Returns the wrapped trees so that the caller can record them in
                // ContributorTreeNodes.
                return new AddedDifferenceTrees(oldTreeNode, newTreeNode);
            }
        }
    }
}

/*
 * Filters added or modified files down to those worth checking as the added side of a cross-file
 * match. A candidate's language must have deleted-conflict candidates on the same contributor
 * side, and the candidate must pass the semantic test. The difference overload also rejects
 * revisions already stored in the shared ContributorTreeNodes. The caller owns both the
 * deleted-candidate map and the tree-node store, and may change them between calls.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge;
using Codice.Tree;
using Difference = Codice.CM.Common.Merge.Difference;

namespace Codice.CM.Server.Merge.MultiFile
{
    public class AddedCandidateChecker : IAddedCandidateChecker
    {
        public AddedCandidateChecker(
            Dictionary<Language, DeletedConflictCandidates> conflictCandidates, ContributorTreeNodes contributorTreeNodes)
        {
            mConflictCandidates = conflictCandidates;
            mContributorTreeNodes = contributorTreeNodes;
        }

        bool IAddedCandidateChecker.IsPossibleCandidate(
            MergeConflict conflict, AddedContributor contributor, Language language)
        {
            // A match needs a deleted counterpart on the same side: an added conflict on Src
            // counts only if Src has deleted candidates in this language.
            if (!HasDeletedConflict(language, mConflictCandidates, contributor))
                return false;

            if (!SemanticChecker.IsSemanticConflict(conflict))
                return false;

            return true;
        }

        bool IAddedCandidateChecker.IsPossibleCandidate(
            Difference difference, AddedContributor contributor, Language language)
        {
            // Uses the id of the changed revision. If ContributorTreeNodes already holds a tree
            // for that id, the difference is skipped, even when the other checks would pass.
            if (IsProcessed(difference.RevInfo.Id, mContributorTreeNodes))
                return false;

            if (!HasDeletedConflict(language, mConflictCandidates, contributor))
                return false;

            if (!SemanticChecker.IsSemanticDifference(difference))
                return false;

            return true;
        }

        /// <summary>
        /// Returns false when the language has no entry, or when the list for this contributor is
        /// empty. For a contributor other than Src or Dst, any existing language entry passes.
        /// </summary>
        private static bool HasDeletedConflict(
            Language language, Dictionary<Language, DeletedConflictCandidates> conflictCandidates, AddedContributor contributor)
        {
            DeletedConflictCandidates deletedCandidatesForLanguage;

            if (!conflictCandidates.TryGetValue(language, out deletedCandidatesForLanguage))
                return false;

            if (contributor == AddedContributor.Src && deletedCandidatesForLanguage.DeletedOnSrc.Count == 0)
                return false;

            if (contributor == AddedContributor.Dst && deletedCandidatesForLanguage.DeletedOnDst.Count == 0)
                return false;

            return true;
        }

        private static bool IsProcessed(long revId, ContributorTreeNodes contributorTreeNodes)
        {
            return contributorTreeNodes.ContainsTreeNode(revId);
        }

        /// <summary>
        /// Both fields are references supplied by the caller, not copies, so later changes made
        /// through them are seen here.
        /// </summary>
        Dictionary<Language, DeletedConflictCandidates> mConflictCandidates;
        ContributorTreeNodes mContributorTreeNodes;
    }
}

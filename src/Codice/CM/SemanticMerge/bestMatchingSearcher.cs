/*
 * Picks, for one node, the best counterpart from the other side of a diff. In same-name mode the
 * identifier must be equal; in rename mode it must differ. The in-scope methods scan dstNodes for
 * a source node, while the out-of-scope methods scan srcNodes for a destination node, keeping the
 * source-then-destination argument order in every check. Candidates are filtered by manual
 * unmatches, by the identifier rule and by declaration type. A unique same-name match returns at
 * once; otherwise NodeModificationMeasurer scores each candidate and the lowest ratio below 0.5
 * wins.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class BestMatchingSearcher
    {
        internal BestMatchingSearcher(
            ManualMatches manualMatches,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            // The measurer is given the same ManualMatches instance that is used here to filter
            // candidates.
            mNodeModificationMeasurer = new NodeModificationMeasurer(
                mManualMatches,
                declarationModificationMeasurer);
        }

        internal TreeNode GetBestMatchingSameNameNode(
            TreeNode srcNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            return GetBestMatchingNode(
                srcNode,
                srcNodes,
                dstNodes,
                false,
                textSettings,
                formatter);
        }

        internal TreeNode GetBestMatchingRenamedNode(
            TreeNode srcNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Nodes that CanBeRenamed rejects, such as using declarations, get no rename match at
            // all.
            if (!MovedCandidateChecker.CanBeRenamed(srcNode))
                return null;

            return GetBestMatchingNode(
                srcNode,
                srcNodes,
                dstNodes,
                true,
                textSettings,
                formatter);
        }

        internal TreeNode GetBestMatchingSameNameNodeOutOfScope(
            TreeNode dstNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            return GetBestMatchingNodeMultipleScopes(
                dstNode,
                srcNodes,
                dstNodes,
                false,
                textSettings,
                formatter);
        }

        internal TreeNode GetBestMatchingRenamedNodeOutOfScope(
            TreeNode dstNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            if (!MovedCandidateChecker.CanBeRenamed(dstNode))
                return null;

            return GetBestMatchingNodeMultipleScopes(
                dstNode,
                srcNodes,
                dstNodes,
                true,
                textSettings,
                formatter);
        }

        TreeNode GetBestMatchingNode(
            TreeNode srcNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            bool bRenamedNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // A null or empty candidate list yields null before the timer starts.
            if (dstNodes == null || dstNodes.Count == 0)
                return null;

            SemanticTimer.Get().StartTimer(SemanticTimer.Type.BestMatchingSearcher_GetBestMatchingNode);

            TreeNode candidateMatchingNode = null;
            // The threshold starts at MAX_ALLOWED_CHANGES_PER_UNIT and is lowered to each accepted
            // score, so a later candidate must beat the best so far. For example, scores of 0.3,
            // 0.4 and 0.1 keep the first, skip the second and end on the third. A score of 0.5 or
            // more is never accepted.
            double minAllowedChangesPerUnit = MAX_ALLOWED_CHANGES_PER_UNIT;

            foreach (TreeNode candidate in dstNodes)
            {
                if (mManualMatches.IsManualUnmatchedNode(srcNode, candidate))
                    continue;

                if (!HasValidIdentifier(srcNode, candidate, bRenamedNodes))
                    continue;

                if (!DeclarationComparer.EqualsType(srcNode.Declaration, candidate.Declaration))
                    continue;

                // In same-name mode, a match judged unique is returned without being measured.
                if (IsUniqueMatch(srcNode, candidate, srcNodes, dstNodes, bRenamedNodes))
                    return candidate;

                // The current best score is passed along as the threshold for this measurement.
                double diff = mNodeModificationMeasurer.GetMatchingRatio(
                    srcNode, candidate, minAllowedChangesPerUnit, textSettings, formatter);

                if (diff >= minAllowedChangesPerUnit)
                    continue;

                candidateMatchingNode = candidate;
                minAllowedChangesPerUnit = diff;

                // A ratio of zero cannot be beaten, so the scan stops.
                if (minAllowedChangesPerUnit == 0.0)
                    break;
            }

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.BestMatchingSearcher_GetBestMatchingNode);

            return candidateMatchingNode;
        }

        TreeNode GetBestMatchingNodeMultipleScopes(
            TreeNode dstNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            bool bRenamedNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Here the candidates come from srcNodes, so that is the list checked for emptiness.
            if (srcNodes == null || srcNodes.Count == 0)
                return null;

            SemanticTimer.Get().StartTimer(SemanticTimer.Type.BestMatchingSearcher_GetBestMatchingNode);

            TreeNode bestScopeMatchingNotMovedNode = null;
            double minAllowedChangesPerUnit = MAX_ALLOWED_CHANGES_PER_UNIT;

            // Each candidate is a source node paired with the fixed dstNode, so calls keep the
            // same argument order as the in-scope search.
            foreach (TreeNode candidate in srcNodes)
            {
                if (mManualMatches.IsManualUnmatchedNode(candidate, dstNode))
                    continue;

                if (!HasValidIdentifier(candidate, dstNode, bRenamedNodes))
                    continue;

                if (!DeclarationComparer.EqualsType(candidate.Declaration, dstNode.Declaration))
                    continue;

                if (IsUniqueMatch(candidate, dstNode, srcNodes, dstNodes, bRenamedNodes))
                    return candidate;

                double diff = mNodeModificationMeasurer.GetMatchingRatio(
                    candidate, dstNode, minAllowedChangesPerUnit, textSettings, formatter);

                if (diff >= minAllowedChangesPerUnit)
                    continue;

                bestScopeMatchingNotMovedNode = candidate;
                minAllowedChangesPerUnit = diff;

                if (minAllowedChangesPerUnit == 0.0)
                    break;
            }

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.BestMatchingSearcher_GetBestMatchingNode);

            return bestScopeMatchingNotMovedNode;
        }

        /// <summary>
        /// In same-name mode the identifiers must be equal. In rename mode they must differ, except
        /// that a source with a null or empty identifier accepts any candidate.
        /// </summary>
        bool HasValidIdentifier(TreeNode srcNode, TreeNode dstNode, bool bRenamedNodes)
        {
            if (!bRenamedNodes)
                return srcNode.Declaration.Identifier == dstNode.Declaration.Identifier;

            if (string.IsNullOrEmpty(srcNode.Declaration.Identifier))
                return true;

            return srcNode.Declaration.Identifier != dstNode.Declaration.Identifier;
        }

        /// <summary>
        /// Returns false in rename mode. For a node with no identifier, or with a Parametrizable
        /// declaration, its type must occur exactly once in both lists. After that, the identifiers
        /// must be equal.
        /// </summary>
        bool IsUniqueMatch(
            TreeNode srcNode,
            TreeNode dstNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            bool bRenamedNodes)
        {
            if (bRenamedNodes)
                return false;

            if (string.IsNullOrEmpty(srcNode.Declaration.Identifier)
                && !IsUniqueCandidate(srcNode, srcNodes, dstNodes))
                return false;

            if (srcNode.Declaration is Parametrizable
                && !IsUniqueCandidate(srcNode, srcNodes, dstNodes))
                return false;

            return srcNode.Declaration.Identifier == dstNode.Declaration.Identifier;
        }

        bool IsUniqueCandidate(
            TreeNode srcNode,
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes)
        {
            // Counts go by declaration type alone. For example, if srcNodes holds two nodes of
            // srcNode's type, the count is 2 and the match is not unique, even when dstNodes holds
            // only one.
            return GetCandidatesCount(srcNode, srcNodes) == 1
                && GetCandidatesCount(srcNode, dstNodes) == 1;
        }

        int GetCandidatesCount(
            TreeNode node,
            IList<TreeNode> candidateNodes)
        {
            int result = 0;
            foreach (TreeNode candidate in candidateNodes)
            {
                if (DeclarationComparer.EqualsType(node.Declaration, candidate.Declaration))
                    result++;
            }
            return result;
        }

        ManualMatches mManualMatches;
        NodeModificationMeasurer mNodeModificationMeasurer;

        /// <summary>
        /// Exclusive upper bound on the ratio a candidate may score and still be returned.
        /// </summary>
        const double MAX_ALLOWED_CHANGES_PER_UNIT = 0.5;
    }
}

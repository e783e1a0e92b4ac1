/*
 * Scores how far a node is from a base node; a lower score means more alike. For a non-container
 * the score is the declaration's changes per unit, or positive infinity when the declaration types
 * differ. For a container, that value is scaled by the declaration's share of the node's word
 * count, and a children term is added. The children term diffs both nodes' children with a fresh
 * TextDiffNode and divides the words of deleted base children by the node's word count.
 */
using Codice.Tree;
using static Codice.CM.SemanticMerge.TextComparer;

namespace Codice.CM.SemanticMerge
{
    internal class NodeModificationMeasurer
    {
        internal NodeModificationMeasurer(
            ManualMatches manualMatches,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDeclarationModificationMeasurer = declarationModificationMeasurer;
        }

        internal double GetMatchingRatio(
            TreeNode baseNode, TreeNode node, double maxAllowedChangesPerUnit,
            Settings textSettings, IFormatter formatter)
        {
            double declarationModifiedRatio = GetMatchingRatio(
                baseNode.Declaration, node.Declaration, maxAllowedChangesPerUnit);

            if (!ContainerDeclaration.IsContainer(node.Declaration))
                return declarationModifiedRatio;

            double nodeWeight = GetNodeWeight(baseNode);
            // Example: a ratio of 0.5 with a 20-word declaration in a 100-word node gives 0.5 * 20
            // / 100 = 0.1. A zero ratio stays 0, which also avoids 0 / 0 = NaN for an empty node.
            double matchingWithoutChildren = declarationModifiedRatio == 0 ?
                0 :
                declarationModifiedRatio * GetDeclarationWeight(baseNode.Declaration) / nodeWeight;

            // Childless containers on either side get positive infinity added, so their score is
            // never finite through this path.
            return matchingWithoutChildren + GetMatchingRatioChildren(
                baseNode, node, nodeWeight, textSettings, formatter);
        }

        double GetMatchingRatio(
            Declaration baseDeclaration, Declaration declaration,
            double maxAllowedChangesPerUnit)
        {
            // Declarations of different types never match.
            if (!DeclarationComparer.EqualsType(baseDeclaration, declaration))
                return double.PositiveInfinity;

            return mDeclarationModificationMeasurer.GetChangesPerUnit(
                baseDeclaration, declaration,
                maxAllowedChangesPerUnit);
        }

        double GetMatchingRatioChildren(
            TreeNode baseNode, TreeNode node, double nodeWeight, Settings textSettings, IFormatter formatter)
        {
            if (!baseNode.HasChildren || !node.HasChildren)
                return double.PositiveInfinity;

            TextDiffNode diffNode = new TextDiffNode(
                    mManualMatches, mDeclarationModificationMeasurer);
            // The children are diffed into diffNode's own DifferencesCache, which is read below.
            diffNode.Diff(baseNode, node, textSettings, formatter);

            // Checked only after the diff. Equal ids give negative infinity, which dominates the
            // sum in GetMatchingRatio.
            if (node.Declaration.Id == baseNode.Declaration.Id)
                return double.NegativeInfinity;

            // Example: deleted base children totalling 30 words in a 100-word node give 0.3.
            return GetDeletedChildrenWeight(
                    baseNode, diffNode.DifferencesCache) / nodeWeight;
        }

        double GetDeletedChildrenWeight(
            TreeNode node, DifferenceNodesCache differences)
        {
            if (!differences.HasDeleted)
                return 0;

            double deleteWeight = 0;

            System.Collections.Generic.Dictionary<TreeNode, TreeNode> deletedDictionary =
                differences.GetDeletedDictionary();
            foreach (var diff in deletedDictionary)
            {
                // Only entries whose value node has the base node's id count, adding the word
                // count of the key node.
                if (diff.Value.Declaration.Id == node.Declaration.Id)
                    deleteWeight += GetNodeWeight(diff.Key);
            }

            return deleteWeight;
        }

        double GetNodeWeight(TreeNode node)
        {
            return CountWords(node.GetFullText());
        }

        double GetDeclarationWeight(Declaration declaration)
        {
            return CountWords(declaration.GetText());
        }

        /// <summary>
        /// Uses the same separators as BodyDiffComparableProxy, so "int x = 1;" counts int, x, =, 1
        /// for 4 words.
        /// </summary>
        long CountWords(string text)
        {
            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.NodeModificationMeasurer_CountWords);
            int wordsCount = text.Split(BodyDiffComparableProxy.WORD_SEPARATOR_CHARS,
                    System.StringSplitOptions.RemoveEmptyEntries).Length;
            SemanticTimer.Get().StopTimer(
                SemanticTimer.Type.NodeModificationMeasurer_CountWords);
            return wordsCount;
        }

        DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        ManualMatches mManualMatches;
    }
}

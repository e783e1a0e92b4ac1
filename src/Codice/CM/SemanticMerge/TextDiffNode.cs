/*
 * Pairs the child nodes of a source and a destination node by content through a fixed chain of
 * searchers. Each stage sees only the nodes the previous stage left unpaired: manual matches,
 * equal nodes, only-renamed nodes, modified nodes, then renamed nodes. What the last stage leaves
 * becomes the deleted source list and the added destination list. GetMatchingNode pairs a node
 * across scopes. It tries an exact node match, then the best same-name candidate, then the best
 * renamed candidate. The ManualMatches and measurer given to the constructor are shared by every
 * searcher, and the best-matching searcher is created on first use and reused.
 */
using System.Collections.Generic;

using Codice.Tree;
using static Codice.CM.SemanticMerge.TextComparer;

namespace Codice.CM.SemanticMerge
{
    internal class TextDiffNode : DiffNode
    {
        public TextDiffNode(
            ManualMatches manualMatches,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDeclarationModificationMeasurer = declarationModificationMeasurer;
        }

        protected override void Diff(TreeNode srcNode, TreeNode dstNode, Settings textSettings,
            IFormatter formatter, out IList<TreeNode> deletedNodes, out IList<TreeNode> addedNodes)
        {
            // manual matches are quite rare operations
            // so no inner timers needed
            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.TextDiffNode_ManualMatches);
            // Runs first, so the user's choices claim their nodes before any automatic pairing.
            ManualMatchesSearcher manualMatchesSearcher =
                new ManualMatchesSearcher(
                    mManualMatches,
                    mDifferencesCache,
                    mDeclarationModificationMeasurer);
            manualMatchesSearcher.FindManualMatches(
                srcNode.Children, dstNode.Children,
                srcNode, dstNode,
                textSettings, formatter);
            SemanticTimer.Get().StopTimer(
                SemanticTimer.Type.TextDiffNode_ManualMatches);

            // Destination children not manually matched become the candidate pool for the
            // equal-node search.
            NameNodesCache nameDeletedNodesList = new NameNodesCache(
                manualMatchesSearcher.GetRemainingDstNodes());
            // Unlike the later stages, this searcher receives neither the differences cache nor
            // the measurer.
            EqualNodesSearcher equalNodesSearcher =
                new EqualNodesSearcher(mManualMatches);

            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.TextDiffNode_FindEqualNodes);
            equalNodesSearcher.FindEqualNodes(
                manualMatchesSearcher.GetRemainingSrcNodes(), nameDeletedNodesList);
            SemanticTimer.Get().StopTimer(
                SemanticTimer.Type.TextDiffNode_FindEqualNodes);

            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.TextDiffNode_FindOnlyRenamedNodes);
            OnlyRenamedNodesSearcher onlyRenamedNodesSearcher =
                new OnlyRenamedNodesSearcher(
                    mManualMatches,
                    mDifferencesCache);
            onlyRenamedNodesSearcher.FindRenamedNodes(
                equalNodesSearcher.GetRemainingSrcNodes(),
                equalNodesSearcher.GetRemainingDstNodes(),
                srcNode, dstNode,
                textSettings, formatter);
            SemanticTimer.Get().StopTimer(
                SemanticTimer.Type.TextDiffNode_FindOnlyRenamedNodes);

            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.TextDiffNode_FindModifiedNodes);
            // Order matters: each stage only sees what earlier stages left, so reordering stages
            // changes which pairs win.
            ModifiedNodesSearcher modifiedNodesSearcher =
                new ModifiedNodesSearcher(
                    mManualMatches,
                    mDifferencesCache,
                    mDeclarationModificationMeasurer);
            modifiedNodesSearcher.FindModifiedNodes(
                onlyRenamedNodesSearcher.GetRemainingSrcNodes(),
                onlyRenamedNodesSearcher.GetRemainingDstNodes(),
                srcNode, dstNode,
                textSettings, formatter);
            SemanticTimer.Get().StopTimer(
                SemanticTimer.Type.TextDiffNode_FindModifiedNodes);

            SemanticTimer.Get().StartTimer(
                SemanticTimer.Type.TextDiffNode_FindRenamedNodes);
            RenamedNodesSearcher renamedNodesSearcher =
                new RenamedNodesSearcher(
                    mManualMatches,
                    mDifferencesCache,
                    mDeclarationModificationMeasurer);
            renamedNodesSearcher.FindRenamedNodes(
                modifiedNodesSearcher.GetRemainingSrcNodes(),
                modifiedNodesSearcher.GetRemainingDstNodes(),
                srcNode, dstNode,
                textSettings, formatter);
            SemanticTimer.Get().StopTimer(
                SemanticTimer.Type.TextDiffNode_FindRenamedNodes);

            // Nodes no stage could pair are reported as plain deletions and additions.
            deletedNodes = renamedNodesSearcher.GetRemainingSrcNodes();
            addedNodes = renamedNodesSearcher.GetRemainingDstNodes();
        }

        /// <summary>
        /// Preference is an exact equal node, then the best same-name candidate, then the best
        /// renamed candidate; null when none qualifies.
        /// </summary>
        internal override TreeNode GetMatchingNode(TreeNode added, List<TreeNode> deletedCandidatesList, List<TreeNode> addedList,
            Settings textSettings, IFormatter formatter)
        {
            TreeNode exactMatch = GetExactMatch(added, deletedCandidatesList);

            if (exactMatch != null)
                return exactMatch;

            exactMatch = GetBestMatchingSearcher().GetBestMatchingSameNameNodeOutOfScope(
                added, deletedCandidatesList, addedList, textSettings, formatter);

            if (exactMatch != null)
                return exactMatch;

            return GetBestMatchingSearcher().GetBestMatchingRenamedNodeOutOfScope(
                added, deletedCandidatesList, addedList, textSettings, formatter);
        }

        TreeNode GetExactMatch(TreeNode added, List<TreeNode> deletedCandidatesList)
        {
            // The first equal candidate in list order wins.
            foreach (TreeNode deleted in deletedCandidatesList)
                if (TreeNodeComparer.EqualsNode(deleted, added))
                    return deleted;

            return null;
        }

        BestMatchingSearcher GetBestMatchingSearcher()
        {
            // Built on first use and kept for this TextDiffNode's later calls.
            if (mBestMatchingSearcher != null)
                return mBestMatchingSearcher;

            mBestMatchingSearcher = new BestMatchingSearcher(
                mManualMatches,
                mDeclarationModificationMeasurer);
            return mBestMatchingSearcher;
        }

        ManualMatches mManualMatches;
        DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        BestMatchingSearcher mBestMatchingSearcher;
    }
}

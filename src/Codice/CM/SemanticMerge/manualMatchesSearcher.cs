/*
 * Applies user-declared matches between source and destination nodes. Each source node with a
 * manual match hands its id to the destination node, and the pair is diffed and recorded in the
 * DifferenceNodesCache as modified, renamed or moved to another parent. The destination's parent
 * is looked up through ManualMatches rather than taken from the current scope. Call
 * FindManualMatches before reading the remaining lists.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class ManualMatchesSearcher
    {
        internal ManualMatchesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;

            mDeclarationModificationMeasurer = declarationModificationMeasurer;
        }

        internal void FindManualMatches(
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcParentNode = srcParentNode;
            mDstParentNode = dstParentNode;

            // Both lists are copied before the check for manual matches, so the GetRemaining
            // methods return full lists when there are none.
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = new List<TreeNode>(dstNodes);

            if (!mManualMatches.HasManualMatches())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = GetDstManualMatchedNode(srcNode);

                // A null result means the source node has no manual match and stays in the
                // remaining list.
                if (dstNode == null)
                    continue;

                // The destination takes the source id before differences are saved.
                dstNode.Declaration.Id = srcNode.Declaration.Id;

                AddManualMatched(srcNode);
                SaveManualMatchedNodeDifferences(srcNode, dstNode, textSettings, formatter);
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcManualMatches == null)
                return;

            // Matched sources are removed after the loop because mSrcNodes is the list being
            // enumerated.
            RemoveManualMatchesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes;
        }

        TreeNode GetDstManualMatchedNode(TreeNode srcNode)
        {
            return mManualMatches.GetManualMatchedNode(srcNode);
        }

        void AddManualMatched(TreeNode srcNode)
        {
            if (mSrcManualMatches == null)
                mSrcManualMatches = new List<TreeNode>();

            mSrcManualMatches.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveManualMatchesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcManualMatches)
            {
                mSrcNodes.Remove(srcNode);
            }
        }

        void SaveManualMatchedNodeDifferences(
            TreeNode srcNode, TreeNode dstNode, TextComparer.Settings textSettings, IFormatter formatter)
        {
            GetNodeDifferences(srcNode, dstNode, textSettings, formatter);
            // The destination's own parent, obtained from ManualMatches, is used as the parent for
            // modified and moved entries instead of mDstParentNode.
            TreeNode dstOldParentNode = mManualMatches.GetParentNode(dstNode);

            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
                mDiffCache.AddModified(dstNode, dstOldParentNode, srcNode);

            // A rename is recorded as Renamed and ends here, so a renamed node is never also
            // recorded as ParentChanged.
            if (TreeNodeComparer.Renames(srcNode, dstNode))
            {
                mDiffCache.AddMoved(
                    MovedType.Renamed, dstNode, dstOldParentNode, srcNode, mSrcParentNode);
                return;
            }

            // A parent id equal to the current destination scope means the node did not leave it.
            // Otherwise the node is recorded as ParentChanged.
            if (mDstParentNode.Declaration.Id == dstOldParentNode.Declaration.Id)
                return;

            mDiffCache.AddMoved(
                MovedType.ParentChanged, dstNode, dstOldParentNode, srcNode, mSrcParentNode);
        }

        void GetNodeDifferences(
            TreeNode srcNode, TreeNode dstNode,
            TextComparer.Settings textSettings, IFormatter formatter)
        {
            // Children are diffed with TextDiffNode, which is given the manual matches and the
            // declaration measurer.
            TextDiffNode diffNodes = new TextDiffNode(
                mManualMatches,
                mDeclarationModificationMeasurer);
            diffNodes.Diff(
                srcNode, dstNode, textSettings, formatter, mDiffCache);
        }

        ManualMatches mManualMatches;

        IList<TreeNode> mSrcNodes;
        IList<TreeNode> mDstNodes;

        TreeNode mSrcParentNode;
        TreeNode mDstParentNode;

        IList<TreeNode> mSrcManualMatches;

        DifferenceNodesCache mDiffCache;
        DeclarationModificationMeasurer mDeclarationModificationMeasurer;
    }
}

/*
 * Pairs source nodes with destination nodes that BestMatchingSearcher judges to be the same
 * declaration under a new name. For each pair it gives the destination declaration the source id
 * and diffs their children into the shared DifferenceNodesCache. It then records a modification
 * and a Renamed move, and drops both nodes from the working lists. Callers run FindRenamedNodes
 * first and then read the unmatched nodes from GetRemainingSrcNodes and GetRemainingDstNodes.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class RenamedNodesSearcher
    {
        private ManualMatches mManualMatches;
        private DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        private BestMatchingSearcher mBestMatchingSearcher;

        TreeNode mSrcNode;
        TreeNode mDstNode;

        IList<TreeNode> mSrcNodes;
        IList<TreeNode> mDstNodes;
        IList<TreeNode> mSrcRenamedNodes;

        DifferenceNodesCache mDiffCache;

        internal RenamedNodesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;
            mDeclarationModificationMeasurer = declarationModificationMeasurer;
            mBestMatchingSearcher = new BestMatchingSearcher(mManualMatches, declarationModificationMeasurer);
        }

        internal void FindRenamedNodes(
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcNode = srcParentNode;
            mDstNode = dstParentNode;
            // Working copies: the caller's lists are not changed, and these become the
            // remaining-node lists.
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = new List<TreeNode>(dstNodes);

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = GetDstRenamedNode(srcNode, textSettings, formatter);

                if (dstNode == null)
                    continue;

                // Sharing the id makes code that matches by Declaration.Id, such as
                // PositionMovesSearcher, treat the pair as one declaration.
                dstNode.Declaration.Id = srcNode.Declaration.Id;

                AddRenamedNode(srcNode);

                SaveRenamedNodeDifferences(
                    srcNode, dstNode, textSettings, formatter);

                // Removing the match keeps it from being paired with a later source node.
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcRenamedNodes == null)
                return;

            // Source nodes are removed only after the loop, because removing from mSrcNodes while
            // foreach enumerates it throws InvalidOperationException.
            RemoveRenamedNodesFromSrcNodes();
        }

        /// <summary>
        /// Returns the internal list itself, not a copy, after FindRenamedNodes has removed the
        /// renamed nodes.
        /// </summary>
        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes;
        }

        TreeNode GetDstRenamedNode(
            TreeNode srcNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            return mBestMatchingSearcher.GetBestMatchingRenamedNode(
                srcNode, mSrcNodes, mDstNodes, textSettings, formatter);
        }

        void SaveRenamedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            GetNodeDifferences(srcNode, dstNode, textSettings, formatter);

            // Without a destination parent, the parent is looked up among added nodes; the field
            // keeps that value for the rest of this FindRenamedNodes call.
            if (mDstNode == null)
                mDstNode = mDiffCache.GetAddedParentNode(dstNode);

            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
                mDiffCache.AddModified(dstNode, mDstNode, srcNode);

            // With no source parent, the Renamed move is not recorded, though any modification
            // above still is.
            if (mSrcNode == null)
                return;

            mDiffCache.AddMoved(
                MovedType.Renamed, dstNode, mDstNode, srcNode, mSrcNode);
        }

        void GetNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // The child comparison writes into mDiffCache, so the nested results join this
            // searcher's results.
            TextDiffNode textDiff = new TextDiffNode(
                mManualMatches,
                mDeclarationModificationMeasurer);

            textDiff.Diff(srcNode, dstNode, textSettings, formatter, mDiffCache);
        }

        void AddRenamedNode(TreeNode srcNode)
        {
            if (mSrcRenamedNodes == null)
                mSrcRenamedNodes = new List<TreeNode>();

            mSrcRenamedNodes.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveRenamedNodesFromSrcNodes()
        {
            foreach (TreeNode renamedNode in mSrcRenamedNodes)
            {
                mSrcNodes.Remove(renamedNode);
            }
        }
    }
}

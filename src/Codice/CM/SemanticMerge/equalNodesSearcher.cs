/*
 * Finds source nodes that have an identical counterpart among the destination nodes sharing their
 * identifier. Each matched destination subtree is given the source ids, and matched nodes are
 * dropped from both sides. FindEqualNodes must run first; the GetRemaining methods then return
 * what is left for later matching steps. Destination nodes are looked up through NameNodesCache.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class EqualNodesSearcher
    {
        internal EqualNodesSearcher(
            ManualMatches manualMatches)
        {
            mManualMatches = manualMatches;
        }

        internal void FindEqualNodes(
            IList<TreeNode> srcNodes,
            NameNodesCache dstNodes)
        {
            // Source nodes are copied so the caller's list is left untouched. Matches are removed
            // only after the loop, because removing from a list while enumerating it throws.
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = dstNodes;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = GetDstEqualNode(srcNode);

                if (dstNode == null)
                    continue;

                SetDstIds(srcNode, dstNode);
                AddEqualNode(srcNode);
                // Removing the matched destination stops a second source node from matching it.
                RemoveFromDstNodes(dstNode);
            }

            // Null means nothing matched, and the source list needs no change.
            if (mSrcEqualNodes == null)
                return;

            RemoveEqualNodesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal NameNodesCache GetRemainingDstNodes()
        {
            return mDstNodes;
        }

        TreeNode GetDstEqualNode(TreeNode srcNode)
        {
            List<TreeNode> sameNameNodes = mDstNodes.GetSameNameNodes(
                srcNode.Declaration.Identifier);

            if (sameNameNodes == null)
                return null;

            foreach(TreeNode node in sameNameNodes)
            {
                if (mManualMatches.IsManualUnmatchedNode(srcNode, node))
                    continue;

                // The first node, in cache order, that EqualsNode accepts and no manual unmatch
                // excludes is returned.
                if (!TreeNodeComparer.EqualsNode(srcNode, node))
                    continue;

                return node;
            }

            return null;
        }

        void SetDstIds(TreeNode srcNode, TreeNode dstNode)
        {
            dstNode.Declaration.Id = srcNode.Declaration.Id;

            if (!dstNode.HasChildren)
                return;

            // Children are paired by position, copying ids down the whole subtree, so srcNode must
            // have a child at every index that dstNode has.
            for(int i = 0; i < dstNode.Children.Count; i++)
            {
                SetDstIds(srcNode.Children[i], dstNode.Children[i]);
            }
        }

        void AddEqualNode(TreeNode srcNode)
        {
            if (mSrcEqualNodes == null)
                mSrcEqualNodes = new List<TreeNode>();

            mSrcEqualNodes.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveEqualNodesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcEqualNodes)
            {
                mSrcNodes.Remove(srcNode);
            }
        }

        ManualMatches mManualMatches;

        IList<TreeNode> mSrcNodes;
        NameNodesCache mDstNodes;

        IList<TreeNode> mSrcEqualNodes;
    }
}

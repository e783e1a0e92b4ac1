/*
 * Pairs source and destination nodes that carry the same declaration id, diffs each pair's
 * content, and records modifications and renames in the shared DifferenceNodesCache. FindIdMatches
 * is given the two parent nodes used as parents of the recorded entries. It removes matched nodes
 * from both sides and leaves the rest for GetRemainingSrcNodes and GetRemainingDstNodes.
 * Destination lookup goes through IdNodesCache.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class IdMatchesSearcher
    {
        internal IdMatchesSearcher(
            DifferenceNodesCache diffCache)
        {
            mDiffCache = diffCache;
        }

        internal void FindIdMatches(
            IList<TreeNode> srcNodes,
            IdNodesCache dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcParentNode = srcParentNode;
            mDstParentNode = dstParentNode;

            // The copy is made before the empty check, so GetRemainingSrcNodes returns every
            // source node when the destination side has nothing.
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = dstNodes;

            if (!mDstNodes.HasNodes())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = mDstNodes.GetSameIdNode(srcNode.Declaration.Id);

                if (dstNode == null)
                    continue;

                AddIdMatched(srcNode);
                SaveIdMatchedNodeDifferences(srcNode, dstNode, textSettings, formatter);
                // Removing the destination from IdNodesCache keeps it out of the remaining
                // destination nodes.
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcIdMatches == null)
                return;

            // Removal waits until after the loop because the list being enumerated is mSrcNodes
            // itself.
            RemoveIdMatchesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes.GetNodes();
        }

        void AddIdMatched(TreeNode srcNode)
        {
            if (mSrcIdMatches == null)
                mSrcIdMatches = new List<TreeNode>();

            mSrcIdMatches.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveIdMatchesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcIdMatches)
            {
                mSrcNodes.Remove(srcNode);
            }
        }

        void SaveIdMatchedNodeDifferences(TreeNode srcNode,
            TreeNode dstNode, TextComparer.Settings textSettings, IFormatter formatter)
        {
            // Differences inside the pair are computed by IdDiffNode into the shared cache. This
            // step runs for file declarations too, before they return below.
            GetNodeDifferences(srcNode, dstNode, textSettings, formatter, mDiffCache);

            // file matches should not be saved as modifications or renames because
            // we can compare files with different wk, which seems odd to say that
            // this file is modified. It is just a new version of the file
            // instead of modifying the previous one
            if (srcNode.Declaration is FileDeclaration)
                return;

            // A pair can be both modified and renamed; each check adds its own entry.
            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
                mDiffCache.AddModified(dstNode, mDstParentNode, srcNode);

            if (!TreeNodeComparer.Renames(srcNode, dstNode))
                return;

            // The rename is recorded with the destination parent and the source parent that this
            // search was given.
            mDiffCache.AddMoved(
                MovedType.Renamed, dstNode, mDstParentNode, srcNode, mSrcParentNode);
        }

        static void GetNodeDifferences(
            TreeNode srcNode, TreeNode dstNode,
            TextComparer.Settings textSettings, IFormatter formatter,
            DifferenceNodesCache diffCache)
        {
            IdDiffNode diffNodes = new IdDiffNode();
            diffNodes.Diff(
                srcNode, dstNode, textSettings, formatter, diffCache);
        }

        IList<TreeNode> mSrcNodes;
        IdNodesCache mDstNodes;

        TreeNode mSrcParentNode;
        TreeNode mDstParentNode;

        IList<TreeNode> mSrcIdMatches;
        DifferenceNodesCache mDiffCache;
    }
}

/*
 * Pairs source child nodes with destination nodes of the same name and records each pair in the
 * shared DifferenceNodesCache as modified, renamed, or both. FindModifiedNodes walks a private
 * copy of the source list and asks BestMatchingSearcher for the best same-name destination. It
 * then diffs the pair's content and takes both nodes out of play: the destination leaves the
 * NameNodesCache at once, and the source leaves after the loop. Callers collect the leftovers
 * through GetRemainingSrcNodes and GetRemainingDstNodes, so FindModifiedNodes must run first.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class ModifiedNodesSearcher
    {
        internal ModifiedNodesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;
            mDeclarationModificationMeasurer = 
                declarationModificationMeasurer;
            // The best-match search is built with the same manual matches and modification
            // measurer that each later TextDiffNode gets, so selection and diffing apply the same
            // user pairings.
            mBestMatchingSearcher = new 
                BestMatchingSearcher(mManualMatches, 
                    declarationModificationMeasurer);
        }

        internal void FindModifiedNodes(
            IList<TreeNode> srcNodes,
            NameNodesCache dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcNode = srcParentNode;
            mDstNode = dstParentNode;

            // Copied so that removing matched nodes cannot touch the caller's list; dstNodes, by
            // contrast, is kept by reference and shrinks as matches are removed.
            mSrcNodes = new List<TreeNode>(srcNodes);

            mDstNodes = dstNodes;

            // With no destination candidates nothing can match, and every source node stays in the
            // remaining list.
            if (!dstNodes.HasNodes())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = 
                    GetDstModifiedNode(srcNode, textSettings, formatter);
                if (dstNode == null)
                    continue;

                SaveModifiedNodeDifferences(
                    srcNode, dstNode, textSettings, formatter);

                AddModifiedNode(srcNode);
                // Removing the destination now means a later source node cannot be paired with it
                // again.
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcModifiedNodes == null)
                return;

            // Matched sources are removed only after the loop, because removing from mSrcNodes
            // while foreach enumerates it would throw.
            RemoveModifiedNodesFromSrcNodes();
        }

        /// <summary>
        /// Records dstNode as modified only when TreeNodeComparer reports a change. When no
        /// destination parent was supplied, the parent found through the cache for the first
        /// modified node is stored in mDstNode and reused by later calls.
        /// </summary>
        internal void AddNodeModified(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            if (!TreeNodeComparer.Modifies(
                srcNode, dstNode, textSettings, formatter))
                return;

            if (mDstNode == null)
            {
                mDstNode = mDiffCache.GetAddedParentNode(dstNode);
            }

            mDiffCache.AddModified(dstNode, mDstNode, srcNode);
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes.GetNodes();
        }

        void SaveModifiedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // The destination takes the source's declaration Id before diffing, so the diff and
            // the cache entries below see both nodes under one Id.
            dstNode.Declaration.Id = srcNode.Declaration.Id;

            GetNodeDifferences(srcNode, dstNode, textSettings, formatter);

            AddNodeModified(srcNode, dstNode, textSettings, formatter);

            // A node can be both modified and renamed; the move entry is added on top of any
            // modified entry, using mDstNode as it stands after AddNodeModified.
            if (!TreeNodeComparer.Renames(srcNode, dstNode))
                return;

            mDiffCache.AddMoved(MovedType.Renamed, dstNode, mDstNode,
                srcNode, mSrcNode);
        }

        TreeNode GetDstModifiedNode(
            TreeNode srcNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Only the destination nodes that the cache files under the source identifier are
            // offered as candidates.
            return mBestMatchingSearcher.GetBestMatchingSameNameNode(
                srcNode, mSrcNodes,
                mDstNodes.GetSameNameNodes(
                    srcNode.Declaration.Identifier),
                textSettings, formatter);
        }

        void AddModifiedNode(TreeNode srcNode)
        {
            if (mSrcModifiedNodes == null)
                mSrcModifiedNodes = new List<TreeNode>();

            mSrcModifiedNodes.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveModifiedNodesFromSrcNodes()
        {
            foreach (TreeNode navigatedDstNode in mSrcModifiedNodes)
            {
                mSrcNodes.Remove(navigatedDstNode);
            }
        }

        void GetNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // A new TextDiffNode is created for each pair, and it writes its results into the
            // shared mDiffCache.
            TextDiffNode diff = new TextDiffNode(mManualMatches, 
                mDeclarationModificationMeasurer);

            diff.Diff(
                srcNode,
                dstNode,
                textSettings,
                formatter,
                mDiffCache);
        }

        ManualMatches mManualMatches;
        DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        BestMatchingSearcher mBestMatchingSearcher;

        /// <summary>
        /// Parents of the node lists under comparison; mDstNode may be null and is then resolved
        /// from the cache on first use.
        /// </summary>
        TreeNode mSrcNode;
        TreeNode mDstNode;
        IList<TreeNode> mSrcNodes;
        NameNodesCache mDstNodes;
        /// <summary>
        /// Source nodes matched during FindModifiedNodes, created on the first match; null means
        /// nothing matched.
        /// </summary>
        IList<TreeNode> mSrcModifiedNodes;
        DifferenceNodesCache mDiffCache;
    }
}

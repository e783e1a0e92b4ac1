/*
 * Pairs source nodes with destination nodes of the same declaration type that have equal non-empty
 * bodies but a different identifier. Each pair is recorded in the DifferenceNodesCache as a
 * rename, plus a modification if TreeNodeComparer finds one. FindRenamedNodes iterates a copy of
 * the source list, gives each matched destination the source's declaration Id and removes it from
 * the shared NameNodesCache. Matched sources leave mSrcNodes after the loop. The leftover source
 * list and the reduced cache are then returned by the two GetRemaining methods.
 */
using System;
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class OnlyRenamedNodesSearcher
    {
        internal OnlyRenamedNodesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;
        }

        internal void FindRenamedNodes(
            IList<TreeNode> srcNodes,
            NameNodesCache dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcNode = srcParentNode;
            mDstNode = dstParentNode;

            // Copied so the caller's list is untouched; matched sources leave this copy only after
            // the loop, since removing during foreach would throw.
            mSrcNodes = new List<TreeNode>(srcNodes);

            mDstNodes = dstNodes;

            if (!dstNodes.HasNodes())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode =
                    GetDstRenamedNode(srcNode);
                if (dstNode == null)
                    continue;

                dstNode.Declaration.Id = srcNode.Declaration.Id;

                AddRenamedNode(srcNode);
                SaveRenamedNodeDifferences(srcNode, dstNode, textSettings, formatter);
                // Removing the destination keeps it from being claimed by another source node in
                // the same run.
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcRenamedNodes == null)
                return;

            RemoveRenamedNodesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal NameNodesCache GetRemainingDstNodes()
        {
            // Returns the cache object itself, with matched nodes already removed.
            return mDstNodes;
        }

        /// <summary>
        /// Returns the last body-equal destination of the same type, or null. A body-equal
        /// destination with the same identifier means no rename and yields null even after an
        /// earlier match: for src Foo with dst Bar and Foo both sharing its body, the result is
        /// null.
        /// </summary>
        TreeNode GetDstRenamedNode(TreeNode srcNode)
        {
            if (!MovedCandidateChecker.CanBeRenamed(srcNode))
                return null;

            if (String.IsNullOrEmpty(srcNode.Declaration.Identifier))
                return null;

            TreeNode result = null;

            foreach(TreeNode dstNode in mDstNodes.GetNodes())
            {
                if (mManualMatches.IsManualUnmatchedNode(srcNode, dstNode))
                    continue;

                if (!DeclarationComparer.EqualsType(srcNode.Declaration,
                        dstNode.Declaration))
                    continue;

                if (!HasSameContent(srcNode, dstNode))
                    continue;

                if (srcNode.Declaration.Identifier ==
                    dstNode.Declaration.Identifier)
                    return null;

                result = dstNode;
            }

            return result;
        }

        bool HasSameContent(TreeNode srcNode, TreeNode dstNode)
        {
            // Declarations without a body, or with an empty one, are never matched as renamed,
            // since there is no content to compare.
            if (!(srcNode.Declaration is IBodyDeclaration))
                return false;

            string srcBody = ((IBodyDeclaration)srcNode.Declaration).Body;

            if (String.IsNullOrEmpty(srcBody))
                return false;

            string dstBody = ((IBodyDeclaration)dstNode.Declaration).Body;

            if (String.IsNullOrEmpty(dstBody))
                return false;

            // Only IgnoreEmptyLines is passed here, unlike the move search, which also ignores
            // indentation.
            return TextComparer.StandardCompare(srcBody, dstBody,
                CompareOptions.IgnoreEmptyLines);
        }

        void SaveRenamedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Without a supplied destination parent, the one found for the first renamed node is
            // stored and reused for later pairs.
            if (mDstNode == null)
            {
                mDstNode = mDiffCache.GetAddedParentNode(dstNode);
            }

            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
            {
                mDiffCache.AddModified(dstNode, mDstNode, srcNode);
            }

            // Without a source parent no rename move is recorded, though a modification may
            // already have been added.
            if (mSrcNode == null)
                return;

            mDiffCache.AddMoved(MovedType.Renamed, dstNode, mDstNode,
                srcNode, mSrcNode);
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
            foreach (TreeNode navigatedDstNode in mSrcRenamedNodes)
            {
                mSrcNodes.Remove(navigatedDstNode);
            }
        }

        ManualMatches mManualMatches;

        TreeNode mSrcNode;
        TreeNode mDstNode;
        IList<TreeNode> mSrcNodes;
        NameNodesCache mDstNodes;
        /// <summary>
        /// Sources matched as renamed; null until the first match, and FindRenamedNodes returns
        /// early while it stays null.
        /// </summary>
        IList<TreeNode> mSrcRenamedNodes;
        DifferenceNodesCache mDiffCache;
    }
}

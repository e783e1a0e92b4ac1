/*
 * Compares the children of a source node with those of a destination node and records the results
 * in a DifferenceNodesCache. A subclass supplies the pairing step through the protected Diff,
 * which returns the children it left unmatched on each side. The public Diff records those as
 * deleted and added, then hands the rest to PositionMovesSearcher to report children that changed
 * order. The cache is created on first use unless the caller passes one, so nested diffs can share
 * it.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal abstract class DiffNode
    {
        /// <summary>
        /// Shared with PositionMovesSearcher and kept across calls; the four-argument Diff only
        /// creates it when it is still null.
        /// </summary>
        protected DifferenceNodesCache mDifferencesCache;

        internal abstract TreeNode GetMatchingNode(
            TreeNode added,
            List<TreeNode> deletedCandidatesList,
            List<TreeNode> addedList,
            TextComparer.Settings textSettings,
            IFormatter formatter);

        protected abstract void Diff(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            out IList<TreeNode> deletedNodes,
            out IList<TreeNode> addedNodes);

        internal DifferenceNodesCache DifferencesCache { get { return mDifferencesCache; } }

        /// <summary>
        /// Replaces any cache held from an earlier call, so the results land in the caller's cache.
        /// </summary>
        internal void Diff(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            DifferenceNodesCache differencesCache)
        {
            mDifferencesCache = differencesCache;
            Diff(srcNode, dstNode, textSettings, formatter);
        }

        internal void Diff(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            if (mDifferencesCache == null)
                mDifferencesCache = new DifferenceNodesCache();

            // When either side has no children there is nothing to pair or reorder, so the
            // subclass diff and the move search are skipped.
            if (CheckEmptyNodeList(srcNode, dstNode))
                return;

            IList<TreeNode> deletedRemainingNodes;
            IList<TreeNode> addedRemainingNodes;

            Diff(
                srcNode,
                dstNode,
                textSettings,
                formatter,
                out deletedRemainingNodes,
                out addedRemainingNodes);

            AddDeletedNodes(deletedRemainingNodes, srcNode);
            AddAddedNodes(addedRemainingNodes, dstNode);

            SemanticTimer.Get().StartTimer(SemanticTimer.Type.DiffNode_FindPositionMoves);

            PositionMovesSearcher positionMovesSearcher =
                    new PositionMovesSearcher(mDifferencesCache);

            positionMovesSearcher.FindMoves(
                deletedRemainingNodes,
                addedRemainingNodes,
                srcNode, dstNode,
                textSettings, formatter);

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.DiffNode_FindPositionMoves);
        }

        bool CheckEmptyNodeList(
            TreeNode srcNode,
            TreeNode dstNode)
        {
            // A source without children means every destination child is new; a destination
            // without children means every source child is gone.
            if (!srcNode.HasChildren)
            {
                mDifferencesCache.AddAddedNodes(dstNode.Children, dstNode);
                return true;
            }

            if (!dstNode.HasChildren)
            {
                mDifferencesCache.AddDeletedNodes(srcNode.Children, srcNode);
                return true;
            }

            return false;
        }

        void AddAddedNodes(IList<TreeNode> dstRemainingNodes, TreeNode dstNode)
        {
            // Empty lists are not passed on, so the cache gets no call when nothing is left over.
            if (dstRemainingNodes.Count == 0)
                return;

            mDifferencesCache.AddAddedNodes(dstRemainingNodes, dstNode);
        }

        void AddDeletedNodes(IList<TreeNode> srcRemainingNodes, TreeNode srcNode)
        {
            if (srcRemainingNodes.Count == 0)
                return;

            mDifferencesCache.AddDeletedNodes(srcRemainingNodes, srcNode);
        }
    }
}

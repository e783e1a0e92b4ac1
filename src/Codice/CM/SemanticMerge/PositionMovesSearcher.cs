/*
 * Finds children that only changed order between a source parent and a destination parent and
 * records them as PositionChanged moves in a shared DifferenceNodesCache. Both child lists are
 * first cut down to the nodes not reported as deleted or added, then compared index by index. In a
 * loop, the node whose index differs most is recorded. Modifications that were only empty-line
 * changes are then removed for it and one neighbour, and the destination list is rearranged to put
 * the node at its source index. mMovesCache carries the nodes already placed, so later
 * rearrangements can restore their slots.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class PositionMovesSearcher
    {
        /// <summary>
        /// Rebuilt for each search; each entry is a node already placed and the destination index
        /// it was given.
        /// </summary>
        private List<TreeNodeWithPosition> mMovesCache;
        private DifferenceNodesCache mDifferencesCache;

        internal PositionMovesSearcher(DifferenceNodesCache differencesCache)
        {
            mDifferencesCache = differencesCache;
        }

        internal void FindMoves(ICollection<TreeNode> deletedNodes,
            ICollection<TreeNode> addedNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            List<TreeNode> srcPossibleMoves = RemoveNodes(
                new List<TreeNode>(srcParentNode.Children),
                deletedNodes);

            List<TreeNode> dstPossibleMoves = RemoveNodes(
                new List<TreeNode>(dstParentNode.Children),
                addedNodes);

            FindMoves(
                srcParentNode,
                srcPossibleMoves,
                dstParentNode,
                dstPossibleMoves,
                textSettings,
                formatter);
        }

        void FindMoves(
            TreeNode srcNode,
            List<TreeNode> srcPossibleMoves,
            TreeNode dstNode,
            List<TreeNode> dstPossibleMoves,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // Matching is done by index, so lists of different length are not searched at all.
            if (srcPossibleMoves.Count != dstPossibleMoves.Count)
                return;

            mMovesCache = new List<TreeNodeWithPosition>();

            MovedMatch movedMatch = null;
            while ((movedMatch = FindMovedWithBiggestPositionChanged(
                srcNode, srcPossibleMoves,
                dstNode, dstPossibleMoves)) != null)
            {
                mDifferencesCache.AddMoved(
                    MovedType.PositionChanged,
                    dstPossibleMoves[movedMatch.DstPosition], dstNode,
                    srcPossibleMoves[movedMatch.SrcPosition], srcNode);

                RemovePositionMoveEmptyLinesModified(
                    srcPossibleMoves, dstPossibleMoves,
                    movedMatch, textSettings, formatter);

                // Afterwards the moved node sits at its source index, so it no longer counts as
                // out of place in the next search.
                ReorderPossibleMoves(dstPossibleMoves, movedMatch);
            }
        }

        /// <summary>
        /// Returns the pair of indices with the largest distance, or null when none is left.
        /// Example: source [A, B, C] and destination [B, C, A] give A at 0 and 2, a distance of 2,
        /// while B and C each move by 1. So (0, 2) is returned, and A is the node recorded as
        /// moved.
        /// </summary>
        MovedMatch FindMovedWithBiggestPositionChanged(
            TreeNode srcNode,
            List<TreeNode> srcPossibleMoves,
            TreeNode dstNode,
            List<TreeNode> dstPossibleMoves)
        {
            int movedSrcPosition = -1;
            int movedDstPosition = -1;
            int positionChanged = 0;

            for (int srcPosition = 0; srcPosition < srcPossibleMoves.Count; srcPosition++)
            {
                if (srcPossibleMoves[srcPosition].Declaration.Id ==
                    dstPossibleMoves[srcPosition].Declaration.Id)
                    continue;

                int foundPosition =
                    FindNodePosition(srcPossibleMoves[srcPosition], dstPossibleMoves);

                if (foundPosition == -1)
                    continue;

                int positionDiff =
                    System.Math.Abs(srcPosition - foundPosition);

                // Only a strictly larger distance replaces the current best, so on a tie the
                // earliest source index wins.
                if (positionDiff <= positionChanged)
                    continue;

                // An index difference in the filtered lists is skipped when
                // TreeOperations.GetPosition gives the same value for both nodes within their full
                // parents.
                if (TreeOperations.GetPosition(
                    srcNode, srcPossibleMoves[srcPosition]) ==
                    TreeOperations.GetPosition(dstNode, dstPossibleMoves[foundPosition]))
                    continue;

                movedSrcPosition = srcPosition;
                movedDstPosition = foundPosition;
                positionChanged = positionDiff;
            }

            if (positionChanged == 0)
                return null;

            return new MovedMatch(movedSrcPosition, movedDstPosition);
        }

        /// <summary>
        /// Applies the empty-line check to the moved pair, then to one neighbour; the neighbour
        /// step is skipped when there is none or it has no source counterpart.
        /// </summary>
        void RemovePositionMoveEmptyLinesModified(
            List<TreeNode> srcPossibleMoves,
            List<TreeNode> dstPossibleMoves,
            MovedMatch movedMatch,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            TreeNode dstMoved = dstPossibleMoves[movedMatch.DstPosition];
            TreeNode srcMoved = srcPossibleMoves[movedMatch.SrcPosition];

            RemovePositionMoveEmptyLinesModified(
                srcMoved, dstMoved, textSettings, formatter, mDifferencesCache);

            TreeNode dstPossibleAfectedNode =
                GetPossibleAfectedNode(movedMatch, dstPossibleMoves);

            if (dstPossibleAfectedNode == null)
                return;

            srcMoved = FindNode(dstPossibleAfectedNode, srcPossibleMoves);

            if (srcMoved == null)
                return;

            RemovePositionMoveEmptyLinesModified(
                srcMoved, dstPossibleAfectedNode, textSettings, formatter, mDifferencesCache);
        }

        static void RemovePositionMoveEmptyLinesModified(
            TreeNode srcMoved,
            TreeNode dstMoved,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            DifferenceNodesCache differencesCache)
        {
            // If the pair still differs once empty lines are ignored, the modification is real and
            // stays recorded.
            if (TreeNodeComparer.Modifies(
                srcMoved,
                dstMoved,
                textSettings,
                formatter,
                CompareOptions.IgnoreEmptyLines))
                return;

            differencesCache.RemoveModified(dstMoved);
        }

        /// <summary>
        /// Runs after the move is recorded and before the next search. Example: source [A, B, C],
        /// destination [B, C, A], match (0, 2). With no earlier moves, A is removed and inserted at
        /// index 0, giving [A, B, C], and (A, 0) is cached.
        /// </summary>
        void ReorderPossibleMoves(
            List<TreeNode> dstPossibleMoves,
            MovedMatch movedMatch)
        {
            TreeNode dstMovedNode = dstPossibleMoves[movedMatch.DstPosition];

            List<TreeNodeWithPosition> movesToIncreasePosition = new List<TreeNodeWithPosition>();
            List<TreeNodeWithPosition> movesToDecreasePosition = new List<TreeNodeWithPosition>();
            BuildMovesToFix(movedMatch, movesToIncreasePosition, movesToDecreasePosition);
            // Increases go before decreases and the moved node goes last, since each
            // remove-and-insert shifts the indices of the nodes between the old and new slots.
            FixPositions(dstPossibleMoves, movesToIncreasePosition);
            FixPositions(dstPossibleMoves, movesToDecreasePosition);

            FixPosition(dstPossibleMoves, dstMovedNode, movedMatch.SrcPosition);
            mMovesCache.Add(new TreeNodeWithPosition(dstMovedNode, movedMatch.SrcPosition));
        }

        /// <summary>
        /// Works out where each already placed node ends up after this move: one slot later when it
        /// is past the destination index, one slot earlier when it is past the source index, so
        /// both together cancel out. Example: (Y, 2) with match (0, 3) becomes (Y, 1) in the
        /// decrease list; (X, 4) with match (1, 3) stays at 4 and is skipped.
        /// </summary>
        void BuildMovesToFix(
            MovedMatch movedMatch,
            List<TreeNodeWithPosition> movesToIncreasePosition,
            List<TreeNodeWithPosition> movesToDecreasePosition)
        {
            foreach (TreeNodeWithPosition pathMove in mMovesCache)
            {
                int newPosition = pathMove.Position;

                bool dstIsBeforeMove = pathMove.Position > movedMatch.DstPosition;
                if (dstIsBeforeMove)
                    newPosition++;

                if (pathMove.Position > movedMatch.SrcPosition)
                    newPosition--;

                if (pathMove.Position == newPosition)
                    continue;

                if (dstIsBeforeMove)
                    movesToIncreasePosition.Add(new TreeNodeWithPosition(pathMove.Node, newPosition));
                else
                    movesToDecreasePosition.Add(new TreeNodeWithPosition(pathMove.Node, newPosition));
            }

            // Increases are applied from the highest position down, and decreases from the lowest
            // up.
            movesToIncreasePosition.Sort(new PositionComparer(true));
            movesToDecreasePosition.Sort(new PositionComparer(false));
        }

        int FindNodePosition(TreeNode nodeToFind, List<TreeNode> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Declaration.Id == nodeToFind.Declaration.Id)
                    return i;
            }

            return -1;
        }

        void FixPositions(List<TreeNode> dstPossibleMoves, List<TreeNodeWithPosition> movesToFix)
        {
            foreach (TreeNodeWithPosition fixMove in movesToFix)
            {
                FixPosition(dstPossibleMoves, fixMove.Node, fixMove.Position);
            }
        }

        /// <summary>
        /// List.Remove takes out the first equal node and Insert puts it at position, which must
        /// not exceed the list length after the removal.
        /// </summary>
        void FixPosition(List<TreeNode> dstPossibleMoves, TreeNode moved, int position)
        {
            dstPossibleMoves.Remove(moved);
            dstPossibleMoves.Insert(position, moved);
        }

        TreeNode FindNode(TreeNode nodeToFind, List<TreeNode> nodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Declaration.Id ==
                    nodeToFind.Declaration.Id)
                    return node;
            }
            return null;
        }

        /// <summary>
        /// A source index of 0 picks the first destination node. A move to the last destination
        /// index has no follower and gives null. Otherwise the node right after the destination
        /// index is taken, read before ReorderPossibleMoves runs.
        /// </summary>
        TreeNode GetPossibleAfectedNode(
            MovedMatch movedMatch,
            List<TreeNode> nodes)
        {
            if (movedMatch.SrcPosition == 0)
                return nodes[0];

            if (IsMovedToLastPosition(movedMatch.DstPosition, nodes.Count))
                return null;

            return nodes[movedMatch.DstPosition + 1];
        }

        bool IsMovedToLastPosition(int dstPosition, int nodesCount)
        {
            return dstPosition + 1 == nodesCount;
        }

        /// <summary>
        /// Changes and returns the given list; a null or empty removal set leaves it as it is.
        /// </summary>
        List<TreeNode> RemoveNodes(
            List<TreeNode> nodes, ICollection<TreeNode> nodesToRemove)
        {
            if (nodesToRemove == null || nodesToRemove.Count == 0)
                return nodes;

            foreach (TreeNode nodeToRemove in nodesToRemove)
            {
                nodes.Remove(nodeToRemove);
            }

            return nodes;
        }

        class MovedMatch
        {
            internal int SrcPosition { get; private set; }
            internal int DstPosition { get; private set; }

            internal MovedMatch(int srcPosition, int dstPosition)
            {
                SrcPosition = srcPosition;
                DstPosition = dstPosition;
            }
        }

        class TreeNodeWithPosition
        {
            internal TreeNode Node { get; private set; }
            internal int Position { get; private set; }

            internal TreeNodeWithPosition(TreeNode node, int position)
            {
                this.Node = node;
                this.Position = position;
            }
        }

        class PositionComparer : IComparer<TreeNodeWithPosition>
        {
            private bool mbAscendant;

            public PositionComparer(bool bAscendant)
            {
                mbAscendant = bAscendant;
            }

            /// <summary>
            /// When bAscendant is true, a greater position compares as smaller, so Sort puts
            /// greater positions first; false gives ascending order.
            /// </summary>
            public int Compare(TreeNodeWithPosition x, TreeNodeWithPosition y)
            {
                if (x.Position > y.Position)
                    return mbAscendant ? -1 : 1;
                else if (x.Position == y.Position)
                    return 0;

                return mbAscendant ? 1 : -1;
            }
        }
    }
}

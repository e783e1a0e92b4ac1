/*
 * Keeps only the newest level, as a plain array of nodes with no parent links. It can therefore
 * tell how far the search has gone and where two fronts meet, but it cannot rebuild the edit list.
 * Each AddLevel call replaces mLastLevelNodes and stores the level number in mLevel. Neighbour
 * choice, sliding and range checks come from DiffTreeBase.
 */
using System.Collections;

namespace Codice.CM.Client.Differences
{
    class DistanceTree : DiffTreeBase
    {
        internal DistanceTree(
            int startBaseIndex,
            int startCompareIndex,
            bool directSense,
            IDiffComparable baseFile,
            IDiffComparable compareFile) :
            base(
            startBaseIndex, startCompareIndex,
            directSense, baseFile, compareFile)
        {
        }

        /// <summary>
        /// Runs from the base constructor and resets the tree to level 0 with the root as its only
        /// node.
        /// </summary>
        protected internal override void SaveRoot(DifferenceTreeNode root)
        {
            mLevel = 0;
            mLastLevelNodes = new DifferenceTreeNode[]{ root };
        }

        /// <summary>
        /// Default entries are (0,0) nodes that IsEmpty does not recognise, so AddLevel must fill
        /// every slot.
        /// </summary>
        protected internal override IList CreateLevelNodesList(int level)
        {
            return new DifferenceTreeNode[level + 1];
        }

        protected internal override void CalculateNodeForDiagonal(
            DifferenceTreeNode kMinusNode,
            DifferenceTreeNode kPlusNode,
            int diagonal, int index,
            IList levelNodes)
        {
            levelNodes[index] = GetNodeForDiagonal(kMinusNode, kPlusNode, diagonal);
        }

        /// <summary>
        /// The same step as in DifferenceTree, without parent bookkeeping. Example in reverse
        /// sense: a plus neighbour at base 6 gives base 5, and on diagonal 2 that means compare 3
        /// before the slide.
        /// </summary>
        DifferenceTreeNode GetNodeForDiagonal(
            DifferenceTreeNode kMinusNode,
            DifferenceTreeNode kPlusNode,
            int diagonal)
        {
            if (kMinusNode.IsEmpty && kPlusNode.IsEmpty)
                return DifferenceTreeNode.Empty;

            int baseIndex;
            if (IsPlusPathTheMoreAvanced(kMinusNode, kPlusNode))
            {
                baseIndex = kPlusNode.BaseIndex;
                if (mSense == REVERSE)
                    baseIndex--;
            }
            else
            {
                baseIndex = kMinusNode.BaseIndex;
                if (mSense == DIRECT)
                    baseIndex++;
            }
            int compareIndex = baseIndex - diagonal;

            SearchLcs(ref baseIndex, ref compareIndex);

            DifferenceTreeNode node = new DifferenceTreeNode(
                baseIndex, compareIndex);

            bool bIsSolutionSheet;
            if (!IsValidNode(node, out bIsSolutionSheet))
                return DifferenceTreeNode.Empty;

            // The solution can be recorded while the level is still under construction.
            if (bIsSolutionSheet)
                mSolutionSheet = node;

            return node;
        }

        protected internal override DifferenceTreeNode GetLastLevelNode(int diagonal)
        {
            int index = GetIndex(mLevel, diagonal);

            if (index == NOT_FOUND)
                return DifferenceTreeNode.Empty;

            return mLastLevelNodes[index];
        }

        protected internal override DifferenceTreeNode GetLastLevelNodeByIndex(int index)
        {
            return mLastLevelNodes[index];
        }

        protected internal override int GetLastLevel()
        {
            return mLevel;
        }

        protected internal override bool IsLastLevelEmpty()
        {
            return mLastLevelNodes == null || mLastLevelNodes.Length == 0;
        }

        /// <summary>
        /// The previous array is replaced rather than kept, so only one level's nodes are held at a
        /// time.
        /// </summary>
        protected internal override void SaveLevelNodeList(int level, IList levelNodes)
        {
            mLevel = level;
            mLastLevelNodes = (DifferenceTreeNode[])levelNodes;
        }

        protected internal override DifferenceTreeNode GetSolutionSheet()
        {
            return mSolutionSheet;
        }

        /// <summary>
        /// An out-of-range diagonal stores the empty node, which replaces any earlier solution.
        /// </summary>
        protected internal override void SaveSolutionSheet(int diagonal)
        {
            mSolutionSheet = GetLastLevelNode(diagonal);
        }

        int mLevel;
        DifferenceTreeNode[] mLastLevelNodes;
        DifferenceTreeNode mSolutionSheet = DifferenceTreeNode.Empty;
    }
}

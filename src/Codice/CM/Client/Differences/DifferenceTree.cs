/*
 * Keeps every level of the search, and for each node the slot on the previous level that it grew
 * from, so the path to a solution can be read back as single-element additions and removals.
 * Archived levels live in mLevelNodes, where the list index is the level number. The newest level
 * stays in mLastLevelNodes until SaveLevelNodeList archives it as the next level arrives.
 * ObtainDifferences starts at the recorded solution node, follows the parent slots down to the
 * root and turns each step into an ItemDiff. DifferenceTreeNode and DifferenceTreeNodeWithParent
 * are the value types the trees store, with sentinel values marking empty slots and the root.
 */
using System;
using System.Collections;

namespace Codice.CM.Client.Differences
{
    class DifferenceTree : DiffTreeBase
    {
        /// <summary>
        /// C# runs this class's field initializers before the base constructor, so mLevelNodes and
        /// mSolutionSheet are ready when the base constructor calls SaveRoot and SaveSolutionSheet.
        /// </summary>
        internal DifferenceTree(
            int startBaseIndex,
            int startCompareIndex,
            bool directSense,
            IDiffComparable baseFile,
            IDiffComparable compareFile) :
            base(startBaseIndex, startCompareIndex, directSense,
                baseFile, compareFile)
        {
        }

        /// <summary>
        /// The root carries the no-parent marker ushort.MaxValue, which IsRoot tests to end the
        /// walk in ObtainDifferences.
        /// </summary>
        protected internal override void SaveRoot(DifferenceTreeNode root)
        {
            DifferenceTreeNodeWithParent rootWithParent = new DifferenceTreeNodeWithParent(
                root);
            mLastLevelNodes = new DifferenceTreeNodeWithParent[]{ rootWithParent };
        }

        /// <summary>
        /// Slots start as default structs, which count as neither empty nor root, so AddLevel must
        /// fill each one.
        /// </summary>
        protected internal override IList CreateLevelNodesList(int level)
        {
            return new DifferenceTreeNodeWithParent[level + 1];
        }

        protected internal override void CalculateNodeForDiagonal(
            DifferenceTreeNode kMinusNode,
            DifferenceTreeNode kPlusNode,
            int diagonal, int index,
            IList levelNodes)
        {
            levelNodes[index] = GetNodeForDiagonal(kMinusNode, kPlusNode, diagonal, index);
        }

        /// <summary>
        /// Extends the chosen neighbour by one edit step, slides along equal elements and records
        /// the parent slot: index for the plus neighbour, index - 1 for the minus one. In direct
        /// sense a step from minus raises BaseIndex (a removal), while a step from plus keeps
        /// BaseIndex and raises CompareIndex (an addition). In reverse sense a step from plus
        /// lowers BaseIndex.
        /// </summary>
        DifferenceTreeNodeWithParent GetNodeForDiagonal(
            DifferenceTreeNode kMinusNode,
            DifferenceTreeNode kPlusNode,
            int diagonal, int index)
        {
            if (kMinusNode.IsEmpty && kPlusNode.IsEmpty)
                return DifferenceTreeNodeWithParent.Empty;

            int baseIndex, parentIndex;
            if (IsPlusPathTheMoreAvanced(kMinusNode, kPlusNode))
            {
                baseIndex = kPlusNode.BaseIndex;
                if (mSense == REVERSE)
                    baseIndex--;

                parentIndex = index;
            }
            else
            {
                baseIndex = kMinusNode.BaseIndex;
                if (mSense == DIRECT)
                    baseIndex++;

                parentIndex = index - 1;
            }
            // CompareIndex follows from the target diagonal. Example in direct sense: a minus
            // neighbour at base 3 gives base 4, and on diagonal 1 that means compare 3 before the
            // slide.
            int compareIndex = baseIndex - diagonal;

            SearchLcs(ref baseIndex, ref compareIndex);

            DifferenceTreeNodeWithParent node = new DifferenceTreeNodeWithParent(
                (ushort) parentIndex, baseIndex, compareIndex);

            bool bIsSolutionSheet;
            // Nodes pushed out of range become empty slots, which the next level treats as a
            // missing neighbour.
            if (!IsValidNode(node.Node, out bIsSolutionSheet))
                return DifferenceTreeNodeWithParent.Empty;

            // The solution is recorded while the level is still being built, before
            // SaveLevelNodeList makes that level the last one.
            if (bIsSolutionSheet)
                mSolutionSheet = node;

            return node;
        }

        /// <summary>
        /// Throws when no solution is recorded. The walk starts counting from GetLastLevel, so the
        /// solution node must belong to the last level. Each pass moves one level down and adds one
        /// ItemDiff, and a solution that is the root yields an empty collection.
        /// </summary>
        internal DiffCollection ObtainDifferences()
        {
            if (mSolutionSheet.IsEmpty)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.DiffNotSolutionFound));

            DifferenceTreeNodeWithParent node = mSolutionSheet;
            DiffCollection diffs = new DiffCollection();
            int nodeLevel = GetLastLevel();

            DifferenceTreeNodeWithParent parentNode;
            while (!node.IsRoot)
            {
                parentNode = GetParent(nodeLevel, node);

                if (parentNode.IsEmpty)
                    throw new Exception(DifferencesLocalization.GetString(
                        DifferencesLocalization.Name.DiffNotSolutionFound));

                if (IsAddDifference(parentNode, node))
                    InsertAddDifference(parentNode, ref diffs);
                else
                    InsertRemoveDifference(parentNode, ref diffs);

                node = parentNode;
                nodeLevel--;
            }

            // The walk runs from the solution back to the root. In direct sense that visits the
            // last edit first, so the order is reversed. In reverse sense the tree grew from the
            // end backwards, so the walk already runs front to back.
            if (mSense == DIRECT)
                diffs.InvertedOrder();

            return diffs;
        }

        /// <summary>
        /// mLevelNodes[k] holds level k, so the parent of a node on level L is mLevelNodes[L -
        /// 1][ParentIndex]. A level above Count gives the empty node, which ObtainDifferences
        /// reports as no solution.
        /// </summary>
        DifferenceTreeNodeWithParent GetParent(int nodeLevel, DifferenceTreeNodeWithParent node)
        {
            if (nodeLevel < 0 || nodeLevel > mLevelNodes.Count)
                return DifferenceTreeNodeWithParent.Empty;

            DifferenceTreeNodeWithParent[] prevLevel = (DifferenceTreeNodeWithParent[])
                mLevelNodes[nodeLevel - 1];

            return prevLevel[node.ParentIndex];
        }

        bool IsAddDifference(
            DifferenceTreeNodeWithParent parentNode,
            DifferenceTreeNodeWithParent currentNode)
        {
            // Slides keep a node on its diagonal, so the change in offset reflects only the single
            // edit step. Example in direct sense: parent (2,4) has offset -2. A child at (5,6) has
            // offset -1, which is a removal, while a child at (4,7) has offset -3, which is an
            // addition.
            int parentOffset = parentNode.BaseIndex - parentNode.CompareIndex;
            int currentOffset = currentNode.BaseIndex - currentNode.CompareIndex;

            // An offset rising by one (falling by one in reverse sense) is a step along base only,
            // so it is a removal; any other change is an addition.
            int removalOffset = (mSense == DIRECT) ? parentOffset + 1 : parentOffset - 1;
            if (currentOffset == removalOffset)
                return false;

            return true;
        }

        /// <summary>
        /// Records the compare element consumed by the step out of parentNode, at a position one
        /// above its zero-based index. In direct sense that element is compare[CompareIndex + 1];
        /// in reverse sense it is compare[CompareIndex]. The base position is BaseIndex + 1 in both
        /// senses. Example in direct sense: parent (2,4) adds compare element 5, with base position
        /// 3 and compare position 6.
        /// </summary>
        void InsertAddDifference(
            DifferenceTreeNodeWithParent parentNode,
            ref DiffCollection differences)
        {
            if (mSense == DIRECT)
            {
                differences.Add(new ItemDiff(
                    parentNode.BaseIndex + 1,
                    parentNode.CompareIndex + 2,
                    mCompareFile.GetElement(parentNode.CompareIndex + 1)));
                return;
            }

            differences.Add(new ItemDiff(
                parentNode.BaseIndex + 1,
                parentNode.CompareIndex + 1,
                mCompareFile.GetElement(parentNode.CompareIndex)));
        }

        /// <summary>
        /// Records the removed base element at one above its index: base[BaseIndex + 1] at
        /// BaseIndex + 2 in direct sense, and base[BaseIndex] at BaseIndex + 1 in reverse sense.
        /// Example in direct sense: parent BaseIndex 2 removes base element 3 at position 4.
        /// </summary>
        void InsertRemoveDifference(
            DifferenceTreeNodeWithParent parentNode,
            ref DiffCollection differences)
        {
            if (mSense == DIRECT)
            {
                differences.Add(new ItemDiff(
                    parentNode.BaseIndex + 2,
                    mBaseFile.GetElement(parentNode.BaseIndex + 1)));
                return;
            }

            differences.Add(new ItemDiff(
                parentNode.BaseIndex + 1,
                mBaseFile.GetElement(parentNode.BaseIndex)));
        }

        protected internal override DifferenceTreeNode GetLastLevelNode(int diagonal)
        {
            int index = GetIndex(GetLastLevel(), diagonal);

            if (index == NOT_FOUND)
                return DifferenceTreeNode.Empty;

            return GetLastLevelNodeByIndex(index);
        }

        protected internal override DifferenceTreeNode GetLastLevelNodeByIndex(int index)
        {
            return mLastLevelNodes[index].Node;
        }

        /// <summary>
        /// Equals the number of archived arrays, since one is archived per added level, and is 0
        /// right after construction.
        /// </summary>
        protected internal override int GetLastLevel()
        {
            return mLevelNodes.Count;
        }

        protected internal override bool IsLastLevelEmpty()
        {
            return mLastLevelNodes == null || mLastLevelNodes.Length == 0;
        }

        /// <summary>
        /// Archiving the current last level before replacing it is what keeps mLevelNodes[k] equal
        /// to level k.
        /// </summary>
        protected internal override void SaveLevelNodeList(int level, IList levelNodes)
        {
            mLevelNodes.Add(mLastLevelNodes);
            mLastLevelNodes = (DifferenceTreeNodeWithParent[])levelNodes;
        }

        protected internal override DifferenceTreeNode GetSolutionSheet()
        {
            if (mSolutionSheet.IsEmpty)
                return DifferenceTreeNode.Empty;

            return mSolutionSheet.Node;
        }

        /// <summary>
        /// Keeps the full node with its parent slot so ObtainDifferences can walk from it. A
        /// diagonal outside the last level leaves the earlier value in place.
        /// </summary>
        protected internal override void SaveSolutionSheet(int diagonal)
        {
            int index = GetIndex(GetLastLevel(), diagonal);

            if (index == NOT_FOUND)
                return;

            mSolutionSheet = mLastLevelNodes[index];
        }

        DifferenceTreeNodeWithParent[] mLastLevelNodes;

        ArrayList mLevelNodes = new ArrayList();
        DifferenceTreeNodeWithParent mSolutionSheet = DifferenceTreeNodeWithParent.Empty;
    }

    /// <summary>
    /// A point in the edit graph given as a pair of indexes. Empty is the sentinel (int.MinValue,
    /// int.MinValue); a default-constructed node is (0,0) and does not count as empty.
    /// </summary>
    struct DifferenceTreeNode
    {
        internal static readonly DifferenceTreeNode Empty;

        static DifferenceTreeNode()
        {
            Empty = new DifferenceTreeNode(int.MinValue, int.MinValue);
        }

        internal int BaseIndex { get { return mBaseIndex; } }
        internal int CompareIndex { get { return mCompareIndex; } }

        internal bool IsEmpty
        {
            get
            {
                return mBaseIndex == int.MinValue && mCompareIndex == int.MinValue;
            }
        }

        internal DifferenceTreeNode(int baseIndex, int compareIndex)
        {
            mBaseIndex = baseIndex;
            mCompareIndex = compareIndex;
        }

        int mBaseIndex;
        int mCompareIndex;
    }

    /// <summary>
    /// Pairs a node with its parent's slot on the previous level. A ParentIndex of 65535 means no
    /// parent: together with an empty node it is the Empty sentinel, and with a real node it marks
    /// the root. Only parent slots below 65535 can be told apart from that marker.
    /// </summary>
    struct DifferenceTreeNodeWithParent
    {
        internal static readonly DifferenceTreeNodeWithParent Empty;

        static DifferenceTreeNodeWithParent()
        {
            Empty = new DifferenceTreeNodeWithParent(ushort.MaxValue, DifferenceTreeNode.Empty);
        }

        internal ushort ParentIndex { get { return mParentIndex; } }
        internal int BaseIndex { get { return mNode.BaseIndex; } }
        internal int CompareIndex { get { return mNode.CompareIndex; } }

        internal DifferenceTreeNode Node { get { return mNode; } }

        internal bool IsEmpty { get { return mNode.IsEmpty && mParentIndex == 65535; } }
        internal bool IsRoot { get { return mParentIndex == ushort.MaxValue && !mNode.IsEmpty; } }

        internal DifferenceTreeNodeWithParent(
            ushort parentIndex,
            int baseIndex,
            int compareIndex)
        {
            mNode = new DifferenceTreeNode(baseIndex, compareIndex);
            mParentIndex = parentIndex;
        }

        internal DifferenceTreeNodeWithParent(ushort parentIndex, DifferenceTreeNode node)
        {
            mNode = node;
            mParentIndex = parentIndex;
        }

        internal DifferenceTreeNodeWithParent(DifferenceTreeNode node)
        {
            mNode = node;
            mParentIndex = ushort.MaxValue;
        }

        ushort mParentIndex;
        DifferenceTreeNode mNode;
    }
}

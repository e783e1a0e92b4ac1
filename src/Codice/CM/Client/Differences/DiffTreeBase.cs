/*
 * Grows a search over the edit graph of two element sequences one level at a time. Level D holds,
 * for each diagonal it can reach, the furthest point reached with D single-element edits. The
 * constructor slides the start point along equal elements and takes the diagonal of the resulting
 * root as the displacement that all later diagonals are measured from. AddLevel then builds each
 * new level from the two neighbours on the previous one. A tree runs in direct sense (toward the
 * ends of the sequences) or in reverse sense (toward their starts). SearchCoincidence lets one
 * tree of each sense find the diagonal where their fronts meet and record it as the solution sheet
 * in both trees, while subclasses decide how levels and the solution are stored.
 */
using System;
using System.Collections;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// A diagonal is BaseIndex minus CompareIndex. A slide along equal elements keeps a node on its
    /// diagonal, while each edit step moves it to the diagonal one above or one below.
    /// </summary>
    abstract class DiffTreeBase
    {
        internal int DiagonalDisplacement { get { return mDiagonalDisplacement; } }
        /// <summary>
        /// Returns the node the subclass has recorded as the solution, or an empty node while none
        /// is recorded.
        /// </summary>
        internal DifferenceTreeNode SolutionSheet { get { return GetSolutionSheet(); } }

        /// <summary>
        /// Throws before any field is set if either sequence is null. The start indexes are slid
        /// before the root is built, so the root sits after the run of equal elements. Example in
        /// direct sense: base a,b,c and compare a,b,d starting at (-1,-1) slide to (1,1), which
        /// gives displacement 0.
        /// </summary>
        protected internal DiffTreeBase(
            int startBaseIndex,
            int startCompareIndex,
            bool directSense,
            IDiffComparable baseFile,
            IDiffComparable compareFile)
        {
            if (baseFile == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullBaseFile));

            if (compareFile == null)
                throw new Exception(DifferencesLocalization.GetString(
                    DifferencesLocalization.Name.NullCompareFile));

            mBaseFile = baseFile;
            mCompareFile = compareFile;

            if (directSense)
            {
                // mSense is set before the slide because SearchLcsDirect reads elements at index
                // plus mSense, and every later step branches on it.
                mSense = DIRECT;
                SearchLcsDirect(ref startBaseIndex, ref startCompareIndex);
            }
            else
            {
                mSense = REVERSE;
                SearchLcsReverse(ref startBaseIndex, ref startCompareIndex);
            }

            // Level 0 is the single diagonal mDiagonalDisplacement, and GetIndex subtracts this
            // value from every diagonal it is given.
            mDiagonalDisplacement = startBaseIndex - startCompareIndex;

            DifferenceTreeNode rootNode = new DifferenceTreeNode(
                startBaseIndex, startCompareIndex);

            bool bIsSolutionSheet;
            // Only the solution flag is read from this call.
            IsValidNode(rootNode, out bIsSolutionSheet);

            // SaveRoot comes before SaveSolutionSheet because the subclasses look the solution up
            // among the last-level nodes that SaveRoot creates.
            SaveRoot(rootNode);

            // If the slide already reached the end condition, the root itself is the solution
            // before any level is added.
            if (bIsSolutionSheet)
                SaveSolutionSheet(mDiagonalDisplacement);
        }

        protected internal abstract void SaveRoot(DifferenceTreeNode root);

        /// <summary>
        /// Maps an absolute diagonal to its slot in a level array. Level L covers the relative
        /// diagonals -L, -L+2, ..., L in slots 0..L. Example: with displacement 2 and level 3,
        /// diagonal 3 is relative 1 and goes to slot (1+3)/2 = 2, while diagonal 6 is relative 4,
        /// beyond 3, so the result is NOT_FOUND.
        /// </summary>
        protected internal int GetIndex(int level, int diagonal)
        {
            diagonal = diagonal - mDiagonalDisplacement;

            if (diagonal < -level || diagonal > level)
                return NOT_FOUND;

            return (diagonal + level) / 2;
        }

        protected internal abstract DifferenceTreeNode GetLastLevelNode(int diagonal);
        protected internal abstract DifferenceTreeNode GetLastLevelNodeByIndex(int index);
        protected internal abstract int GetLastLevel();

        /// <summary>
        /// With last level 3 and displacement 2, the range reported by these two methods is -1 to
        /// 5.
        /// </summary>
        protected internal int GetMinDiagonal()
        {
            return -GetLastLevel() + mDiagonalDisplacement;
        }

        protected internal int GetMaxDiagonal()
        {
            return GetLastLevel() + mDiagonalDisplacement;
        }

        protected internal abstract bool IsLastLevelEmpty();

        /// <summary>
        /// Builds level D from level D-1, which must be the current last level and hold D nodes.
        /// The new list gets D+1 nodes on relative diagonals -D..D in steps of two. New slot i lies
        /// between previous slot i-1, one diagonal lower (kMinus), and previous slot i, one
        /// diagonal higher (kPlus).
        /// </summary>
        internal void AddLevel(int D)
        {
            IList levelNodes = CreateLevelNodesList(D);

            // The lowest diagonal has no lower neighbour, so it can only extend previous slot 0.
            DifferenceTreeNode kMinusNode = DifferenceTreeNode.Empty;
            DifferenceTreeNode kPlusNode = GetLastLevelNodeByIndex(0);
            int diagonal = -D + mDiagonalDisplacement;

            CalculateNodeForDiagonal(kMinusNode, kPlusNode, diagonal, 0, levelNodes);

            // Inner slots 1..D-1 shift the neighbour pair up one slot each pass, reusing the last
            // kPlus as the new kMinus.
            for (int index = 1; index < D; index++)
            {
                kMinusNode = kPlusNode;
                kPlusNode = GetLastLevelNodeByIndex(index);

                diagonal = diagonal + 2;

                CalculateNodeForDiagonal(kMinusNode, kPlusNode, diagonal, index, levelNodes);
            }

            // The highest diagonal has only a lower neighbour, the previous level's last slot,
            // D-1.
            kMinusNode = kPlusNode;
            kPlusNode = DifferenceTreeNode.Empty;

            CalculateNodeForDiagonal(kMinusNode, kPlusNode, diagonal + 2, D, levelNodes);

            // Slots 0..D have all been filled at this point, so no default-valued entry reaches
            // the subclass.
            SaveLevelNodeList(D, levelNodes);
        }

        protected internal abstract IList CreateLevelNodesList(int level);

        protected internal abstract void CalculateNodeForDiagonal(
            DifferenceTreeNode kMinusNode,
            DifferenceTreeNode kPlusNode,
            int diagonal, int index,
            IList levelNodes);

        /// <summary>
        /// Picks which neighbour the new node extends. The plus neighbour wins when it is the only
        /// one present, or when it has gone further along base. In direct sense that means a
        /// strictly larger BaseIndex; in reverse sense, where progress runs toward lower indexes,
        /// it means a smaller or equal one. Example in direct sense: minus at base 4 and plus at
        /// base 5 picks plus, while 5 and 5 picks minus.
        /// </summary>
        protected internal bool IsPlusPathTheMoreAvanced(
            DifferenceTreeNode kMinusNode,
            DifferenceTreeNode kPlusNode)
        {
            if (kPlusNode.IsEmpty)
                return false;

            if (kMinusNode.IsEmpty)
                return true;

            if (mSense == DIRECT)
            {
                if (kMinusNode.BaseIndex < kPlusNode.BaseIndex)
                    return true;
            }
            else
            {
                if (kMinusNode.BaseIndex >= kPlusNode.BaseIndex)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects nodes that stepped past the sequences and flags the end condition. In direct
        /// sense the indexes name the last element consumed, so valid values stay below NumElements
        /// and the end is both at NumElements-1. In reverse sense they name the next element to
        /// examine, so valid values are at least -1 and the end is both at -1.
        /// </summary>
        protected internal bool IsValidNode(DifferenceTreeNode node, out bool bIsSolutionSheet)
        {
            bIsSolutionSheet = false;

            if (mSense == DIRECT)
            {
                if (node.CompareIndex >= mCompareFile.NumElements ||
                    node.BaseIndex >= mBaseFile.NumElements)
                    return false;

                if (node.CompareIndex == mCompareFile.NumElements - 1 &&
                    node.BaseIndex == mBaseFile.NumElements - 1)
                    bIsSolutionSheet = true;
            }
            else
            {
                if (node.CompareIndex < REVERSE_START_SEARCHING ||
                    node.BaseIndex < REVERSE_START_SEARCHING)
                    return false;

                if (node.CompareIndex == REVERSE_START_SEARCHING &&
                    node.BaseIndex == REVERSE_START_SEARCHING)
                    bIsSolutionSheet = true;
            }

            return true;
        }

        protected internal void SearchLcs(ref int baseIndex, ref int compareIndex)
        {
            if (mSense == DIRECT)
            {
                SearchLcsDirect(ref baseIndex, ref compareIndex);
                return;
            }

            SearchLcsReverse(ref baseIndex, ref compareIndex);
        }

        /// <summary>
        /// Moves both indexes up while the next elements (index + 1, since mSense is 1) are equal,
        /// stopping before either would reach NumElements. Example: base x,y,z and compare x,y from
        /// (-1,-1) reach (1,1) and stop, because compare has no element 2.
        /// </summary>
        void SearchLcsDirect(ref int baseIndex, ref int compareIndex)
        {
            bool stop = false;
            do
            {
                if (baseIndex + 1 >= mBaseFile.NumElements ||
                    compareIndex + 1 >= mCompareFile.NumElements)
                    break;

                if (mBaseFile.GetElement(baseIndex + mSense).Equals(
                    mCompareFile.GetElement(compareIndex + mSense)))
                {
                    baseIndex = baseIndex + 1;
                    compareIndex = compareIndex + 1;
                }
                else
                    stop = true;
            } while (!stop);
        }

        /// <summary>
        /// Moves both indexes down while the elements at the current indexes are equal, stopping
        /// once either goes below 0. The lowest index it can reach is therefore -1. Example: base
        /// a,b and compare a,b from (1,1) end at (-1,-1).
        /// </summary>
        void SearchLcsReverse(ref int baseIndex, ref int compareIndex)
        {
            bool stop = false;
            do
            {
                if (baseIndex < 0 ||
                    compareIndex < 0)
                    break;

                if (mBaseFile.GetElement(baseIndex).Equals(
                    mCompareFile.GetElement(compareIndex)))
                {
                    baseIndex = baseIndex - 1;
                    compareIndex = compareIndex - 1;
                }
                else
                    stop = true;
            } while (!stop);
        }

        /// <summary>
        /// Tests whether this tree's last level has met the other tree's last level. It walks this
        /// tree's diagonals from lowest to highest in steps of two and asks the other tree for its
        /// node on each one. At the first pair whose BaseIndex values have crossed, it records that
        /// diagonal as the solution sheet in both trees and returns true.
        /// </summary>
        internal bool SearchCoincidence(DiffTreeBase tree)
        {
            if (IsLastLevelEmpty() || tree.IsLastLevelEmpty())
                return false;

            // Trees whose diagonal ranges do not intersect share no diagonal, so the scan is
            // skipped.
            if (!AreDiagonalsOverlaped(tree))
                return false;

            int lastLevel = GetLastLevel();
            int diagonal = GetMinDiagonal();

            for (int index = 0; index <= lastLevel; index++)
            {
                DifferenceTreeNode reverseNode = tree.GetLastLevelNode(diagonal);
                // The diagonal advances before the empty checks so that continue keeps it in step
                // with index, which is why the matched diagonal is diagonal - 2.
                diagonal = diagonal + 2;

                if (reverseNode.IsEmpty)
                    continue;

                DifferenceTreeNode node = GetLastLevelNodeByIndex(index);

                if (node.IsEmpty)
                    continue;

                if (PathOverlaps(node, reverseNode))
                {
                    SaveSolutionSheet(diagonal - 2);
                    tree.SaveSolutionSheet(diagonal - 2);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Interval test on the [min, max] diagonal ranges, where touching ends count as overlap.
        /// Example: -1..5 and 5..9 overlap, while -1..5 and 6..9 do not.
        /// </summary>
        protected internal bool AreDiagonalsOverlaped(DiffTreeBase tree)
        {
            int currMaxDiagonal = GetMaxDiagonal();
            int compareMinDiagonal = tree.GetMinDiagonal();

            if (currMaxDiagonal < compareMinDiagonal)
                return false;

            int currMinDiagonal = GetMinDiagonal();
            int compareMaxDiagonal = tree.GetMaxDiagonal();

            if (currMinDiagonal > compareMaxDiagonal)
                return false;

            return true;
        }

        /// <summary>
        /// On a shared diagonal, a direct-sense node at or past the reverse node's BaseIndex means
        /// the two fronts have met or crossed.
        /// </summary>
        bool PathOverlaps(DifferenceTreeNode node, DifferenceTreeNode compareNode)
        {
            if (mSense == DIRECT)
            { // Search coincidence at the next collision
                if (node.BaseIndex >= compareNode.BaseIndex)
                    return true;
            }
            else
            { // Search coincidence at the opposite collision
                if (node.BaseIndex <= compareNode.BaseIndex)
                    return true;
            }
            return false;
        }

        protected internal abstract void SaveLevelNodeList(int level, IList levelNodes);
        protected internal abstract DifferenceTreeNode GetSolutionSheet();
        protected internal abstract void SaveSolutionSheet(int diagonal);

        /// <summary>
        /// mSense holds DIRECT or REVERSE and is also the step added to the indexes in
        /// SearchLcsDirect. REVERSE_START_SEARCHING is the index a reverse-sense node holds once
        /// every element before it is consumed.
        /// </summary>
        protected internal const sbyte DIRECT = 1;
        protected internal const sbyte REVERSE = -1;
        protected internal const int NOT_FOUND = -1;
        protected internal const int REVERSE_START_SEARCHING = -1;

        protected internal sbyte mSense;
        /// <summary>
        /// The root's diagonal. It is set once in the constructor and shifts every diagonal used by
        /// GetIndex, GetMinDiagonal and GetMaxDiagonal.
        /// </summary>
        protected internal int mDiagonalDisplacement;
        protected internal IDiffComparable mBaseFile;
        protected internal IDiffComparable mCompareFile;
    }
}

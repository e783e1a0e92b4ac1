/*
 * Lists the moves between a base tree and a given tree that lie under a folder item. The moves
 * come from one DiffTree run, cached until Invalidate clears the whole result or
 * InvalidateUnderItem removes part of it. Each query keeps only the moves under the item and then
 * drops any move nested inside another moved directory.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal class MovedNodeFinder
    {
        internal MovedNodeFinder(TreeNode baseTree)
        {
            mBaseTree = baseTree;
        }

        internal List<DiffMoved> GetMovedNodesUnderItem(
                TreeNode tree, object itemId, TreeNodeFinder nodeFinder)
        {
            // The cache is filled from the tree given in the first call after invalidation; later
            // calls with a different tree reuse that result.
            return FilterMovedUnderPath(
                GetMoved(tree), itemId, nodeFinder);
        }

        internal void Invalidate()
        {
            mMoved = null;
        }

        internal void InvalidateUnderItem(object itemId, TreeNodeFinder nodeFinder)
        {
            if (mMoved == null)
                return;

            // Walking backwards lets RemoveAt drop entries without skipping the entry that
            // follows.
            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                Difference diff = mMoved[i] as Difference;
                if (!nodeFinder.IsItemUnderFolder(diff.ItemId, itemId))
                    continue;

                mMoved.RemoveAt(i);
            }
        }

        List<DiffMoved> FilterMovedUnderPath(
            DifferenceArray moved, object itemId, TreeNodeFinder nodeFinder)
        {
            List<DiffMoved> filteredMoved = new List<DiffMoved>();

            if (moved == null)
                return filteredMoved;

            if (moved.Count == 0)
                return filteredMoved;

            foreach (DiffMoved mv in moved)
            {
                if (!nodeFinder.IsItemUnderFolder(mv.ItemId, itemId))
                    continue;

                filteredMoved.Add(mv);
            }

            // Example: if folder A moved and file A/f also moved, only the move of A is kept,
            // since f travels with it.
            FilterMovesUnderMove(filteredMoved, nodeFinder);
            return filteredMoved;
        }

        void FilterMovesUnderMove(List<DiffMoved> moved, TreeNodeFinder nodeFinder)
        {
            if (moved == null)
                return;

            if (moved.Count == 0)
                return;

            for (int i = moved.Count - 1; i >= 0; i--)
            {
                if (!IsMoveUnderAMove(moved[i], moved, nodeFinder))
                    continue;

                moved.RemoveAt(i);
            }
        }

        bool IsMoveUnderAMove(DiffMoved mv, List<DiffMoved> moved, TreeNodeFinder nodeFinder)
        {
            foreach (DiffMoved otherMove in moved)
            {
                // Only directory moves can contain other moves, so file moves are skipped as
                // containers.
                if (!otherMove.IsDirectory)
                    continue;

                if (nodeFinder.IsItemUnderFolder(mv.ItemId, otherMove.ItemId))
                    return true;
            }

            return false;
        }

        DifferenceArray GetMoved(TreeNode tree)
        {
            if (mMoved == null)
            {
                DiffTree diff = new DiffTree();
                diff.Diff(mBaseTree, tree);
                mMoved = diff.GetMoved();
            }

            return mMoved;
        }

        DifferenceArray mMoved;
        TreeNode mBaseTree;
    }
}

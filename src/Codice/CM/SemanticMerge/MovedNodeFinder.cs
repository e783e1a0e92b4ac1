/*
 * Lists nodes moved in a tree relative to a base tree, caching the diff's moves until told to drop
 * them. Callers ask for moves under a given node, then invalidate fully after any move or only
 * below a deleted node, keeping the cache in step with their edits.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.Utils;
using Codice.Client.Common;


namespace Codice.CM.SemanticMerge
{
    class MovedNodeFinder
    {
        internal MovedNodeFinder(Tree.TreeNode baseTree,
            ManualMatches manualMatches,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mBaseTree = baseTree;
            mManualMatches = manualMatches;
            mTextSettings = textSettings;
            mFormatter = formatter;
        }

        /// <summary>
        /// Filtering reads the cached moves, so the tree argument is only diffed when the cache is
        /// empty; a tree changed since then must be reported through Invalidate first.
        /// </summary>
        internal List<DiffMoved> GetMovedNodesUnderNode(
            Tree.TreeNode tree,
            long parentId,
            TreeNodeFinder nodeFinder)
        {
            return FilterMovedUnderPath(GetMoved(tree), parentId, nodeFinder);
        }

        internal void Invalidate()
        {
            mMoved = null;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip the element after each removal. An
        /// unfilled cache needs no trimming.
        /// </summary>
        internal void InvalidateUnderNode(long declarationId, TreeNodeFinder nodeFinder)
        {
            if (mMoved == null)
                return;

            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                Difference mov = mMoved[i];

                if (!nodeFinder.IsNodeUnderFolder(
                        mov.Declaration.Id,
                        declarationId))
                    continue;

                mMoved.RemoveAt(i);
            }
        }

        /// <summary>
        /// Keeps moves of nodes under parentId, then removes any lying under another moved
        /// container in the same list, so only the outermost moves remain.
        /// </summary>
        List<DiffMoved> FilterMovedUnderPath(
            List<Difference> moved,
            long parentId,
            TreeNodeFinder nodeFinder)
        {
            List<DiffMoved> ret = new List<DiffMoved>();

            if (moved == null || moved.Count == 0)
                return ret;

            foreach (DiffMoved mov in moved)
            {
                if (!nodeFinder.IsNodeUnderFolder(mov.Declaration.Id, parentId))
                    continue;

                ret.Add(mov);
            }

            FilterMovesUnderMove(ret, nodeFinder);

            return ret;
        }

        void FilterMovesUnderMove(
            List<DiffMoved> moved,
            TreeNodeFinder nodeFinder)
        {
            if (moved == null || moved.Count == 0)
                return;

            // Backward loop: removals shrink the list, and later checks compare only against moves
            // still in it.
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                if (!IsMoveUnderAMove(moved[i], moved, nodeFinder))
                    continue;

                moved.RemoveAt(i);
            }
        }

        bool IsMoveUnderAMove(
            DiffMoved mv,
            List<DiffMoved> moved,
            TreeNodeFinder nodeFinder)
        {
            foreach (DiffMoved otherMv in moved)
            {
                if (!Tree.ContainerDeclaration.IsContainer(otherMv.Declaration))
                    continue;

                if (nodeFinder.IsNodeUnderFolder(mv.Declaration.Id, otherMv.Declaration.Id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first call diffs the base against the given tree with the stored settings and keeps
        /// only the Moved list. Later calls return that same list until Invalidate clears it.
        /// </summary>
        List<Difference> GetMoved(Tree.TreeNode tree)
        {
            if (mMoved != null)
                return mMoved;

            DiffTree diffTree = new DiffTree(mBaseTree, tree, mTextSettings, mFormatter, mManualMatches);
            diffTree.Diff();

            mMoved = diffTree.Differences.Moved;

            return mMoved;
        }

        Tree.TreeNode mBaseTree;
        List<Difference> mMoved;

        ManualMatches mManualMatches;
        readonly TextComparer.Settings mTextSettings;
        readonly IFormatter mFormatter;
    }
}

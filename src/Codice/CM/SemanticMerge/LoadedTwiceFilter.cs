/*
 * Returns a copy of a restored tree without the subtrees whose root id the finder already
 * contains, so that a node found elsewhere is not loaded a second time. A root that is not a
 * container is returned unchanged. Otherwise the original tree is walked, and the removals are
 * made on the copy.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class LoadedTwiceFilter
    {
        internal LoadedTwiceFilter(TreeNodeFinder finder)
        {
            mTreeNodeFinder = finder;
            mTreeOperations = new TreeOperations();
        }

        internal TreeNode GetFilteredTree(TreeNode restoredTree)
        {
            if (!ContainerDeclaration.IsContainer(restoredTree.Declaration))
                return restoredTree;

            TreeNode result = TreeOperations.Clone(restoredTree);

            FilterLoadedTwice(restoredTree, result);

            return result;
        }

        void FilterLoadedTwice(TreeNode restoredNode, TreeNode filteredTree)
        {
            // A matched node is removed from the copy together with its subtree. Its parent is
            // looked up in the copy, and its children are not visited.
            if (mTreeNodeFinder.ContainsNode(restoredNode.Declaration.Id))
            {
                TreeNode parentNode = TreeNodeFinder.FindParent(restoredNode.Declaration.Id, filteredTree);
                mTreeOperations.RemoveNode(restoredNode.Declaration.Id, parentNode.Declaration.Id, filteredTree);
                return;
            }

            if (!restoredNode.HasChildren)
                return;

            foreach (TreeNode child in restoredNode.Children)
                FilterLoadedTwice(child, filteredTree);
        }

        TreeNodeFinder mTreeNodeFinder;
        TreeOperations mTreeOperations;
    }
}

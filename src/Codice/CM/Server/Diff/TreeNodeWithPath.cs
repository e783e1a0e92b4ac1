/*
 * Pairs a tree node with its diff path and the item id of its parent directory, which is -1 for a
 * root.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    class TreeNodeWithPath
    {
        public string Path;
        public TreeNode Node;
        public long ParentItemId;

        internal TreeNodeWithPath(
            string path, long parentItemId, TreeNode node)
        {
            Path = path;
            ParentItemId = parentItemId;
            Node = node;
        }
    }
}

/*
 * Finds a path not yet used in a tree by letting ConflictPath.GetNotUsedPath propose names and
 * checking each one with a TreeWalker lookup against the tree.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class TreeConflictPath
    {
        public static string GetNotUsedPath(string path, TreeNode tree)
        {
            return ConflictPath.GetNotUsedPath(
                path, new TreeNodeChecker(tree));
        }

        class TreeNodeChecker : ConflictPath.ICheckPathInUse
        {
            TreeNode mTree;

            internal TreeNodeChecker(TreeNode tree)
            {
                mTree = tree;
            }

            /// <summary>
            /// A path counts as in use when TreeWalker finds a node for it.
            /// </summary>
            public bool IsPathInUse(string path)
            {
                return TreeWalker.GetNodeForPath(path, mTree) != null;
            }

            public string GetPathSeparator()
            {
                return "/";
            }
        }
    }
}

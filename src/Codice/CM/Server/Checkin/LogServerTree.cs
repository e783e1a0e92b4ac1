/*
 * Writes a server tree to the debug log as semicolon-separated rows of path, item id, revision id
 * and type. It walks the tree in the same way as the changed-tree logger. The root is printed as
 * "/", then directories are visited breadth-first with their paths carried in the queue, and
 * children are printed as they are reached.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using System.Collections.Generic;

namespace Codice.CM.Server.Checkin
{
    internal static class LogServerTree
    {
        internal static void Log(
            TreeNode serverTree,
            ILog log)
        {
            // The header row gives the column order that PrintNode writes.
            log.Debug("path;itemId;revId;type");

            PrintNode("/", serverTree, log);

            if (!serverTree.HasChildren)
                return;

            DirNodeWithPath currentDirNode;
            Queue<DirNodeWithPath> nodesToProccess = new Queue<DirNodeWithPath>();
            // The root is queued with an empty path so that combining it with a child name gives
            // the child's path from the root.
            nodesToProccess.Enqueue(new DirNodeWithPath(string.Empty, serverTree));

            while (nodesToProccess.Count > 0)
            {
                currentDirNode = nodesToProccess.Dequeue();

                foreach (TreeNode node in currentDirNode.Node.Children)
                {
                    string path = MergePathOperations.CombineCmPath(currentDirNode.Path, node.Name);
                    PrintNode(path, node, log);

                    // Only directories that have children are queued for a later visit.
                    if (node.HasChildren)
                        nodesToProccess.Enqueue(new DirNodeWithPath(path, node));
                }
            }
        }

        static void PrintNode(string path, TreeNode node, ILog log)
        {
            // Nodes with no RevInfo get revision -1 and type "xlink" so the row keeps four
            // columns.
            log.DebugFormat("{0};{1};{2};{3}", path, 
                node.ItemId, 
                node.RevInfo == null ? -1L : node.RevInfo.Id, 
                node.RevInfo == null ? "xlink" : node.RevInfo.Type.ToString());
        }

        /// <summary>
        /// Carries a directory's path along with the node while it waits in the queue.
        /// </summary>
        class DirNodeWithPath
        {
            internal TreeNode Node;
            internal string Path;

            public DirNodeWithPath(string path, TreeNode node)
            {
                Node = node;
                Path = path;
            }
        }
    }
}

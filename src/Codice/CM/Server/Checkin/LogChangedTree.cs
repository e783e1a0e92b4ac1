/*
 * Writes a changed tree to the debug log as semicolon-separated rows of path, status, item id,
 * revision id and type. The root is printed first as "/". The walk is then breadth-first, carrying
 * each directory's path in the queue so that child paths are built by combining it with the
 * child's name.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using System.Collections.Generic;

namespace Codice.CM.Server.Checkin
{
    internal static class LogChangedTree
    {
        internal static void Log(
            TreeChangedNode changedTree,
            ILog log)
        {
            // The header row gives the column order that PrintNode writes.
            log.Debug("path;status;itemId;revId;type");

            PrintNode("/", changedTree, log);

            if (!changedTree.HasChildren)
                return;

            DirNodeWithPath currentDirNode;
            Queue<DirNodeWithPath> nodesToProccess = new Queue<DirNodeWithPath>();
            // The root is queued with an empty path, not "/", so that combining it with a child
            // name gives the child's path from the root.
            nodesToProccess.Enqueue(new DirNodeWithPath(string.Empty, changedTree));

            while (nodesToProccess.Count > 0)
            {
                currentDirNode = nodesToProccess.Dequeue();

                foreach (TreeChangedNode node in currentDirNode.Node.Children)
                {
                    string path = MergePathOperations.CombineCmPath(currentDirNode.Path, node.Name);
                    PrintNode(path, node, log);

                    // Only nodes that have children are queued; leaves are printed once and
                    // dropped.
                    if (node.HasChildren)
                        nodesToProccess.Enqueue(new DirNodeWithPath(path, node));
                }
            }
        }

        /// <summary>
        /// A node with no RevInfo is logged with revision -1 and type "xlink" so that every row
        /// keeps five columns.
        /// </summary>
        static void PrintNode(string path, TreeChangedNode node, ILog log)
        {
            log.DebugFormat("{0};{1};{2};{3};{4}", path, 
                node.Status, node.ItemId, node.RevInfo == null ? -1L : node.RevInfo.Id,
                node.RevInfo == null ? "xlink" : node.RevInfo.Type.ToString());
        }

        /// <summary>
        /// Pairs a queued node with its already-built path so that the path is not rebuilt from the
        /// root for each child.
        /// </summary>
        class DirNodeWithPath
        {
            internal TreeChangedNode Node;
            internal string Path;

            public DirNodeWithPath(string path, TreeChangedNode node)
            {
                Node = node;
                Path = path;
            }
        }
    }
}

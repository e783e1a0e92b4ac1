/*
 * Looks up children one level below a parent. TreeNodeFinder scans a parent's children with Equals
 * and appends children without checks. The two cached finders index a root's direct children by
 * name once, at construction, so later lookups are hash lookups. These caches are snapshots:
 * children added to the root afterwards are not seen, and ClearCache discards the index.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Common
{
    public class TreeNodeFinder
    {
        public TreeNodeFinder()
        {
        }

        /// <summary>
        /// Searches in all the nodes of the parent (only one level) the specified node.
        /// If the node is found, returns it.
        /// Otherwise, returns null without adding the node (no side-effect method).
        /// </summary>
        public TreeNode FindChild(TreeNode parent, TreeNode childToFind)
        {
            if (!parent.HasChildren)
                return null;

            foreach (TreeNode node in parent.Children)
            {
                if (node.Equals(childToFind))
                    return node;
            }

            return null;
        }

        public void AddChild(TreeNode parent, TreeNode child)
        {
            // No duplicate check is made here; FindChild tests for an existing equal child first.
            parent.AddChildWithoutChecks(child);
        }

        public void AddChild(TreeChangedNode parent, TreeChangedNode child)
        {
            parent.AddChildWithoutChecks(child);
        }
    }

    public class CachedTreeChangedNodeFinder : ICachedTreeNodeFinder
    {
        /// <summary>
        /// Only the direct children of rootNode are indexed, not deeper descendants.
        /// </summary>
        public CachedTreeChangedNodeFinder(TreeChangedNode rootNode)
        {
            mChildCache = new Dictionary<string, TreeChangedNode>();

            CacheTree(rootNode);
        }

        public void ClearCache()
        {
            mChildCache.Clear();
        }

        public TreeChangedNode FindChildByName(TreeNode childToFind)
        {
            TreeChangedNode child;
            // Matches only on the name of childToFind, using the default case-sensitive string
            // comparison.
            if (!mChildCache.TryGetValue(childToFind.Name, out child))
            {
                return null;
            }
            return child;
        }

        void CacheTree(TreeNode rootNode)
        {
            // Covers both a null children collection and an empty one.
            if (rootNode.Children == null || rootNode.ChildrenCount == 0)
                return;

            foreach (TreeChangedNode node in rootNode.Children)
            {
                // Deleted nodes and move sources are skipped, so a lookup by name never returns a
                // deleted node or the source side of a move.
                if (node.Deleted)
                    continue;

                if (node.MovedSrc)
                    continue;

                CacheNode(node);
            }
        }

        void CacheNode(TreeChangedNode node)
        {
            // Indexer assignment means a later child with the same name replaces an earlier one
            // instead of throwing.
            mChildCache[node.Name] = node;
        }

        Dictionary<string, TreeChangedNode> mChildCache;
    }

    public class CachedWorkspaceTreeNodeFinder : ICachedTreeNodeFinder
    {
        public CachedWorkspaceTreeNodeFinder(
            WorkspaceTreeNode rootNodeToCache)
        {
            mChildCache = new Hashtable();

            CacheTree(rootNodeToCache);
        }

        public WorkspaceTreeNode FindChild(string childNameToFind)
        {
            WorkspaceTreeNode workspaceTreeNode = GetFromCache(childNameToFind);
            return workspaceTreeNode;
        }

        public void ClearCache()
        {
            // Setting the table to null rather than clearing it makes every later FindChild return
            // null.
            mChildCache = null;
        }

        WorkspaceTreeNode GetFromCache(string childToFind)
        {
            if (mChildCache == null)
                return null;

            // Hashtable returns null for a missing key, so no TryGetValue call is needed.
            WorkspaceTreeNode node =
                (WorkspaceTreeNode)mChildCache[childToFind];

            if (node != null)
                return node;

            return null;
        }

        void CacheTree(WorkspaceTreeNode rootNode)
        {
            if (!rootNode.HasChildren)
                return;

            foreach (WorkspaceTreeNode node in rootNode.Children)
            {
                CacheNode(node);
            }
        }

        void CacheNode(WorkspaceTreeNode node)
        {
            // A later child with the same name replaces an earlier one.
            mChildCache[node.Name] = node;
        }

        Hashtable mChildCache;
    }
}

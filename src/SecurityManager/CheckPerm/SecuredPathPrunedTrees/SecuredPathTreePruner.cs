/*
 * Removes from a tree the nodes whose paths the current user cannot see. Entry points return the
 * tree unchanged for administrators, git server calls, or when every path is visible, and throw
 * inside an import context. GetNodesToPrune walks the tree breadth-first, builds each child's
 * path, records each child's parent by ItemId, and pushes the hidden nodes onto a stack. Popping
 * that stack yields deeper nodes before their ancestors. A hidden directory is kept while any of
 * its children survive. Removals are applied to nodes obtained from TreeNodeCloner, and the
 * cloner's copy of the root is returned when one exists.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public static class SecuredPathTreePruner
    {
        public static TreeNode PruneTree(
            RepId repId,
            string rootPath,
            TreeNode tree,
            long brId,
            SEID currentUser,
            SEID treeOwner,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever != null && seidRetriever.IsAdministrator(currentUser))
                return tree;

            // Git server calls get the full tree with no visibility check.
            if (PlasticPipe.Server.CallLog.IsGitServerCall())
                return tree;

            PathVisibilityChecker checker = PathVisibilityChecker.BuildVisibilityChecker(
                repId, brId, currentUser, treeOwner,
                seidRetriever, aclRetriever, secPathRetriever, permissionCalculator);

            if (checker.AreAllPathsVisible())
                return tree;

            // Once some path is known to be hidden, an import call throws instead of receiving a
            // pruned tree.
            if (CmCallContext.Current.IsImportCtx())
                throw new Exception(DONT_HAVE_PERMISSIONS_IMPORT_MSG);

            return PruneTree(rootPath, tree, checker);
        }

        /// <summary>
        /// Returns the ItemIds of every hidden node and of all its descendants, as dictionary keys
        /// with null values. The result is empty for a null tree, when all paths are visible, or
        /// when a childless root is visible. Paths are built from "/".
        /// </summary>
        public static Dictionary<object, object> GetPrunedItemsIdsCache(
            TreeNode tree, IPathVisibilityChecker visibilityChecker)
        {
            if (tree == null)
                return new Dictionary<object, object>(0);

            if (visibilityChecker.AreAllPathsVisible())
                return new Dictionary<object, object>(0);

            if (!tree.HasChildren)
            {
                if (visibilityChecker.IsPathVisible("/"))
                    return new Dictionary<object, object>(0);

                return GetPrunedItemsIdsCache(new TreeNode[] { tree });
            }

            Stack<TreeNode> nodesToPrune = GetNodesToPrune(
                "/", tree, new Dictionary<object, TreeNode>(), visibilityChecker);

            // Hidden directories that still have a visible child are dropped before collecting
            // ids, so those directories and their subtrees are not reported.
            return GetPrunedItemsIdsCache(FilterPrunedDirsWithNotPrunedChildren(nodesToPrune));
        }

        /// <summary>
        /// Returns null when the whole tree is pruned, the same instance when nothing is hidden,
        /// and otherwise the pruned root.
        /// </summary>
        public static TreeNode PruneTree(
            string rootPath, TreeNode tree, IPathVisibilityChecker visibilityChecker)
        {
            if (!tree.HasChildren)
            {
                if (!visibilityChecker.IsPathVisible(rootPath))
                    return null;

                return tree;
            }
            Dictionary<object, TreeNode> originalParentsByItemId =
                new Dictionary<object, TreeNode>();

            Stack<TreeNode> nodesToPrune = GetNodesToPrune(
                rootPath, tree, originalParentsByItemId, visibilityChecker);

            if (nodesToPrune.Count == 0)
                return tree;

            return PruneNodes(tree, nodesToPrune, originalParentsByItemId);
        }

        public static bool CheckNeedsTreePruning(
            RepId repId,
            string rootPath,
            TreeNode tree,
            long brId,
            SEID currentUser,
            SEID treeOwner,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever.IsAdministrator(currentUser))
                return false;

            PathVisibilityChecker checker = PathVisibilityChecker.BuildVisibilityChecker(repId,
                brId, currentUser, treeOwner,
                seidRetriever, aclRetriever, secPathRetriever, permissionCalculator);

            if (checker.AreAllPathsVisible())
                return false;

            if (CmCallContext.Current.IsImportCtx())
                throw new Exception(DONT_HAVE_PERMISSIONS_IMPORT_MSG);

            return CheckNeedsTreePruning(rootPath, tree, checker);
        }

        /// <summary>
        /// Reports true when at least one hidden node would actually be removed. A hidden directory
        /// whose children are not all hidden does not count.
        /// </summary>
        public static bool CheckNeedsTreePruning(
            string rootPath, TreeNode tree, IPathVisibilityChecker visibilityChecker)
        {
            if (!tree.HasChildren)
            {
                if (!visibilityChecker.IsPathVisible(rootPath))
                    return true;

                return false;
            }

            Stack<TreeNode> nodesToPrune = GetNodesToPrune(
                rootPath, tree, new Dictionary<object, TreeNode>(), visibilityChecker);

            return FilterPrunedDirsWithNotPrunedChildren(nodesToPrune).Count > 0;
        }

        /// <summary>
        /// Pairs a directory node with its full path while it waits in the breadth-first queue.
        /// </summary>
        class PendingDir
        {
            internal readonly TreeNode Node;
            internal readonly string Path;

            internal PendingDir(TreeNode node, string path)
            {
                Node = node;
                Path = path;
            }
        }

        static Stack<TreeNode> GetNodesToPrune(
            string rootPath,
            TreeNode tree,
            Dictionary<object, TreeNode> originalParentsByItemId,
            IPathVisibilityChecker visibilityChecker)
        {
            Queue<PendingDir> pendingDirs = new Queue<PendingDir>();
            // The root path "/" is stored as empty so that children become "/src" rather than
            // "//src". With rootPath "/a" the child "src" becomes "/a/src".
            pendingDirs.Enqueue(new PendingDir(tree,
                rootPath == "/" ? string.Empty : rootPath));

            Stack<TreeNode> nodesToPrune = new Stack<TreeNode>();
            // The root is checked with rootPath as given and is pushed first, so it is popped
            // last.
            if (!visibilityChecker.IsPathVisible(rootPath))
                nodesToPrune.Push(tree);

            while (pendingDirs.Count > 0)
            {
                PendingDir processingDir = pendingDirs.Dequeue();
                foreach (TreeNode child in processingDir.Node.Children)
                {
                    string childPath = string.Concat(processingDir.Path, "/", child.Name);

                    // Add throws if two nodes share an ItemId.
                    originalParentsByItemId.Add(child.ItemId, processingDir.Node);

                    // Hidden directories are still descended into, because their children may be
                    // visible.
                    if (!visibilityChecker.IsPathVisible(childPath))
                        nodesToPrune.Push(child);

                    if (!child.HasChildren)
                        continue;

                    pendingDirs.Enqueue(new PendingDir(child, childPath));
                }
            }

            return nodesToPrune;
        }

        static TreeNode PruneNodes(TreeNode tree,
            Stack<TreeNode> nodesToPrune,
            Dictionary<object, TreeNode> originalParentsByItemId)
        {
            Codice.CM.Server.TreeNodeCloner nodeCloner =
                new Codice.CM.Server.TreeNodeCloner(originalParentsByItemId);

            // Nodes are popped children first, so by the time a directory is popped all of its
            // hidden children have already been removed.
            while (nodesToPrune.Count > 0)
            {
                TreeNode nodeToPrune = nodesToPrune.Pop();

                if (IsNodeNeeded(nodeToPrune, nodeCloner))
                    continue;

                // Reaching the root with nothing left under it means the whole tree is pruned.
                if (object.ReferenceEquals(nodeToPrune, tree))
                    return null;

                PruneNode(nodeToPrune, originalParentsByItemId, nodeCloner);
            }

            // When no removal touched the root, the original root instance is returned.
            if (!nodeCloner.IsClonedNode(tree))
                return tree;

            return nodeCloner.GetClonedNode(tree);
        }

        /// <summary>
        /// A leaf is never needed. A directory that was never cloned lost no children, so it is
        /// kept. A cloned directory is kept only while its clone still has children.
        /// </summary>
        static bool IsNodeNeeded(TreeNode nodeToPrune, Codice.CM.Server.TreeNodeCloner cloner)
        {
            if (!nodeToPrune.HasChildren)
                return false;

            if (!cloner.IsClonedNode(nodeToPrune))
                return true;

            return cloner.GetClonedNode(nodeToPrune).HasChildren;
        }

        static void PruneNode(
            TreeNode nodeToPrune,
            Dictionary<object, TreeNode> originalParentsByItemId,
            Codice.CM.Server.TreeNodeCloner cloner)
        {
            TreeNode parent;
            // The root has no entry here, but it never reaches this point because PruneNodes
            // handles it by reference first.
            if (!originalParentsByItemId.TryGetValue(nodeToPrune.ItemId, out parent))
                throw new NotSupportedException(string.Format("Parent not found for {0}", nodeToPrune.ItemId));

            TreeNode parentCloned = cloner.GetClonedNode(parent);

            // The child is removed from the cloner's node for the parent, not from the parent
            // object read from the dictionary.
            parentCloned.RemoveChild(nodeToPrune);
        }

        /// <summary>
        /// Walks breadth-first from each pruned node through all its descendants. Writing through
        /// the indexer lets an id reached twice overwrite its entry instead of throwing.
        /// </summary>
        static Dictionary<object, object> GetPrunedItemsIdsCache(IList<TreeNode> prunedNodes)
        {
            Dictionary<object, object> prunedItemIds = new Dictionary<object, object>();

            if (prunedNodes.Count == 0)
                return prunedItemIds;

            Queue<TreeNode> nodesToAdd = new Queue<TreeNode>(prunedNodes);

            while (nodesToAdd.Count > 0)
            {
                TreeNode processingNode = nodesToAdd.Dequeue();
                prunedItemIds[processingNode.ItemId] = null;

                if (!processingNode.HasChildren)
                    continue;

                foreach (TreeNode child in processingNode.Children)
                {
                    nodesToAdd.Enqueue(child);
                }
            }

            return prunedItemIds;
        }

        /// <summary>
        /// Because the stack yields children before parents, each directory's children are already
        /// decided when it is popped. For hidden /a with hidden /a/x and visible /a/y, /a/x is
        /// added, then /a is skipped because /a/y is not in the set. A hidden childless node is
        /// always added.
        /// </summary>
        static List<TreeNode> FilterPrunedDirsWithNotPrunedChildren(Stack<TreeNode> nodesToPrune)
        {
            HashSet<object> prunedItems = new HashSet<object>();
            List<TreeNode> filteredNodesToPrune = new List<TreeNode>(nodesToPrune.Count);
            while (nodesToPrune.Count > 0)
            {
                TreeNode nodeToPrune = nodesToPrune.Pop();
                if (nodeToPrune.HasChildren && !AreAllChildrenPruned(nodeToPrune, prunedItems))
                    continue;

                filteredNodesToPrune.Add(nodeToPrune);
                // The set holds the nodes themselves, not their ItemIds, and AreAllChildrenPruned
                // tests against it.
                prunedItems.Add(nodeToPrune);
            }
            return filteredNodesToPrune;
        }

        static bool AreAllChildrenPruned(TreeNode nodeToPrune, HashSet<object> prunedItems)
        {
            foreach (TreeNode child in nodeToPrune.Children)
            {
                if (!prunedItems.Contains(child))
                    return false;
            }

            return true;
        }

        const string DONT_HAVE_PERMISSIONS_IMPORT_MSG =
            "You don't have permissions to view parts of the repository, so you can't perform an import operation";
    }
}

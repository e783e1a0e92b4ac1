/*
 * Restores, in a merge result tree, the chain of folders that an item needs when its parent is
 * absent, taking the nodes from either the ancestor tree or the source tree. AddMissingNodes asks
 * a MissingTreeNodeFinder for the missing chain. It adds each node below the deepest parent
 * already in the result and renames a node whose name is taken. It returns the added differences
 * and any path-in-conflict warnings in a RestoreResult. A name clash on an xlink throws instead.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    internal class MissingNodeRestorer
    {
        internal MissingNodeRestorer(
            TreeNode ancestorTree,
            TreeNode srcTree)
        {
            // A null tree leaves its finder null, so restoring from that side returns an empty
            // result.
            mAncestorMissingFinder = ancestorTree == null ? null : new MissingTreeNodeFinder(ancestorTree);
            mSourceMissingFinder = srcTree == null ? null : new MissingTreeNodeFinder(srcTree);
        }

        internal RestoreResult AddMissingNodesFromAncestor(
            TreeOperations treeOpeations,
            TreeNodeFinder resultNodeFinder,
            TreeNode resultTree,
            long itemIdToCheck)
        {
            return AddMissingNodes(
                mAncestorMissingFinder,
                treeOpeations,
                resultNodeFinder,
                resultTree,
                itemIdToCheck,
                false);
        }

        internal RestoreResult AddMissingNodesFromSource(
            TreeOperations treeOpeations,
            TreeNodeFinder resultNodeFinder,
            TreeNode resultTree,
            long itemIdToCheck)
        {
            // Warnings from a source restore are flagged as operations to apply; warnings from an
            // ancestor restore are not.
            return AddMissingNodes(
                mSourceMissingFinder,
                treeOpeations,
                resultNodeFinder,
                resultTree,
                itemIdToCheck,
                true);
        }

        RestoreResult AddMissingNodes(
            MissingTreeNodeFinder missingFinder,
            TreeOperations treeOperations,
            TreeNodeFinder resultNodeFinder,
            TreeNode resultTree,
            long itemIdToCheck,
            bool bOperationsToApply)
        {
            RestoreResult result = new RestoreResult();

            if (missingFinder == null)
                return result;

            // Returning early when the item is already present also avoids the null list that
            // GetMissingNodes returns in that case.
            if (resultNodeFinder.ContainsItem(itemIdToCheck))
                return result;

            long parentItemId;

            // When an ancestor present in the result is found, missingNodes runs from the topmost
            // missing folder down to the item, and parentItemId holds that ancestor's id.
            List<TreeNode> missingNodes = missingFinder.GetMissingNodes(
                    resultNodeFinder,
                    itemIdToCheck,
                    out parentItemId);

            string parentPath = resultNodeFinder.GetItemPath(parentItemId);
            // currentParent starts at that existing ancestor and moves to each node as it is
            // added, so every missing node hangs from the one before it.
            TreeNode currentParent = treeOperations.ProcessNodeToModify(parentPath, resultTree, true);

            foreach (TreeNode missingNode in missingNodes)
            {
                string newName;
                bool bIsPathInConflict = TryFixNameForMissingNode(
                    missingNode, currentParent, out newName);

                string nodeParentPath = parentPath;
                // The next level's path is built from the original name, before the rename check
                // can replace it.
                parentPath = MergePathOperations.CombineCmPath(parentPath, missingNode.Name);
                currentParent = treeOperations.AddMissingNode(newName, missingNode, currentParent);

                // The added difference records the node's revision and protection, the path just
                // built and the id of the parent it was attached to.
                DiffChanged diffAdd = CreateDiffAdd(
                        currentParent.RevInfo, currentParent.ItemFSProtection, parentPath, parentItemId);

                result.Added.Add(diffAdd);

                if (bIsPathInConflict)
                {
                    // The warning path is the parent path with the new name, and later children
                    // hang from it.
                    parentPath = MergePathOperations.CombineCmPath(nodeParentPath, newName);
                    result.PathInConflictWarnings.Add(diffAdd, parentPath, bOperationsToApply);
                }

                // The new node's item id becomes the parent id for the next difference. Example:
                // restoring a/b/c with only a present adds b under a, then c under b.
                parentItemId = currentParent.RevInfo.ItemId;
            }

            return result;
        }

        DiffChanged CreateDiffAdd(
            RevisionInfo revInfo, int itemFSProtection, string path, long parentItemId)
        {
            return new DiffChanged(
                revInfo, itemFSProtection, path, parentItemId, Difference.DiffNodeStatus.Added);
        }

        bool TryFixNameForMissingNode(
            TreeNode node, TreeNode parent, out string newName)
        {
            // The name is checked against the current children of parent; getting the same name
            // back means there is no conflict.
            newName = MissingNodeConflictPath.GetNotUsedName(node.Name, parent);

            if (node.Name == newName)
                return false;

            // Only non-xlink nodes can be renamed, so a name clash on an xlink stops the restore.
            if (XlinkTreeNode.IsXlinkNode(node))
                throw new NotSupportedException(string.Format(
                    "The tree cannot be restored. An xlink cannot be renamed, " +
                    "so, a name collision [{0}]cannot be avoided.",
                    node.Name));

            return true;
        }

        class MissingNodeConflictPath
        {
            private MissingNodeConflictPath() { }

            internal static string GetNotUsedName(string name, TreeNode node)
            {
                return ConflictPath.GetNotUsedPath(name, new MissingNodeChecker(node));
            }

            internal class MissingNodeChecker : ConflictPath.ICheckPathInUse
            {
                internal MissingNodeChecker(TreeNode node)
                {
                    mNode = node;
                }

                public bool IsPathInUse(string path)
                {
                    // A name is in use when the parent already has a child with that name.
                    return mNode.GetChildByName(path) != null;
                }

                public string GetPathSeparator()
                {
                    return MERGE_SEPARATOR;
                }

                const string MERGE_SEPARATOR = "/";
                TreeNode mNode;
            }
        }

        internal class RestoreResult
        {
            internal List<DiffChanged> Added;
            internal PathInConflictWarnings PathInConflictWarnings;

            internal RestoreResult()
            {
                this.Added = new List<DiffChanged>();
                this.PathInConflictWarnings = new PathInConflictWarnings();
            }
        }

        MissingTreeNodeFinder mSourceMissingFinder;
        MissingTreeNodeFinder mAncestorMissingFinder;
    }
}

/*
 * Supplies the copied-item decisions for building a pushed partial tree. A revision counts as
 * copied when it is absent from the parent's full tree; with no parent tree, every revision
 * counts. GetCopied builds the subtree for a copied child. It uses an xlink node for xlink
 * children, or a node cloned from the common-changeset trees when one matches. Otherwise it builds
 * from the package revisions, recursing through directory children loaded from the children disk
 * cache.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using System;

namespace Codice.CM.Server.Replication.Cloud
{
    internal class PushPartialTreeCopiedCalculator : Codice.CM.Server.Cloud.CloudPartialTreeBuilder.ICopiedCalculator
    {
        private PushPartialTreeCopiedCalculator(
            Dictionary<long, object> parentRevsCache,
            ChildrenItemsDiskCache packageChildren,
            Dictionary<long, RevisionInfo> packageRevisions,
            Dictionary<long, TreeNode> possibleCopiedNodesFromCommonCsets)
        {
            mParentRevsCache = parentRevsCache;
            mPackageRevisions = packageRevisions;
            mChildrenCache = packageChildren;
            mPossibleCopiedNodesFromCommonCsets = possibleCopiedNodesFromCommonCsets;
        }

        /// <summary>
        /// The parent revision set is computed once here, so each later IsCopied call is a
        /// dictionary lookup.
        /// </summary>
        internal static PushPartialTreeCopiedCalculator Build(
            TreeNode fullParentTree,
            ChildrenItemsDiskCache packageChildren,
            Dictionary<long, RevisionInfo> packageRevisions,
            Dictionary<long, TreeNode> possibleCopiedNodesFromCommonCsets)
        {
            Dictionary<long, object> parentRevsCache =
                BuildParentsRevsCache(fullParentTree);

            return new PushPartialTreeCopiedCalculator(
                parentRevsCache, packageChildren, packageRevisions,
                possibleCopiedNodesFromCommonCsets);
        }

        public bool IsCopied(long revId)
        {
            return !mParentRevsCache.ContainsKey(revId);
        }

        public TreeNode GetCopied(ChildItem childItem)
        {
            // Xlink nodes carry no RevInfo, only the name, protection and xlink data.
            if(ChildXlink.IsChildXlinkInfo(childItem))
                return new XlinkTreeNode(
                    new TreeNode(childItem.Name, null, childItem.ItemFSProtection),
                    ChildXlink.GetXlink(childItem));

            // Nodes from the common changesets take precedence over package revisions, and their
            // children are set from the cached node rather than rebuilt.
            TreeNode possibleNode = GetCopiedFromCommonCsetsCache(childItem);
            if (possibleNode != null)
                return possibleNode;

            RevisionInfo revInfo;
            // A revision that is in neither the common-changeset nodes nor the package cannot be
            // rebuilt, so the push fails here.
            if (!mPackageRevisions.TryGetValue(childItem.FileRevisionId, out revInfo))
                throw new Exception(
                    "Error calculating a copied node. The revision must be in the package if it wasn't loaded in the common base csets "
                    + string.Format("(name:{0})", childItem.Name));

            TreeNode result = new TreeNode(
                childItem.Name, revInfo, childItem.ItemFSProtection);

            if (!result.IsDirectory())
                return result;

            // Every grandchild goes through GetCopied again, so nested xlinks and common-changeset
            // nodes are resolved at each level.
            List<ChildItem> childItems = mChildrenCache.LoadChildren(revInfo.Id);
            foreach (ChildItem grandChildItem in childItems)
            {
                result.AddChild(GetCopied(grandChildItem));
            }

            return result;
        }

        TreeNode GetCopiedFromCommonCsetsCache(ChildItem childItem)
        {
            TreeNode possibleCommonParent;
            if (!mPossibleCopiedNodesFromCommonCsets.TryGetValue(
                childItem.FileRevisionId, out possibleCommonParent))
                return null;

            TreeNode result = new TreeNode(
                childItem.Name, possibleCommonParent.RevInfo, childItem.ItemFSProtection);

            TreeNodeServer.SetChildren(result, possibleCommonParent, false);
            return result;
        }

        static Dictionary<long, object> BuildParentsRevsCache(TreeNode fullParentTree)
        {
            Dictionary<long, object> result = new Dictionary<long, object>();

            if (fullParentTree == null)
                return result;

            Queue<TreeNode> queue = new Queue<TreeNode>();

            queue.Enqueue(fullParentTree);

            while (queue.Count > 0)
            {
                TreeNode node = queue.Dequeue();
                // Nodes below an xlink are not visited, so their revisions count as copied.
                if (node.RevInfo == null) //xlink
                    continue;

                // The same revision id may appear more than once in the tree.
                result[node.RevInfo.Id] = null;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    queue.Enqueue(child);
                }
            }

            return result;
        }

        Dictionary<long, object> mParentRevsCache;
        ChildrenItemsDiskCache mChildrenCache;
        Dictionary<long, RevisionInfo> mPackageRevisions;
        Dictionary<long, TreeNode> mPossibleCopiedNodesFromCommonCsets;
    }
}

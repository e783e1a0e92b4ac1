/*
 * Answers whether a child name is taken under a parent node, caching each parent's child names
 * under the parent's item id on first query. AddNameInUse, DeleteNameInUse and CleanNodeChildren
 * keep that cache in step as the tree is edited. A parent without revision info is never cached
 * and reports every name as free.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class NameInUseCachedChecker
    {
        internal bool IsChildNameInUse(string childName, TreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            Dictionary<string, object> hashedNamesByParent;

            if (!mHashedNamesByParentId.TryGetValue(
                    node.RevInfo.ItemId, out hashedNamesByParent))
            {
                hashedNamesByParent = BuildChildrenNamesHash(node);
                mHashedNamesByParentId[node.RevInfo.ItemId] = hashedNamesByParent;
            }

            return hashedNamesByParent.ContainsKey(childName);
        }

        internal void AddNameInUse(string childName, TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            Dictionary<string, object> hashedNamesByParent;

            // If the parent's names are not cached yet, nothing is recorded, because the next
            // query builds them from the node's children. Dictionary.Add throws if the name is
            // already listed.
            if (!mHashedNamesByParentId.TryGetValue(
                    node.RevInfo.ItemId, out hashedNamesByParent))
                return;

            hashedNamesByParent.Add(childName, null);
        }

        internal void DeleteNameInUse(string childName, TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            Dictionary<string, object> hashedNamesByParent;

            if (!mHashedNamesByParentId.TryGetValue(
                    node.RevInfo.ItemId, out hashedNamesByParent))
                return;

            hashedNamesByParent.Remove(childName);
        }

        internal void CleanNodeChildren(TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            // Dropping the entry makes the next query rebuild the names from the node's current
            // children.
            mHashedNamesByParentId.Remove(node.RevInfo.ItemId);
        }

        static Dictionary<string, object> BuildChildrenNamesHash(TreeNode node)
        {
            Dictionary<string, object> hash = new Dictionary<string, object>();

            if (!node.HasChildren)
                return hash;

            foreach (TreeNode child in node.Children)
            {
                if (!IsNodeNameNeeded(child))
                    continue;

                // Two children with the same counted name would make Add throw ArgumentException.
                hash.Add(child.Name, null);
            }

            return hash;
        }

        static bool IsNodeNameNeeded(TreeNode node)
        {
            TreeChangedNode changedNode = node as TreeChangedNode;
            if (changedNode == null)
                return true;

            // Children marked as deleted or as a move source leave their names free for reuse.
            return !changedNode.Deleted && !changedNode.MovedSrc;
        }

        Dictionary<long, Dictionary<string, object>> mHashedNamesByParentId =
            new Dictionary<long, Dictionary<string, object>>();
    }
}

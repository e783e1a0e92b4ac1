/*
 * Checks a checkin result tree for an item id that appears twice, and fails with the paths of both
 * occurrences. A depth-first walk records each node's item id together with its parent's item id.
 * That parent map is then used to rebuild the path of the first occurrence when a duplicate is
 * found.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Checkin
{
    internal static class DuplicatesInTreeChecker
    {
        internal static void CheckDuplicatesOnTree(TreeNode fullCiResultTree)
        {
            Dictionary<object, object> itemParents = new Dictionary<object, object>();

            // The root is recorded with a null parent id.
            CheckDuplicatesOnTree(fullCiResultTree, null, itemParents, fullCiResultTree);
        }

        static void CheckDuplicatesOnTree(
            TreeNode node,
            object parentId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            CheckIsDuplicated(node, parentId, itemParents, fullTree);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                CheckDuplicatesOnTree(child, node.ItemId, itemParents, fullTree);
        }

        static void CheckIsDuplicated(
            TreeNode node,
            object parentId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            // A second sighting of the same item id throws before the new parent is recorded.
            if (itemParents.ContainsKey(node.ItemId))
                ThrowDuplicatedItemError(node, parentId, itemParents, fullTree);

            itemParents.Add(node.ItemId, parentId);
        }

        static void ThrowDuplicatedItemError(
            TreeNode node,
            object parentId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            // The first path is rebuilt from the recorded parents; the second is the current
            // parent's path plus this node's name. Sorting gives the exception a stable order.
            List<string> paths = new List<string>(2);
            paths.Add(GetItemPath(node.ItemId, itemParents, fullTree));
            paths.Add(GetItemPath(parentId, itemParents, fullTree) + "/" + node.Name);

            paths.Sort();

            throw new CmItemLoadedTwiceOnTreeException(node.ItemId, paths[0], paths[1]);
        }

        /// <summary>
        /// Climbs from the item to the root through the parent map, then walks back down matching
        /// children by item id. Example: item 5 under item 3 under the root gives "/name3/name5".
        /// If the chain or a child lookup breaks, the result is an empty string; the root itself
        /// also gives an empty string.
        /// </summary>
        static string GetItemPath(
            object itemId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            Stack<object> parentIdsStack = new Stack<object>();

            object currentId = itemId;
            while (!currentId.Equals(fullTree.ItemId))
            {
                parentIdsStack.Push(currentId);

                if (!itemParents.TryGetValue(currentId, out currentId))
                    return string.Empty;
            }

            string path = string.Empty;
            TreeNode node = fullTree;

            while (parentIdsStack.Count > 0)
            {
                currentId = parentIdsStack.Pop();

                node = node.GetChildByItemId(currentId);
                if (node == null)
                    return string.Empty;

                path = path + "/" + node.Name;
            }

            return path;
        }
    }
}

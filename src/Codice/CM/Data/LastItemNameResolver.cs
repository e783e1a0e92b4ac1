/*
 * Finds, for each item id, the path the item had in the latest changeset that the query reports
 * for it, and returns the paths in the order of the input ids. Items are grouped by that
 * changeset, and changesets are visited from the highest id down. A changeset's tree is loaded
 * only while one of its items is still unresolved. Each tree is searched breadth first, building
 * paths from the root. The search stops as soon as every id has a name, and an id never found gets
 * an empty string.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Data
{
    internal static class LastItemNameResolver
    {
        internal static string[] GetLastItemNames(
            RepId repId,
            long[] itemIds,
            SqlDataQuery dataQuery)
        {
            // Null or empty input returns an empty array without querying.
            if (itemIds == null || itemIds.Length == 0)
                return new string[0];

            Dictionary<long, string> lastNameByItemId = SolveLastItemNames(
                repId, itemIds, dataQuery);

            return GetSameOrderLastItemNames(itemIds, lastNameByItemId);
        }

        static Dictionary<long, string> SolveLastItemNames(
            RepId repId,
            long[] itemIds,
            SqlDataQuery dataQuery)
        {
            List<LastItemCset> lastItemCsets = dataQuery.GetLastCsetForItems(
                repId, itemIds);

            Dictionary<long, List<long>> itemsByChangeset = GetItemsByChangeset(
                lastItemCsets);

            HashSet<long> unresolvedItemIds =
                new HashSet<long>(itemIds);

            Dictionary<long, string> lastNameByItemId =
                new Dictionary<long, string>(itemIds.Length);

            // Example: items 10 and 11 last changed in changeset 7 and item 12 in changeset 5 give
            // the order [7, 5]. Tree 7 names items 10 and 11, then tree 5 is loaded for item 12.
            List<long> csetIds = new List<long>(itemsByChangeset.Keys);
            csetIds.Sort(new ReverseComparer());

            foreach (long csetId in csetIds)
            {
                // Skips changesets whose listed items were all named from an earlier, higher
                // changeset tree.
                if (!IsChangesetNeeded(csetId, itemsByChangeset, unresolvedItemIds))
                    continue;

                TreeNode tree = dataQuery.GetChangesetTree(
                    repId, csetId, false, "/");

                // Names any unresolved item found in this tree, not only those listed for csetId,
                // so an item can take its path from a higher changeset than its own.
                SolveLastItemNameInTree(tree, unresolvedItemIds, lastNameByItemId);

                if (unresolvedItemIds.Count == 0)
                    return lastNameByItemId;
            }

            return lastNameByItemId;
        }

        static bool IsChangesetNeeded(
            long csetId,
            Dictionary<long, List<long>> itemsByChangeset,
            HashSet<long> unresolvedItemIds)
        {
            List<long> csetItemIds;

            if (!itemsByChangeset.TryGetValue(csetId, out csetItemIds))
                return false;

            foreach (long itemId in csetItemIds)
            {
                if (unresolvedItemIds.Contains(itemId))
                    return true;
            }

            return false;
        }

        static Dictionary<long, List<long>> GetItemsByChangeset(
            List<LastItemCset> lastItemCsets)
        {
            Dictionary<long, List<long>> result = new Dictionary<long, List<long>>();

            foreach (LastItemCset item in lastItemCsets)
            {
                List<long> items;

                if (!result.TryGetValue(item.CsetId, out items))
                {
                    items = new List<long>();
                    result[item.CsetId] = items;
                }

                items.Add(item.ItemId);
            }

            return result;
        }

        static string[] GetSameOrderLastItemNames(
            long[] itemIds,
            Dictionary<long, string> lastNameByItemId)
        {
            string[] result = new string[itemIds.Length];

            for (int i = 0; i < itemIds.Length; i++)
            {
                // Ids never resolved map to string.Empty. A duplicated input id fills every one of
                // its positions from the same entry.
                if (!lastNameByItemId.TryGetValue(itemIds[i], out result[i]))
                    result[i] = string.Empty;
            }

            return result;
        }

        static void SolveLastItemNameInTree(
            TreeNode tree,
            HashSet<long> unresolvedItemIds,
            Dictionary<long, string> lastNameByItemId)
        {
            if (tree == null)
                return;

            if (IsItemNeeded(tree, unresolvedItemIds))
            {
                // The root node's path is "/".
                lastNameByItemId[tree.RevInfo.ItemId] = "/";
                unresolvedItemIds.Remove(tree.RevInfo.ItemId);

                if (unresolvedItemIds.Count == 0)
                    return;
            }

            if (!tree.HasChildren)
                return;

            // Breadth-first walk. Each queued directory carries its own path; the root's is empty,
            // so its children get "/" plus their name.
            Queue<DirWithPath> queue = new Queue<DirWithPath>();

            queue.Enqueue(new DirWithPath(
                tree, string.Empty));

            while (queue.Count > 0)
            {
                DirWithPath dir = queue.Dequeue();

                foreach(TreeNode child in dir.Node.Children)
                {
                    string childPath = null;

                    if (IsItemNeeded(child, unresolvedItemIds))
                    {
                        // Example: root, then child "src", then child "a.cs" gives "/src/a.cs".
                        childPath = dir.Path + "/" + child.Name;

                        lastNameByItemId[child.RevInfo.ItemId] = childPath;
                        unresolvedItemIds.Remove(child.RevInfo.ItemId);

                        if (unresolvedItemIds.Count == 0)
                            return;
                    }

                    if (!child.HasChildren)
                        continue;

                    // The path is built only when the child is needed or has children to queue.
                    if (childPath == null)
                        childPath = dir.Path + "/" + child.Name;

                    queue.Enqueue(new DirWithPath(
                        child, childPath));
                }
            }
        }

        static bool IsItemNeeded(
            TreeNode tree,
            HashSet<long> unresolvedItemIds)
        {
            // Nodes without RevInfo are never treated as needed.
            return tree.RevInfo != null &&
                unresolvedItemIds.Contains(tree.RevInfo.ItemId);
        }

        /// <summary>
        /// One row from GetLastCsetForItems: an item id and the changeset id listed for it.
        /// </summary>
        internal struct LastItemCset
        {
            internal readonly long ItemId;
            internal readonly long CsetId;

            internal LastItemCset(long itemId, long csetId)
            {
                ItemId = itemId;
                CsetId = csetId;
            }
        }

        /// <summary>
        /// Orders longs from largest to smallest, so Sort puts the highest changeset id first.
        /// </summary>
        class ReverseComparer : IComparer<long>
        {
            public int Compare(long x, long y)
            {
                if (x < y)
                    return 1;

                if (x > y)
                    return -1;

                return 0;
            }
        }

        /// <summary>
        /// Queue entry pairing a tree node with its path; the root's path is the empty string.
        /// </summary>
        class DirWithPath
        {
            internal readonly TreeNode Node;
            internal readonly string Path;

            internal DirWithPath(
                TreeNode node,
                string path)
            {
                Node = node;
                Path = path;
            }
        }
    }
}

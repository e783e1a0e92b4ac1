/*
 * Finds, for each requested item id, its full path in a repository tree. The revision rows of
 * those items are read first. For each item, the last row that has a non-negative changeset
 * contributes that changeset. The distinct changesets are searched from highest to lowest. Each
 * changeset's root tree is walked breadth-first, and an item is removed from the pending set the
 * first time it is found. The search stops once the pending set is empty. Results come back in the
 * order of the input ids, with an empty string for items never found.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Transactions;

namespace DatalayerFs
{
    internal static class LastItemNameResolver
    {
        const string PATH_SEPARATOR = "/";

        /// <summary>
        /// Returns one entry per input id, in input order, so duplicate ids produce duplicate
        /// entries.
        /// </summary>
        internal static string[] GetLastItemNames(
            uint orgId,
            RepId repId,
            long[] itemIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            HashSet<int> itemsToResolve = BuildItemIdsHashSet(itemIds);
            List<int> csets = GetSortedChangesetsToResolvePaths(orgId, repId, itemsToResolve, storageFiles);
            Dictionary<int, string> pathsByItem = ResolvePaths(orgId, repId, itemsToResolve, csets,
                storageFiles, seidCache, itemNameCache, childItemIndexCache, revisionIndexCache, treeCache, transactions);
            return GetLastItemNames(itemIds, pathsByItem);
        }

        /// <summary>
        /// Each id is cast to int, the key type used for revision rows and tree nodes, and
        /// duplicate ids collapse into one entry.
        /// </summary>
        static HashSet<int> BuildItemIdsHashSet(long[] itemIds)
        {
            HashSet<int> testItemsHashSet = new HashSet<int>();

            foreach (long itemId in itemIds)
            {
                int testItemId = (int)itemId;
                testItemsHashSet.Add(testItemId);
            }

            return testItemsHashSet;
        }

        static List<int> GetSortedChangesetsToResolvePaths(
            uint orgId,
            RepId repId,
            HashSet<int> itemsToResolve,
            StorageFiles storageFiles)
        {
            List<RevisionRow> revisionRows = RevisionReader.Read(
                new FindByRevisionItemIds(itemsToResolve),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            HashSet<int> hashCsets = new HashSet<int>();
            HashSet<int> foundItems = new HashSet<int>();

            // Walking the rows from the end keeps, for each item, only the last row that has a
            // non-negative changeset. Rows with negative changeset ids are passed over, so an
            // earlier row of that item can still be chosen.
            for (int i = revisionRows.Count - 1; i >= 0; i--)
            {
                RevisionRow row = revisionRows[i];

                if (row.ChangesetId < 0)
                    continue;

                if (foundItems.Contains(row.ItemId))
                    continue;

                foundItems.Add(row.ItemId);
                hashCsets.Add(row.ChangesetId);
            }

            List<int> result = new List<int>(hashCsets);

            // Zero or one changeset needs no ordering.
            if (result.Count <= 1)
                return result;

            // Sorting then reversing gives descending order. Example: {7, 3, 12} becomes [12, 7,
            // 3], so changeset 12's tree is searched first.
            result.Sort();
            result.Reverse();
            return result;
        }

        static Dictionary<int, string> ResolvePaths(
            uint orgId,
            RepId repId,
            HashSet<int> itemsToResolve,
            List<int> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            using (TreeResolver treeResolver = new TreeResolver(
                orgId, repId, storageFiles, seidCache, childItemIndexCache,
                revisionIndexCache, itemNameCache, treeCache, transactions))
            {
                Dictionary<int, string> pathsByItem = new Dictionary<int, string>(itemsToResolve.Count);

                foreach (int csetId in csets)
                {
                    // Stops as soon as every item has a path, and later changesets are never read.
                    if (itemsToResolve.Count == 0)
                        return pathsByItem;

                    int revId = TreeReader.GetValidRootRevId(orgId, repId, csetId,
                        storageFiles, treeCache, transactions);

                    // -1 marks a changeset with no valid root revision, which is skipped.
                    if (revId == -1)
                        continue;

                    TreeNode node = TreeReader.Read(repId, revId, treeResolver);

                    if (node == null)
                        continue;

                    // Items found here leave itemsToResolve. Each item therefore keeps the path
                    // from the first tree in this order that contains it, which can belong to a
                    // higher changeset than the one its own row contributed.
                    ResolvePaths(node, itemsToResolve, pathsByItem);
                }

                return pathsByItem;
            }
        }

        static void ResolvePaths(
            TreeNode tree,
            HashSet<int> itemsToResolve,
            Dictionary<int, string> pathsByItem)
        {
            // The root itself gets the path "/". Its children are built as "" + "/" + name, so
            // "src" becomes "/src" and its child "a.cs" becomes "/src/a.cs".
            if (IsItemPathNeeded(tree, itemsToResolve))
            {
                ResolvePath((int)tree.RevInfo.ItemId, PATH_SEPARATOR,
                    itemsToResolve, pathsByItem);

                if (itemsToResolve.Count == 0)
                    return;
            }

            if (!tree.HasChildren)
                return;

            Queue<PendingDir> pendingDirs = new Queue<PendingDir>();
            // The root is queued with an empty path so its children become "/name" rather than
            // "//name".
            pendingDirs.Enqueue(new PendingDir(tree, string.Empty));

            while (pendingDirs.Count > 0)
            {
                PendingDir currentDir = pendingDirs.Dequeue();

                foreach (TreeNode node in currentDir.Node.Children)
                {
                    string nodePath = null;

                    if (IsItemPathNeeded(node, itemsToResolve))
                    {
                        nodePath = GetNodePath(currentDir.Path, node.Name);

                        ResolvePath((int)node.RevInfo.ItemId, nodePath,
                            itemsToResolve, pathsByItem);

                        if (itemsToResolve.Count == 0)
                            return;
                    }

                    if (node.HasChildren)
                    {
                        // The path is built here only when the node was not itself a match, so
                        // each path string is made at most once, and only for matches or
                        // directories still to be searched.
                        if (nodePath == null)
                            nodePath = GetNodePath(currentDir.Path, node.Name);

                        pendingDirs.Enqueue(new PendingDir(node, nodePath));
                    }
                }
            }
        }

        static string GetNodePath(string parentPath, string name)
        {
            return parentPath + PATH_SEPARATOR + name;
        }

        static bool IsItemPathNeeded(TreeNode node, HashSet<int> itemsToResolve)
        {
            // Nodes without RevInfo never match, but their children are still searched when the
            // node has any.
            return node.RevInfo != null &&
                itemsToResolve.Contains((int)node.RevInfo.ItemId);
        }

        static void ResolvePath(
            int itemId,
            string path,
            HashSet<int> itemsToResolve,
            Dictionary<int, string> pathsByItem)
        {
            // Removing the id means no later node with the same item, in this tree or another, can
            // replace the path already stored.
            itemsToResolve.Remove(itemId);
            pathsByItem[itemId] = path;
        }

        static string[] GetLastItemNames(long[] itemIds, Dictionary<int, string> pathsByItem)
        {
            string[] result = new string[itemIds.Length];
            for (int i = 0; i < itemIds.Length; i++)
            {
                string path;
                // Ids that no searched tree contained, including ids whose rows all had negative
                // changesets, get an empty string.
                if (!pathsByItem.TryGetValue((int)itemIds[i], out path))
                    path = string.Empty;

                result[i] = path;
            }

            return result;
        }

        /// <summary>
        /// A directory waiting in the breadth-first queue, together with its full path from the
        /// root.
        /// </summary>
        class PendingDir
        {
            internal string Path;
            internal TreeNode Node;

            public PendingDir(TreeNode node, string path)
            {
                Node = node;
                Path = path;
            }
        }
    }
}

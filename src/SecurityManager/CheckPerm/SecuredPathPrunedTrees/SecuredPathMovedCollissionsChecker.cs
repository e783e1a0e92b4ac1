/*
 * Refuses moves whose source and destination paths get different permissions on a branch with
 * secured paths, so that a moved item, or anything under it, cannot change visibility by being
 * moved. After early returns for administrators, for branches without secured paths and for
 * branches where every path has the same permissions, it builds a MovedPathFinder from the change
 * tree and an ItemNodeFinder from the server tree. For each moved item it compares the permissions
 * of its source and destination paths, then walks the item's subtree in the server tree breadth
 * first, comparing each child's path under both roots. The first mismatch logs and throws
 * CmException "SECURED_PATH_MOVED_COLLISSION" with the moved item's paths.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public static class SecuredPathMovedCollissionsChecker
    {
        public static void CheckMovedCollissions(
            RepId repId,
            long brId,
            IList<long> movedItemsIds,
            ChangedNode chgTree,
            TreeNode serverTree,
            SEID treeOwner,
            SEID currentUser,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever.IsAdministrator(currentUser))
                return;

            RelatedSecuredPathsFinder relatedSecuredPathsFinder =
                RelatedSecuredPathsFinder.Build(securedPathRetriever.GetRelatedSecuredPaths(repId, brId));

            if (!relatedSecuredPathsFinder.AreSecuredPathsDefined)
                return;

            BranchSecuredPathsPermissionsProvider permissionsProvider =
                BranchSecuredPathsPermissionsProvider.Build(
                    repId,
                    brId,
                    currentUser,
                    treeOwner,
                    seidRetriever,
                    aclRetriever,
                    securedPathRetriever,
                    permissionCalculator,
                    relatedSecuredPathsFinder);

            if (permissionsProvider.AllPathsHaveTheSamePermissions())
                return;

            // Reached only when some paths differ in permissions; an import is rejected here
            // before any tree is walked.
            if (CmCallContext.Current.IsImportCtx())
                throw new System.Exception(
                    "You don't have permissions to view parts of the repository, so you can't perform an import operation");

            ItemNodeFinder serverNodeFinder = ItemNodeFinder.Build(serverTree);

            MovedPathFinder movedPathFinder = MovedPathFinder.Build(chgTree);

            // A dictionary used as a set for quick membership tests; a repeated id in
            // movedItemsIds makes Add throw ArgumentException.
            Dictionary<long, object> movedItemsCache = BuildMovedItemsIdsCache(movedItemsIds);

            foreach (long movedItemId in movedItemsIds)
            {
                CheckMovedCollission(
                    movedItemId,
                    serverNodeFinder,
                    movedPathFinder,
                    permissionsProvider,
                    movedItemsCache);
            }
        }

        static Dictionary<long, object> BuildMovedItemsIdsCache(IList<long> movedItemsIds)
        {
            Dictionary<long, object> result = new Dictionary<long, object>();

            foreach (long itemId in movedItemsIds)
            {
                result.Add(itemId, null);
            }

            return result;
        }

        static void CheckMovedCollission(
            long movedItemId,
            ItemNodeFinder serverNodeFinder,
            MovedPathFinder pathFinder,
            BranchSecuredPathsPermissionsProvider permissionsProvider,
            Dictionary<long, object> movedItemsCache)
        {
            // The source path is rebuilt through the original parents in the change tree, the
            // destination path through the current parents.
            string srcPath = pathFinder.GetSourcePath(movedItemId);
            string dstPath = pathFinder.GetDestinationPath(movedItemId);

            if (!HaveSamePermissions(
                    srcPath, dstPath, permissionsProvider))
            {
                mLog.InfoFormat(
                    "The source '{0}' path and the destination '{1}' path haven't got the same permissions, " +
                    "so the moved from '{0}' to '{1}' is not allowed.",
                    srcPath, dstPath);
                throw new CmException("SECURED_PATH_MOVED_COLLISSION", srcPath, dstPath);
            }

            TreeNode serverNode = serverNodeFinder.FindItemNode(movedItemId);

            // Files and empty directories have no descendants whose permissions could differ, so
            // the item's own check is enough.
            if (serverNode == null || !serverNode.HasChildren)
                return;

            Queue<PendingDir> pendingDirs = new Queue<PendingDir>();
            pendingDirs.Enqueue(new PendingDir(srcPath, dstPath, serverNode));

            while (pendingDirs.Count > 0)
            {
                PendingDir pendingDir = pendingDirs.Dequeue();

                foreach (TreeNode child in pendingDir.ServerNode.Children)
                {
                    // Children that are themselves moved are skipped here; the outer loop gives
                    // them their own check with their own paths.
                    if (child.RevInfo != null && movedItemsCache.ContainsKey(child.RevInfo.ItemId))
                        continue;

                    // Both paths grow in step by appending the child name: source "/a" and
                    // destination "/b/c" with child "x" give "/a/x" and "/b/c/x".
                    string childSrcPath = pendingDir.SrcPath + "/" + child.Name;
                    string childDstPath = pendingDir.DstPath + "/" + child.Name;

                    if (!HaveSamePermissions(
                            childSrcPath, childDstPath, permissionsProvider))
                    {
                        mLog.InfoFormat(
                            "The source '{0}' path and the destination '{1}' path haven't got the " +
                            "same permissions, so the moved from '{2}' to '{3}' is not allowed.",
                            childSrcPath, childDstPath, srcPath, dstPath);
                        // The exception names the moved item's own paths, not the child; the log
                        // names both.
                        throw new CmException("SECURED_PATH_MOVED_COLLISSION", srcPath, dstPath);
                    }

                    // Only add the child if it has children (can't have a hidden branch if
                    // the directory is empty)
                    if (!child.HasChildren)
                        continue;

                    pendingDirs.Enqueue(
                            new PendingDir(childSrcPath, childDstPath, child));
                }
            }
        }

        static bool HaveSamePermissions(
            string srcPath,
            string dstPath,
            BranchSecuredPathsPermissionsProvider permissionsProvider)
        {
            Permission srcPathPermissions = permissionsProvider.GetPathPermissions(srcPath);
            Permission dstPathPermissions = permissionsProvider.GetPathPermissions(dstPath);

            return HaveSamePermissions(srcPathPermissions, dstPathPermissions);
        }

        /// <summary>
        /// Two nulls count as equal and a single null as different; otherwise the values returned
        /// by Get() are compared with ==.
        /// </summary>
        static bool HaveSamePermissions(
            Permission srcPathPermissions,
            Permission dstPathPermissions)
        {
            if (srcPathPermissions == null)
                return dstPathPermissions == null;

            if (dstPathPermissions == null)
                return false;

            return srcPathPermissions.Get() == dstPathPermissions.Get();
        }

        /// <summary>
        /// Work item for the breadth-first walk: a server directory with its matching source and
        /// destination paths.
        /// </summary>
        class PendingDir
        {
            internal readonly string SrcPath;
            internal readonly string DstPath;
            internal readonly TreeNode ServerNode;

            public PendingDir(
                string srcPath,
                string dstPath,
                TreeNode serverNode)
            {
                SrcPath = srcPath;
                DstPath = dstPath;
                ServerNode = serverNode;
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Security");
    }
}

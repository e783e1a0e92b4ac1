/*
 * Decides whether a user may check in a tree of changes on a branch, either throwing at the first
 * denied path or collecting every denial into a list. Both public entry points skip
 * administrators. They then build a per-branch permissions provider from the branch's related
 * secured paths, its owner and the retrievers, and stop early when the five change permissions
 * hold on every path. Otherwise the change tree is walked breadth first from "/", with each
 * child's path built from its parent's and checked against the provider. A null exception list
 * makes the walk throw, and a list makes it record the denial and carry on.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using SecurityManager.CheckPerm.SecuredPathPrunedTrees;

namespace SecurityManager.CheckPerm
{
    public class ChangesPermissionsChecker
    {
        /// <summary>
        /// Throwing variant: it passes a null list down, so the first denied path surfaces as a
        /// CmPathSecurityException raised from CheckPermissions.
        /// </summary>
        public static void CheckChanges(RepId repId, long brId, SEID currentUser,
            ChangedNode changedTree,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            if (seidRetriever.IsAdministrator(currentUser))
                return;

            // Related secured paths for the whole branch are fetched once here and handed to the
            // provider built below, which the tree walk then queries path by path.
            RelatedSecuredPathsFinder relatedSPList =
                RelatedSecuredPathsFinder.Build(securedPathRetriever.GetRelatedSecuredPaths(repId, brId));

            SEID brOwner = seidRetriever.GetOwner(new SOTRepObject(repId, brId));

            BranchSecuredPathsPermissionsProvider permissionProvider =
                BranchSecuredPathsPermissionsProvider.Build(
                    repId, brId, currentUser, brOwner,
                    seidRetriever, aclRetriever, securedPathRetriever, permissionCalculator,
                    relatedSPList);

            // Shortcut: when rm, change, add, move and ci are allowed on every path, no node in
            // the tree can be denied, so the walk is skipped.
            if (permissionProvider.ArePermissionsAllowedOnAllPaths(
                Permissions.rm | Permissions.change | Permissions.add | Permissions.move | Permissions.ci))
                return;

            CheckChangesPermissions(repId, changedTree, permissionProvider, null);
        }

        /// <summary>
        /// Collecting variant with the same preparation as CheckChanges, but each denial becomes a
        /// CheckinException in the returned list. An empty list means nothing was denied, which is
        /// also the result for administrators and for the all-paths shortcut.
        /// </summary>
        public static List<CheckinException> GetCheckinSecurityExceptions(RepId repId, long brId, SEID currentUser,
            ChangedNode changedTree,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever securedPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            List<CheckinException> exceptions = new List<CheckinException>();
            if (seidRetriever.IsAdministrator(currentUser))
                return exceptions;

            RelatedSecuredPathsFinder relatedSPList =
                RelatedSecuredPathsFinder.Build(securedPathRetriever.GetRelatedSecuredPaths(repId, brId));

            SEID brOwner = seidRetriever.GetOwner(new SOTRepObject(repId, brId));

            BranchSecuredPathsPermissionsProvider permissionProvider =
                BranchSecuredPathsPermissionsProvider.Build(
                    repId, brId, currentUser, brOwner,
                    seidRetriever, aclRetriever, securedPathRetriever, permissionCalculator,
                    relatedSPList);

            if (permissionProvider.ArePermissionsAllowedOnAllPaths(
                    Permissions.rm | Permissions.change | Permissions.add | Permissions.move | Permissions.ci))
                return exceptions;

            CheckChangesPermissions(repId, changedTree, permissionProvider, exceptions);

            return exceptions;
        }

        static void CheckChangesPermissions(RepId repId, ChangedNode changedTree,
            BranchSecuredPathsPermissionsProvider permissionsProvider,
            List<CheckinException> exceptions)
        {
            // A null tree means there is nothing to check.
            if (changedTree == null)
                return;

            // A checked-out root needs ci on "/". If that is denied, nothing below the root is
            // examined.
            if (changedTree.CheckedOut)
            {
                if (!CheckPermissions(repId, changedTree.ItemId, "/",
                        Permissions.ci, permissionsProvider, exceptions))
                    return;
            }

            // The queue gives breadth-first order, and each entry carries its node's full path so
            // that its children can build theirs.
            Queue<ChangedNodeWithPath> changedNodesWithPath = new Queue<ChangedNodeWithPath>();
            changedNodesWithPath.Enqueue(new ChangedNodeWithPath("/", changedTree));

            while (changedNodesWithPath.Count > 0)
            {
                ChangedNodeWithPath parentChangedNode = changedNodesWithPath.Dequeue();
                foreach (TreeChangedNode node in parentChangedNode.Node.Children)
                {
                    // Xlinked children are skipped together with everything under them.
                    if (node.Xlinked)
                        continue;

                    Permissions permissionToCheck = GetPermissionToCheck(node);

                    // The path is built only when a check is needed; otherwise it is built further
                    // down, if the node gets queued.
                    string nodePath = null;
                    if (permissionToCheck != Permissions.NO_PERMISSIONS)
                    {
                        nodePath = ConcatPath(parentChangedNode.Path, node.Name);
                        // A denied node is not queued, so its descendants get no checks of their
                        // own and add no further exceptions.
                        if (!CheckPermissions(
                                repId, node.ItemId, nodePath, permissionToCheck,
                                permissionsProvider, exceptions))
                            continue;
                    }

                    // Only nodes with children are queued, and the children of a move source are
                    // never visited.
                    if (node.HasChildren && !node.MovedSrc)
                        changedNodesWithPath.Enqueue(
                            new ChangedNodeWithPath(
                                nodePath ?? ConcatPath(parentChangedNode.Path, node.Name), node));
                }
            }
        }

        /// <summary>
        /// Returns true when the path grants every requested flag. Otherwise the second Check call
        /// reports the missing flags. For example, asking for ci|add where only ci is granted
        /// reports add, and that text goes into the exception together with the path.
        /// </summary>
        static bool CheckPermissions(
            RepId repId, object itemId, string path, Permissions permissionsToCheck,
            BranchSecuredPathsPermissionsProvider permissionsProvider,
            List<CheckinException> exceptions)
        {
            Permission pathPermissions = permissionsProvider.GetPathPermissions(path);
            if (pathPermissions.Check(permissionsToCheck))
                return true;

            Permissions deniedPermissions;
            pathPermissions.Check(permissionsToCheck, out deniedPermissions);
            CmPathSecurityException ex = new CmPathSecurityException(
                deniedPermissions.ToString(), path, repId);

            // With no list the denial is thrown. With a list it is recorded against the item, and
            // false tells the caller to skip the subtree.
            if (exceptions == null)
                throw ex;

            exceptions.Add(new CheckinException(itemId, ex));
            return false;
        }

        /// <summary>
        /// Maps a node's change kind to the flags it needs, starting from ci. An added node needs
        /// ci|add, a deleted node ci|rm, and a checked-out moved node ci|change|move. A normal
        /// checked-out leaf needs ci|change, and any other normal node needs NO_PERMISSIONS, so
        /// only its children matter. Added is tested before Deleted, so it wins if both are set.
        /// </summary>
        static Permissions GetPermissionToCheck(ChangedNode chg)
        {
            Permissions permissions = Permissions.ci;
            if (chg.Normal)
            {
                if (chg.CheckedOut && !chg.HasChildren)
                    return permissions | Permissions.change;

                return Permissions.NO_PERMISSIONS;
            }

            if (chg.Added)
                return permissions | Permissions.add;

            if (chg.Deleted)
                return permissions | Permissions.rm;

            if (chg.CheckedOut)
                permissions |= Permissions.change;

            if (chg.Moved)
                permissions |= Permissions.move;

            return permissions;
        }

        /// <summary>
        /// Avoids a double slash under the root: ("/", "src") gives "/src" and ("/src", "a.cs")
        /// gives "/src/a.cs".
        /// </summary>
        static string ConcatPath(string parentPath, string name)
        {
            if (parentPath == "/")
                return "/" + name;

            return parentPath + '/' + name;
        }

        /// <summary>
        /// Pairs a queued node with its full path, because the node itself only supplies its name.
        /// </summary>
        class ChangedNodeWithPath
        {
            internal readonly ChangedNode Node;
            internal readonly string Path;

            public ChangedNodeWithPath(string path, ChangedNode chgNode)
            {
                Path = path;
                Node = chgNode;
            }
        }

        const Permissions ALL_CHANGES_PERMISSIONS = Permissions.rm | Permissions.change |
            Permissions.add | Permissions.move | Permissions.ci;
    }
}

/*
 * Decides whether the current user may read a path on one branch, by asking a branch permissions
 * provider for that path's permissions and checking the read flag. BuildVisibilityChecker is the
 * only way to create one. When the branch has no related secured paths it stores a null provider,
 * and every query then answers visible without any lookup.
 */
using Codice.CM.Common;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public class PathVisibilityChecker : IPathVisibilityChecker
    {
        public bool AreAllPathsVisible()
        {
            // A null provider means the branch had no secured paths at build time, so nothing can
            // be hidden.
            if (mPermissionsProvider == null)
                return true;

            return mPermissionsProvider.ArePermissionsAllowedOnAllPaths(
                PERMISSIONS_TO_CHECK);
        }

        public bool IsPathVisible(string path)
        {
            if (mPermissionsProvider == null)
                return true;

            Permission permissions = mPermissionsProvider.GetPathPermissions(path);

            // A path with no resolved permissions is treated as visible, so only paths with an
            // explicit permission set can be hidden.
            if (permissions == null)
                return true;

            return permissions.Check(PERMISSIONS_TO_CHECK);
        }

        PathVisibilityChecker(BranchSecuredPathsPermissionsProvider permissionsProvider)
        {
            mPermissionsProvider = permissionsProvider;
        }

        public static PathVisibilityChecker BuildVisibilityChecker(
            RepId repId,
            long brId,
            SEID currentUser,
            SEID owner,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            RelatedSecuredPathsFinder relatedSecuredPathsFinder =
                RelatedSecuredPathsFinder.Build(
                    secPathRetriever.GetRelatedSecuredPaths(repId, brId));

            // Skips building the permissions provider, with its seid, ACL and calculator
            // collaborators, when there is nothing to restrict.
            if (!relatedSecuredPathsFinder.AreSecuredPathsDefined)
                return new PathVisibilityChecker(null);

            BranchSecuredPathsPermissionsProvider permissionsProvider =
                BranchSecuredPathsPermissionsProvider.Build(
                    repId,
                    brId,
                    currentUser,
                    owner,
                    seidRetriever,
                    aclRetriever,
                    secPathRetriever,
                    permissionCalculator,
                    relatedSecuredPathsFinder);

            return new PathVisibilityChecker(permissionsProvider);
        }

        readonly BranchSecuredPathsPermissionsProvider mPermissionsProvider;

        /// <summary>
        /// Visibility means read access only; changing this changes what every caller prunes or
        /// rejects.
        /// </summary>
        const Permissions PERMISSIONS_TO_CHECK = Permissions.read;
    }
}

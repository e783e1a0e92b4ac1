/*
 * Filters a DifferenceArray down to the differences whose full path the current user may read on a
 * branch. The first overload returns the input array itself, unchanged, for administrators and
 * when no path on the branch is hidden. Otherwise it rejects import contexts and delegates to the
 * second overload, which works with any IPathVisibilityChecker.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

using static SecurityManager.CheckPerm.CheckPermission;
using SecurityManager.CheckPerm.SecuredPathPrunedTrees;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    /// <summary>
    /// This class generates a new <see cref="Codice.CM.Common.Serialization.DifferenceArray"/> with only
    /// the differences that user has permission to see (to avoid showing not visible directories in incoming
    /// changes/integrate status and the same in the compare operation (that is based in incoming changes).
    /// </summary>
    public static class SecuredPathDifferencesPruner
    {
        public static DifferenceArray PruneDifferences(
            RepId repId,
            string rootPath,
            DifferenceArray diffs,
            long brId,
            SEID currentUser,
            SEID dstOwner,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            // Administrators return before any secured path lookup is made.
            if (seidRetriever.IsAdministrator(currentUser))
                return diffs;

            PathVisibilityChecker visibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                repId,
                brId,
                currentUser,
                dstOwner,
                seidRetriever,
                aclRetriever,
                secPathRetriever,
                permissionCalculator);

            if (visibilityChecker.AreAllPathsVisible())
                return diffs;

            // Reached only when some path is hidden; an import is then rejected outright instead
            // of receiving partial data.
            if (CmCallContext.Current.IsImportCtx())
                throw new System.Exception(
                    "You don't have permissions to view parts of the repository, so you can't perform an import operation");

            return PruneDifferences(
                rootPath,
                diffs,
                visibilityChecker);
        }

        public static DifferenceArray PruneDifferences(
            string rootPath,
            DifferenceArray diffs,
            IPathVisibilityChecker visibilityChecker)
        {
            // Always a new array, even when every difference survives, so this overload never
            // returns the input instance.
            DifferenceArray result = new DifferenceArray();

            foreach (Difference diff in diffs)
            {
                if (IsDifferenceVisible(rootPath, diff, visibilityChecker))
                    result.Add(diff);
            }

            return result;
        }

        static bool IsDifferenceVisible(
            string rootPath,
            Difference diff,
            IPathVisibilityChecker visibilityChecker)
        {
            // Diff paths are joined directly onto rootPath, so with root "/" the join is skipped
            // and the diff path is checked as is. For rootPath "/src" and diff path "/a.txt" the
            // checked path is "/src/a.txt".
            if (rootPath == "/")
                return visibilityChecker.IsPathVisible(diff.Path);

            string diffPath = rootPath + diff.Path;
            return visibilityChecker.IsPathVisible(diffPath);
        }
    }
}

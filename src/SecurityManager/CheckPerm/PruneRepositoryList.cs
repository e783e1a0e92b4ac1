/*
 * Filters a repository list down to the repositories the current user can view. Login failures for
 * unknown users, bad passwords or missing operation permission propagate; any other login
 * CmException yields an empty list. Administrators get the input back unchanged. For everyone
 * else, the permission cache is brought up to date once, and each repository's view permission is
 * read from it or computed into it.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using System.Linq;

namespace SecurityManager.CheckPerm
{
    public static class PruneRepositoryList
    {
        public static RepositoryInfo[] Prune(
            RepositoryInfo[] reps,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            PermissionCache permissionCache)
        {
            try
            {
                seidRetriever.CheckUserCanLogin(currentUser);
            }
            catch (CmException ex)
            {
                if (ex.KeyMessage == "SECURITY_USER_UNKNOWN"
                    || ex.KeyMessage == "SECURITY_INVALID_PASSWORD"
                    || ex.KeyMessage == "SECURITY_NO_PERM_FOR_OPERATION")
                    throw;

                return new RepositoryInfo[0];
            }

            if (seidRetriever.IsAdministrator(currentUser))
                return reps;

            // Must run before the loop, because the per-repository cache calls skip the reset
            // check.
            permissionCache.EnsureIsUpToDate();

            List<RepositoryInfo> pruned = null;
            // Iterates backwards so RemoveAt keeps the remaining indices valid on the lazily made
            // copy. For example, [A,B,C] with only B hidden copies the array at i=1 and removes
            // index 1, giving [A,C]. If nothing is hidden, the same array instance is returned.
            for (int i = reps.Length - 1; i >= 0; i--)
            {
                if (!IsRepositoryVisible(
                    reps[i],
                    currentUser,
                    seidRetriever, aclRetriever, permissionCalculator,
                    permissionCache))
                {
                    if (pruned == null)
                        pruned = new List<RepositoryInfo>(reps);

                    pruned.RemoveAt(i);
                }
            }

            if (pruned == null)
                return reps;

            return pruned.ToArray();
        }

        static bool IsRepositoryVisible(
            RepositoryInfo repInfo,
            SEID currentUser,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            PermissionCache permissionCache)
        {
            try
            {
                // Repositories whose name starts with __DELETED__ are hidden without any ACL
                // lookup.
                if (repInfo.Name.StartsWith("__DELETED__"))
                    return false;

                // Cache entries are keyed by the current user's SEID alone, though they are
                // computed from the user, EVERYBODY, owner and group SEIDs.
                Permission perm = permissionCache.GetRepositoryPermissionWithouCheckIsUpToDate(
                    repInfo.Id,
                    currentUser);

                if (perm != null)
                    return perm.Check(Permissions.view);

                Acl repAcl = aclRetriever.GetAcl(new SOTRepository(repInfo.Id));
                List<SEID> seids = SeidsToCheckPermissions.Get(currentUser, repInfo.Owner, seidRetriever);
                perm = permissionCalculator.GetPermission(repAcl, seids);

                // A null permission hides the repository and is not cached.
                if (perm == null)
                    return false;

                permissionCache.AddRepositoryPermissionWithouCheckIsUpToDate(repInfo.Id, currentUser, perm);
                return perm.Check(Permissions.view);
            }
            catch (CmException ex)
            {
                // This error keeps the repository visible; any other CmException hides it, while
                // other exception types propagate.
                if (ex.KeyMessage == "REPOSITORY_WASNT_UPGRADED_CORRECTLY")
                    return true;

                return false;
            }
        }
    }
}

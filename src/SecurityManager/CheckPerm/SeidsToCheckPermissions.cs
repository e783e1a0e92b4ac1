/*
 * Builds the SEID list that a permission calculation matches ACL entries against. It holds the
 * user, EVERYBODY unless the user is EVERYBODY, OWNER when an owner is given and the user owns it,
 * and then the user's groups.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace SecurityManager.CheckPerm
{
    internal static class SeidsToCheckPermissions
    {
        internal static List<SEID> Get(
            SEID currentUser,
            SEID owner,
            CheckPermission.IPermissionSeidRetriever seidRetriever)
        {
            List<SEID> result = new List<SEID>();
            result.Add(currentUser);

            if (!currentUser.Equals(SEIDConsts.EVERYBODY_SEID))
                result.Add(SEIDConsts.EVERYBODY_SEID);

            if (owner != null && seidRetriever.IsOwner(owner, currentUser))
                result.Add(SEIDConsts.OWNER_SEID);

            result.AddRange(seidRetriever.GetSEIDGroups(currentUser));

            return result;
        }
    }
}

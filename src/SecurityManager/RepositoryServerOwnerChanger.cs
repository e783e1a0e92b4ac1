/*
 * Resets the repository server's security: EVERYBODY gets ALL_PERMISSIONS and no denials or
 * overrides through the current organization's PermissionChanger, and then EVERYBODY becomes the
 * server owner.
 */
using Codice.CM.Common;

using SecurityManager;
using Codice.CM.Server;

namespace SecurityManager
{
    public static class RepositoryServerOwnerChanger
    {
        public static void Reset()
        {
            SecurityFactory.GetPermissionChanger().SetPermissions(
                new SOTRepositoryServer(),
                SEIDConsts.EVERYBODY_SEID,
                Permissions.ALL_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS);

            SecurityFactory.SetRepositoryServerOwner(SEIDConsts.EVERYBODY_SEID);
        }
    }
}

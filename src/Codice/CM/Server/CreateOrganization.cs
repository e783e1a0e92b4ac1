/*
 * Creates an organization. It registers the name and id, then switches to a call context that
 * names the organization and its owner, and runs repository-data creation there. When creation
 * returns true, it makes the owner the owner of the repository server and grants default group
 * permissions. The caller's previous call context is restored in a finally block, so it comes back
 * even when a step throws.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    internal static class CreateOrganization
    {
        internal static void WithId(
            uint id,
            string organizationName,
            string ownerName)
        {
            // Registration happens before the context switch and is not undone if a later step
            // throws or creation returns false.
            RegisterOrganization.WithId(id, organizationName);

            CmCallContext oldCallContext = CmCallContext.Current.Get();
            try
            {
                // The owner SEID is built with false, where the two group SEIDs below pass true.
                SEID ownerSeid = new SEID(ownerName, false);

                CmCallContext.Current.SetNewCallContext(organizationName,
                    new Credentials(ownerSeid, ServerConf.Get().GetSEIDWorkingMode()));

                // On false, no owner or permissions are set, and the finally block still restores
                // the caller's context.
                if (!RepositoryStoreFactory.Get().CreateRepositoriesData())
                    return;

                SetOrganizationPermissions(ownerSeid);
            }
            finally
            {
                CmCallContext.Current.Set(oldCallContext);
            }
        }

        /// <summary>
        /// Works on the repository server object. It sets the owner, grants Administrators every
        /// permission, grants Developers a fixed allow mask with the other three masks empty, and
        /// then removes the EVERYBODY entry.
        /// </summary>
        static void SetOrganizationPermissions(SEID owner)
        {
            IRepositoryHandler repositoryHandler =
                (IRepositoryHandler)ServiceGarage.Get().
                    FindService("RepositoryHandler");

            RepositoryServerInfo repositoryServerInfo =
                repositoryHandler.GetRepositoryServerInfo();

            ISecurityHandler securityHandler =
                (ISecurityHandler)ServiceGarage.Get().
                    FindService("SecurityHandler");

            securityHandler.SetOwner(repositoryServerInfo, owner);

            SEID administratorsGroup =
                new SEID(DefaultGroups.Administrators, true);
            SEID developersGroup =
                new SEID(DefaultGroups.Developers, true);

            securityHandler.SetPermissions(
                repositoryServerInfo,
                administratorsGroup,
                Permissions.ALL_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS);

            securityHandler.SetPermissions(
                repositoryServerInfo,
                developersGroup,
                Permissions.view | // browse
                    Permissions.rm | // remove
                    Permissions.read | // read
                    Permissions.rename | // rename
                    Permissions.change | // swi
                    Permissions.add | // add
                    Permissions.mktoplevelbranch | // new branch
                    Permissions.mkattr | // add attribute
                    Permissions.mklabel | // new label
                    Permissions.replicateread | // repli
                    Permissions.replicatewrite | // replicate in destination repositories
                    Permissions.move | // move
                    Permissions.rmattr |
                    Permissions.rmlabel |
                    Permissions.ci | // ci
                    Permissions.applylabel | // applylabel
                    Permissions.mergefrom | // mergefrom
                    Permissions.mkchildbranch | // new cs
                    Permissions.applyattr |
                    Permissions.changecomment |
                    Permissions.configlocks,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS,
                Permissions.NO_PERMISSIONS);

            // Removing the EVERYBODY entry means rights on the server object no longer come from
            // that entry, only from the entries set above or others already present.
            securityHandler.RemovePermissions(
                repositoryServerInfo, SEIDConsts.EVERYBODY_SEID);
        }

        /// <summary>
        /// The two group SEIDs in SetOrganizationPermissions are built from these names with the
        /// group flag set to true.
        /// </summary>
        private static class DefaultGroups
        {
            internal const string Administrators = "Administrators";
            internal const string Developers = "Developers";
        }
    }
}

/*
 * Backs the admin console's security settings: the console password, kept in a file through
 * AdminPassStorage, and the repository server owner, read or reset through the server's security
 * manager. SecurityConfiguration is the entry point and hands owner work to SecurityServerAdmin.
 * SecurityServerAdmin runs each security-manager call inside ExecuteServerTransactedCall.Run and
 * carries any result out through a local captured by the delegate.
 */
using System;

using AdminConsolePwd;

using Codice.CM.Common;
using Codice.CM.Server;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Security
{
    public class SecurityConfiguration
    {
        internal static SecurityConfigurationModel Load(string webAdminFile)
        {
            return new SecurityConfigurationModel
            {
                Password = ReadPassword(webAdminFile),
                ServerAdmin = GetServerAdmin(),
            };
        }

        internal static bool PasswordExists(string webAdminFile)
        {
            string password = ReadPassword(webAdminFile);
            return !string.IsNullOrEmpty(password);
        }

        /// <summary>
        /// This is an exact, case-sensitive comparison against the stored value. Because a missing
        /// password reads as empty, only an empty string matches when none is stored.
        /// </summary>
        internal static bool IsValidPassword(string passwordToCheck, string webAdminFile)
        {
            string password = ReadPassword(webAdminFile);
            return passwordToCheck == password;
        }

        internal static void ChangePassword(string password, string webAdminFile)
        {
            AdminPassStorage.StorePassword(password, webAdminFile);
        }

        static string GetServerAdmin()
        {
            return SecurityServerAdmin.GetRepositoryServerOwnerName();
        }

        /// <summary>
        /// A null from storage becomes the empty string, which is what PasswordExists tests for.
        /// </summary>
        static string ReadPassword(string webAdminFile)
        {
            return AdminPassStorage.GetPassword(webAdminFile) ?? string.Empty;
        }

        internal static void ResetServerAdmin()
        {
            SecurityServerAdmin.ResetRepositoryServerOwner();
        }
    }

    internal static class SecurityServerAdmin
    {
        internal static SEID GetRepositoryServerOwner()
        {
            SEID ownerSEID = null;

            ExecuteServerTransactedCall.Run(
                delegate
                {
                    ownerSEID = SecurityManager.SecurityFactory.GetRepositoryServerOwner();
                });

            return ownerSEID;
        }

        internal static string GetRepositoryServerOwnerName()
        {
            string owner = null;

            ExecuteServerTransactedCall.Run(
                delegate
                {
                    SEID ownerSEID = SecurityManager.SecurityFactory.GetRepositoryServerOwner();
                    owner = GetNameFromSeid(ownerSEID);
                });

            return owner;
        }

        internal static void ResetRepositoryServerOwner()
        {
            ExecuteServerTransactedCall.Run(
                delegate
                {
                    SecurityManager.RepositoryServerOwnerChanger.Reset();
                });
        }

        /// <summary>
        /// A null SEID gives an empty name. The everybody and owner constants map straight to their
        /// fixed names without a lookup, and any other SEID is resolved by the security factory's
        /// name lookup.
        /// </summary>
        static string GetNameFromSeid(SEID seid)
        {
            if (seid == null)
                return string.Empty;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID_NAME;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return SEIDConsts.OWNER_SEID_NAME;

            return SecurityManager.SecurityFactory.GetNameFromSeid().GetNameFromSeid(seid);
        }
    }
}

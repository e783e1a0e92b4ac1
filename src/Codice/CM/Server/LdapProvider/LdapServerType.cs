/*
 * Maps a configured server type string to the TypeOfLDAPServer enum by exact, case-sensitive
 * comparison with the enum member names. 'ActiveDirectory' and 'LDAP' are accepted, while 'ldap'
 * or any other text raises NotSupportedException.
 */
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    static class LdapServerType
    {

        internal static bool IsActiveDirectory(string typeOfServer)
        {
            return typeOfServer == mActiveDirectoryServer;
        }
        internal static bool IsLdap(string typeOfServer)
        {
            return typeOfServer == mLdapServer;
        }
        internal static TypeOfLDAPServer GetServerType(string typeOfServer)
        {
            if (IsActiveDirectory(typeOfServer))
                return TypeOfLDAPServer.ActiveDirectory;
            if (IsLdap(typeOfServer))
                return TypeOfLDAPServer.LDAP;

            throw new System.NotSupportedException(
                        string.Format("LDAP server type {0} is not supported.", typeOfServer));
                
        }

        /// <summary>
        /// Member names cached from Enum.ToString; these are the only strings the checks accept.
        /// </summary>
        static string mActiveDirectoryServer =
                TypeOfLDAPServer.ActiveDirectory.ToString();

        static string mLdapServer =
                TypeOfLDAPServer.LDAP.ToString();
    }
}

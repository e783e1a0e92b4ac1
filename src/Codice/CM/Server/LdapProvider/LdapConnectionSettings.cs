/*
 * Holds what is needed to reach and bind to a directory server: server type, host, port, search
 * base, credentials and a bind distinguished name. Instances come from stored LdapParameters
 * through BuildFromLdapParameters, or are copied per login through BuildForUser, which keeps the
 * server part and swaps in the user's credentials. Every field is readonly except the bind DN,
 * which SetUserDistinguishedName can replace after construction. The bind DN is volatile so that a
 * value written by one thread is seen by other threads reading UserDistinguishedName.
 */
using System;

using Codice.LogWrapper;

using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    public class LdapConnectionSettings
    {
        public readonly TypeOfLDAPServer TypeOfServer;
        public readonly string Server;
        public readonly int Port;
        public readonly string UserName;
        public readonly string Password;
        public readonly string BaseSearch;

        public readonly bool IsAnonymousAccessAllowed;

        private LdapConnectionSettings(
            TypeOfLDAPServer typeOfServer,
            string server, int port,
            string baseSearch,
            bool bIsAnonymousAccessAllowed,
            string userName, string password, string userDistinguishedName)
        {
            TypeOfServer = typeOfServer;
            Server = server;
            Port = port;
            UserName = userName;
            Password = password;
            BaseSearch = baseSearch;
            mUserDistinguishedName = userDistinguishedName;
            IsAnonymousAccessAllowed = bIsAnonymousAccessAllowed;
        }

        /// <summary>
        /// GetDcDomain turns the domain into the search base, while the bind DN is derived from the
        /// unconverted domain.
        /// </summary>
        public static LdapConnectionSettings BuildFromLdapParameters(LdapParameters ldapParameters)
        {
            TypeOfLDAPServer typeOfLdapServer = LdapServerType.GetServerType(ldapParameters.typeOfServer);

            return new LdapConnectionSettings(
                typeOfLdapServer,
                ldapParameters.server,
                ldapParameters.port,
                LdapDomainConverter.GetDcDomain(ldapParameters.domain),
                AllowAnonymousAccess(ldapParameters.username, typeOfLdapServer),
                ldapParameters.username,
                ldapParameters.password,
                TryGetUserDistinguishedName(
                    ldapParameters.username,
                    ldapParameters.domain,
                    typeOfLdapServer));
        }

        /// <summary>
        /// Anonymous access is copied from the server settings, not recomputed for the new user
        /// name. The bind DN is derived from BaseSearch, where BuildFromLdapParameters uses the raw
        /// domain.
        /// </summary>
        public static LdapConnectionSettings BuildForUser(
            string userName, string password, LdapConnectionSettings serverSettings)
        {
            return new LdapConnectionSettings(
                serverSettings.TypeOfServer,
                serverSettings.Server,
                serverSettings.Port,
                serverSettings.BaseSearch,
                serverSettings.IsAnonymousAccessAllowed,
                userName, password,
                TryGetUserDistinguishedName(userName, serverSettings.BaseSearch, serverSettings.TypeOfServer));
        }

        public string UserDistinguishedName { get { return mUserDistinguishedName; } }

        public bool IsUserDistinguishedNameAvailable()
        {
            return !string.IsNullOrEmpty(mUserDistinguishedName);
        }

        /// <summary>
        /// Active Directory never allows anonymous access. On other types it is allowed only when
        /// the configured user name does not parse as a DN, so admin, which has no '=', gives true.
        /// </summary>
        public static bool AllowAnonymousAccess(string userName, TypeOfLDAPServer typeOfServer)
        {
            if (typeOfServer == TypeOfLDAPServer.ActiveDirectory)
                return false;

            return TryParseDnFromUsername(userName) == null;
        }

        /// <summary>
        /// The rules are tried in order. LDAP first tries to parse the name as a DN. Then any name
        /// containing @ is returned as given. Only Active Directory falls through to
        /// user@dotted-domain, so jdoe gives jdoe@ plus GetDottedDomain(domain) on Active Directory
        /// and null on LDAP.
        /// </summary>
        public static string TryGetUserDistinguishedName(
            string userName, string domain, TypeOfLDAPServer typeOfServer)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            if (typeOfServer == TypeOfLDAPServer.LDAP)
            {
                string dn = TryParseDnFromUsername(userName);

                if (dn != null)
                    return dn;
            }

            if (userName.IndexOf("@") != -1)
                return userName;

            if (typeOfServer != TypeOfLDAPServer.ActiveDirectory)
                return null;

            return userName + "@" + LdapDomainConverter.GetDottedDomain(domain);
        }

        internal void SetUserDistinguishedName(string dn)
        {
            mUserDistinguishedName = dn;
        }

        /// <summary>
        /// The '=' check skips the parse attempt for plain names. A parse failure is logged at
        /// debug level and yields null; a success returns Dn.ToString() of the parsed value.
        /// </summary>
        static string TryParseDnFromUsername(string userName)
        {
            if (userName.IndexOf('=') == -1)
                return null;

            try
            {
                return new Novell.Directory.Ldap.Utilclass.Dn(userName).ToString();
            }
            catch (Exception ex)
            {
                log.DebugFormat(
                    "The userName is not a valid DN",
                    userName, ex.Message, ex.StackTrace);

                return null;
            }
        }

        static readonly ILog log = LogManager.GetLogger("LdapProvider");

        volatile string mUserDistinguishedName;
    }
}

/*
 * Static helpers that open, authenticate, test, keep alive and query connections to an LDAP or
 * Active Directory server through the Novell LDAP library. Connect picks SSL from the port before
 * opening the socket. BindConnection then binds anonymously, with the configured distinguished
 * name, or with the raw user name, which it writes back into the shared LdapConnectionSettings.
 * Searches go through EnsureConnectionIsAlive so that a closed or unbound connection is reopened
 * first. GetLdapEntriesFromLdapSearchResults drains results into a list and turns server errors
 * into CmException codes, while the access checks bind with user credentials and report failures
 * as INVALID_CREDENTIALS.
 */
using System;
using System.Collections.Generic;

using Novell.Directory.Ldap;

using Codice.CM.Common;

using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal static class LdapOperations
    {
        /// <summary>
        /// Opens the connection and binds it as two separate steps. When bThrowException is true,
        /// the first failure propagates unchanged. When it is false, each failure is logged as
        /// fatal and the method carries on, so a failed connect is still followed by a bind attempt
        /// and the caller gets no signal that either step failed.
        /// </summary>
        internal static void Connect(LdapConnection connection,
                                     LdapConnectionSettings connSettings,
                                     LdapConstraints timeoutConstraints,
                                     bool bThrowException)
        {
            string server = connSettings.Server;
            try
            {
                Connect(
                    connection,
                    connSettings.Server,
                    connSettings.Port);
            }
            catch (Exception e)
            {
                if (bThrowException)
                    throw;
                mLog.FatalFormat("Could not connect to LDAP server."
                                + " Invalid server {0}", server);
                LdapExceptionLogger.LogError(e, "Connect " + server);
            }

            try
            {
                BindConnection(connection, connSettings, timeoutConstraints);
            }
            catch (Exception e)
            {
                if (bThrowException)
                    throw;
                mLog.FatalFormat("Could not connect to LDAP server."
                                + " Invalid credentials tryingto log-in into {0}: {1}",
                                     server, e.Message);
                LdapExceptionLogger.LogError(e, "BindConnection " + server);
            }
        }

        /// <summary>
        /// Uses a throwaway connection to validate the settings. A connect failure becomes
        /// CmException INVALID_SERVER. Any later failure is rewrapped by the second catch as
        /// INVALID_CREDENTIALS with the inner message, including the NO_SUCH_USER raised here and
        /// the NotSupportedException for unknown server types.
        /// </summary>
        internal static void TestConnection(
            LdapConnectionSettings connSettings,
            LdapSearchConstraints timeoutConstraint,
            string userDisplayNameAttribute,
            string nameFilterOverride)
        {
            int startTick = Environment.TickCount;

            mLog.InfoFormat("Testing connection");
            LdapConnection conn = new LdapConnection();

            try
            {
                Connect(
                    conn,
                    connSettings.Server,
                    connSettings.Port);
            }
            catch (Exception e)
            {
                LdapExceptionLogger.LogError(e, "TestConnection");
                throw new CmException("INVALID_SERVER",
                                    connSettings.Server);
            }

            try
            {
                BindConnection(conn, connSettings, timeoutConstraint);

                // Active Directory is checked by searching BaseSearch for the configured user with
                // the member name filter. Plain LDAP goes through CheckLdapAccess instead, which
                // also rebinds as that user.
                if (connSettings.TypeOfServer ==
                    Codice.CM.SEIDInfo.TypeOfLDAPServer.ActiveDirectory)
                {
                    ILdapSearchResults search = Search(connSettings.BaseSearch,
                        NameFilter.BuildMemberNameFilter(
                        AttributeResolver.ScapeFilterToken(connSettings.UserName),
                        userDisplayNameAttribute, nameFilterOverride),
                        timeoutConstraint, conn);

                    LdapEntry result = NameFilter.GetBestLdapEntryForNameFilter(
                        GetLdapEntriesFromLdapSearchResults(search),
                        userDisplayNameAttribute, connSettings.UserName);

                    // Null means the search found nothing, or found several entries and none
                    // matched on any attribute that GetBestLdapEntryForNameFilter compares.
                    if (result == null)
                        throw new CmException("NO_SUCH_USER",
                            connSettings.UserName);
                }
                else if (connSettings.TypeOfServer ==
                        Codice.CM.SEIDInfo.TypeOfLDAPServer.LDAP)
                {
                    CheckLdapAccess(conn, connSettings, timeoutConstraint,
                        userDisplayNameAttribute, nameFilterOverride);
                }
                else
                {
                    throw new NotSupportedException(
                        String.Format("LDAP server type {0} is not supported.",
                        connSettings.TypeOfServer));
                }
            }
            catch (Exception e)
            {
                LdapExceptionLogger.LogError(e, "TestConnection");
                throw new CmException("INVALID_CREDENTIALS", e.Message);
            }
            finally
            {
                // Runs both on success and on the INVALID_CREDENTIALS path, so the test connection
                // is released and the elapsed time is logged either way.
                DisconnectConnection(conn);
                mLog.InfoFormat("Connection testing finished in {0} ms",
                                    (Environment.TickCount - startTick));
            }
        }

        /// <summary>
        /// When the settings lack a distinguished name, this resolves one and stores it in
        /// connSettings, so later binds reuse it without searching again. It then binds as that
        /// user, which leaves the connection authenticated as the user rather than as whatever
        /// identity ran the search. Every failure, including the empty-password check, surfaces as
        /// INVALID_CREDENTIALS.
        /// </summary>
        internal static void CheckLdapAccess(LdapConnection conn,
                                             LdapConnectionSettings connSettings,
                                             LdapSearchConstraints timeoutConstraints,
                                             string userDisplayNameAttribute,
                                             string nameFilterOverride)
        {
            int startTick = Environment.TickCount;
            mLog.InfoFormat("Checking Ldap access");

            try
            {
                if (!connSettings.IsUserDistinguishedNameAvailable())
                {
                    connSettings.SetUserDistinguishedName(
                        FindLdapUserDistinguishedName(
                            conn, connSettings, timeoutConstraints,
                            userDisplayNameAttribute,
                            nameFilterOverride));
                }

                // Rejected before Bind because LDAP treats a simple bind with a name and an empty
                // password as an unauthenticated bind, which a server may accept without checking
                // any password.
                if (string.IsNullOrEmpty(connSettings.Password))
                    throw new CmException("LDAP_EMPTY_PASSWORD");

                conn.Bind(connSettings.UserDistinguishedName,
                        connSettings.Password,
                        timeoutConstraints);

                mLog.InfoFormat("Ldap access checked in {0} ms",
                                (Environment.TickCount - startTick));
            }
            catch (Exception e)
            {
                LdapExceptionLogger.LogError(e, "LDAP CheckLdapAccess");
                throw new CmException(
                    "INVALID_CREDENTIALS", e.Message);
            }
        }
        /// <summary>
        /// Binds as the user whose distinguished name is already in the settings and, unlike
        /// CheckLdapAccess, never looks the name up. An INVALID_CREDENTIALS result whose message
        /// carries the marker tested by IsWorkstationException is not treated as a failure; the
        /// connection is bound with the server-level credentials from the server configuration
        /// instead. Any other error is logged and thrown as INVALID_CREDENTIALS.
        /// </summary>
        internal static void CheckActiveDirectoryAccess(
                    LdapConnection conn,
                    LdapConnectionSettings connSettings,
                    LdapSearchConstraints timeoutConstraints)
        {
            int startTick = Environment.TickCount;
            mLog.InfoFormat("Checking AD access");

            try
            {
                if (string.IsNullOrEmpty(connSettings.Password))
                    throw new CmException("LDAP_EMPTY_PASSWORD");

                conn.Bind(connSettings.UserDistinguishedName,
                        connSettings.Password,
                        timeoutConstraints);
            }
            catch (LdapException ex)
            {
                // LogExceptionAndThrowCmException always throws, so the fallback below runs only
                // in the workstation case.
                if (!IsWorkstationException(ex))
                    LogExceptionAndThrowCmException(ex);

                CheckAccessUsingServerCredentials(
                        conn, connSettings, timeoutConstraints);
            }
            catch (Exception ex)
            {
                LogExceptionAndThrowCmException(ex);
            }

            mLog.InfoFormat("AD access checked in {0} ms",
                            (Environment.TickCount - startTick));
        }

        /// <summary>
        /// Makes sure the connection is connected and bound, searches BaseSearch with the caller's
        /// filter and returns every readable entry as a list. An LDAP error other than a referral
        /// while reading ends in a CmException from ManageLdapException.
        /// </summary>
        internal static List<LdapEntry> Search(LdapConnection connection,
                                               LdapConnectionSettings connectionSettings,
                                               string filter,
                                               LdapSearchConstraints searchConstraints)

        {

            int startTick = Environment.TickCount;

            ILdapSearchResults results = SearchWithoutProcessResult(
                connection,
                connectionSettings,
                filter,
                searchConstraints);

            List<LdapEntry> result = GetLdapEntriesFromLdapSearchResults(results);

            mLog.DebugFormat("Search finished in {0} ms",
                (Environment.TickCount - startTick));

            return result;
        }

        /// <summary>
        /// Returns the raw result set for callers that iterate it themselves. Reconnect or rebind
        /// failures surface as LDAP_RECONNECT_EXCEPTION before any search is sent.
        /// </summary>
        internal static ILdapSearchResults SearchWithoutProcessResult(LdapConnection connection,
                                                                      LdapConnectionSettings parameters,
                                                                      string filter,
                                                                      LdapSearchConstraints searchConstraints)
        {
            EnsureConnectionIsAlive(connection, parameters, searchConstraints);

            return Search(parameters.BaseSearch,
                filter, searchConstraints, connection);
        }

        /// <summary>
        /// Runs a subtree search from baseSearch. The null attribute list asks for all attributes,
        /// and false requests values as well as attribute types. This overload does not check the
        /// connection state, so callers have to ensure the connection is connected and bound first.
        /// </summary>
        internal static ILdapSearchResults Search(string baseSearch,
                                                      string filter,
                                                      LdapSearchConstraints constraints,
                                                      LdapConnection conn)
        {
            return conn.Search(baseSearch, LdapConnection.SCOPE_SUB, filter, null, false, constraints);
        }

        /// <summary>
        /// Binds again with the DN and password from the settings, so a connection last bound under
        /// another identity is authenticated as the configured one again. Failures are only logged
        /// at debug level and swallowed, leaving whatever bind state the failed attempt produced.
        /// </summary>
        internal static void RestoreCredentials(LdapConnection conn,
                                                LdapConnectionSettings connnectionSettings,
                                                LdapSearchConstraints timeoutConstraint)
        {
            try
            {
                conn.Bind(connnectionSettings.UserDistinguishedName,
                        connnectionSettings.Password,
                        timeoutConstraint);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Credentials cannot be restored. Error: {0} {1}",
                    ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reconnects when the connection is not connected and binds when it is not bound, using
        /// the same BindConnection rules as the initial setup. Any error is logged and replaced by
        /// CmException LDAP_RECONNECT_EXCEPTION naming the server.
        /// </summary>
        internal static void EnsureConnectionIsAlive(LdapConnection connection,
                                                     LdapConnectionSettings connnectionSettings,
                                                     LdapConstraints timeoutContraints)
        {
            int startTick = Environment.TickCount;
            bool bConnectionWasRecovered = false;
            try
            {
                if (!connection.Connected)
                {
                    Connect(
                        connection,
                        connnectionSettings.Server,
                        connnectionSettings.Port);

                    bConnectionWasRecovered = true;
                }

                // An already bound connection needs nothing more; the finally block below still
                // runs on this early return.
                if (connection.Bound)
                    return;

                BindConnection(
                    connection, connnectionSettings, timeoutContraints);

                bConnectionWasRecovered = true;
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex);
                throw new CmException(
                            "LDAP_RECONNECT_EXCEPTION",
                            connnectionSettings.Server);
            }
            finally
            {
                // Timing is logged only when a reconnect or a bind actually happened, so the
                // common already-alive path stays quiet.
                if (bConnectionWasRecovered)
                {
                    mLog.DebugFormat("EnsureConnectionIsAlive took {0} ms",
                        (Environment.TickCount - startTick));
                }
            }
        }

        /// <summary>
        /// Reads a single entry. An LdapException is logged and turned into null, so a read error
        /// looks the same to callers as an exhausted result set.
        /// </summary>
        internal static LdapEntry GetNextEntry(
            ILdapSearchResults result)
        {
            try
            {
                return result.Next();
            }
            catch (LdapException ex)
            {
                LdapExceptionLogger.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Drains the result set into a list. Null entries are skipped, and referral errors are
        /// logged and skipped so the loop moves on to the next item. Any other LdapException goes
        /// to ManageLdapException, which always throws, so the partial list is abandoned.
        /// </summary>
        internal static List<LdapEntry> GetLdapEntriesFromLdapSearchResults(
            ILdapSearchResults search)
        {
            int startTick = Environment.TickCount;

            List<LdapEntry> result = new List<LdapEntry>();

            while (search.HasMore())
            {
                try
                {
                    LdapEntry entry = search.Next();

                    if (entry == null)
                        continue;

                    result.Add(entry);
                }
                catch (LdapReferralException e)
                {
                    LdapExceptionLogger.LogError(e);
                }
                catch (LdapException ex)
                {
                    LdapExceptionLogger.LogError(ex);
                    ManageLdapException(ex);
                }
            }

            mLog.DebugFormat("LdapSearchResult processed in {0} ms",
                (Environment.TickCount - startTick));

            return result;
        }

        /// <summary>
        /// Disconnect errors are logged and swallowed, so this can run from finally blocks without
        /// replacing the exception already in flight.
        /// </summary>
        internal static void DisconnectConnection(LdapConnection connection)
        {
            try
            {
                connection.Disconnect();
                mLog.InfoFormat("Disconnecting connection");

            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "Disconnecting connection");
            }
        }

        /// <summary>
        /// Returns true only for INVALID_CREDENTIALS results whose server error text contains the
        /// 'data 531' marker; every other result code returns false.
        /// </summary>
        static bool IsWorkstationException(LdapException lex)
        {
            if (lex.ResultCode != LdapException.INVALID_CREDENTIALS)
                return false;

            return lex.LdapErrorMessage.Contains("data 531");
        }

        /// <summary>
        /// Parses the server's SecurityConfig string into LDAP parameters and layers its username
        /// and password over connSettings, then binds with them. A failed bind becomes
        /// INVALID_CREDENTIALS. On success the connection stays bound as that configured account,
        /// not as the user whose bind was refused.
        /// </summary>
        static void CheckAccessUsingServerCredentials(
                        LdapConnection conn,
                        LdapConnectionSettings connSettings,
                        LdapSearchConstraints timeoutConstraints)
        {
            Codice.CM.SEIDInfo.LdapParameters parameters =
                Codice.CM.SEIDInfo.LdapParameters.FromString(
                    ServerConf.Get().GetServerConfigData().SecurityConfig);

            LdapConnectionSettings connSettingUser =
                LdapConnectionSettings.BuildForUser(
                    parameters.username, parameters.password, connSettings);

            try
            {
                conn.Bind(connSettingUser.UserDistinguishedName,
                    connSettingUser.Password, timeoutConstraints);
            }
            catch (Exception ex)
            {
                LogExceptionAndThrowCmException(ex);
            }
        }

        /// <summary>
        /// Every connect in this class passes through here, and SSL has to be chosen before Connect
        /// opens the socket.
        /// </summary>
        static void Connect(LdapConnection connection, string host, int port)
        {
            EnableSslIfRequired(connection, port);

            connection.Connect(host, port);
        }

        /// <summary>
        /// Turns SSL on only when the port equals the library's secure port constant, the LDAPS
        /// port 636: port 636 turns it on, while 389 leaves it off. Any other port also resets the
        /// flag to false, so a reused connection object does not keep an earlier setting.
        /// </summary>
        static void EnableSslIfRequired(LdapConnection connection, int port)
        {
            connection.SecureSocketLayer = port == LdapConnection.SECURE_PORT;
        }

        /// <summary>
        /// Always throws, so no code after a call to this method runs.
        /// </summary>
        static void LogExceptionAndThrowCmException(Exception ex)
        {
            LdapExceptionLogger.LogError(ex,
                "AD GetUserIdFromNameUsingCredentials");
            throw new CmException("INVALID_CREDENTIALS", ex.Message);
        }

        /// <summary>
        /// First searches with the member name filter and picks the best entry by attribute. If
        /// that yields nothing, it retries with a bare cn filter and accepts the result only when
        /// exactly one entry matches. Zero or several cn matches give NO_SUCH_USER; for example, a
        /// second search that returns two entries fails rather than picking one.
        /// </summary>
        static string FindLdapUserDistinguishedName(
                LdapConnection conn,
                LdapConnectionSettings connSettings,
                LdapSearchConstraints timeoutConstraints,
                string userDisplayNameAttribute,
                string nameFilterOverride)
        {
            string escapedUserName = AttributeResolver.ScapeFilterToken(
                connSettings.UserName);

            string filter = NameFilter.BuildMemberNameFilter(
                escapedUserName, userDisplayNameAttribute,
                nameFilterOverride);

            ILdapSearchResults search = Search(
                connSettings.BaseSearch, filter, timeoutConstraints, conn);

            LdapEntry result = NameFilter.GetBestLdapEntryForNameFilter(
                GetLdapEntriesFromLdapSearchResults(search),
                userDisplayNameAttribute, connSettings.UserName);

            if (result != null)
            {
                return AttributeResolver.GetDn(result);
            }

            // This fallback matches on cn alone, without the sAMAccountName and uid exclusions
            // that the member filter puts on cn.
            filter = "(cn=" + escapedUserName + ")";

            search = Search(connSettings.BaseSearch, filter,
                timeoutConstraints, conn);

            List<LdapEntry> entries = GetLdapEntriesFromLdapSearchResults(
                                            search);

            if (entries.Count != 1)
                throw new CmException(
                "NO_SUCH_USER", connSettings.UserName);

            return AttributeResolver.GetDn(entries[0]);
        }

        /// <summary>
        /// Chooses the bind identity: anonymous when allowed, otherwise the configured DN, or the
        /// plain user name when no DN has been set yet.
        /// </summary>
        static void BindConnection(
                LdapConnection conn, LdapConnectionSettings connSettings,
                LdapConstraints timeoutConstraints)
        {
            if (connSettings.IsAnonymousAccessAllowed)
            {
                conn.Bind(null, null, timeoutConstraints);
                mLog.DebugFormat("Binding anonymous connection");
                return;
            }

            if (!connSettings.IsUserDistinguishedNameAvailable())
            {
                mLog.DebugFormat(
                    "Authenticated Connection needed, but user distinguished name"
                    + "is not configured. Trying with the user name {0}.",
                    connSettings.UserName);

                // If this bind throws, the user name is not stored, so the next call tries the
                // same fallback again.
                conn.Bind(connSettings.UserName, connSettings.Password, timeoutConstraints);

                // Store username, it would be needed for the next call
                connSettings.SetUserDistinguishedName(connSettings.UserName);
                return;
            }

            conn.Bind(connSettings.UserDistinguishedName,
                connSettings.Password, timeoutConstraints);

            mLog.DebugFormat("Binding authenticated connection");
        }

        /// <summary>
        /// Maps a size-limit result to SIZELIMIT_EXCEEDED and every other code to LDAP_SERVER with
        /// the server message; it never returns normally.
        /// </summary>
        static void ManageLdapException(LdapException ex)
        {
            if (ex.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED)
                throw new CmException("SIZELIMIT_EXCEEDED");

            throw new CmException("LDAP_SERVER", ex.Message);
        }

        /// <summary>
        /// Logger shared by every helper here, under the same LdapProvider name that SIDResolver
        /// uses.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}

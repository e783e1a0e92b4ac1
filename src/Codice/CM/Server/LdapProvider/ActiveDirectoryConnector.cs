/*
 * Talks to an LDAP or Active Directory server through the Novell LDAP library to search users and
 * groups, resolve group membership transitively and translate between account names and SIDs. All
 * directory traffic goes through one lazily created CleanLdapConnection per instance, and each use
 * of it happens under the static mConnectionLock. That lock also serializes connection tests and
 * work across instances. Two caches sit in front of the server: a per-SEID group-membership cache
 * and an Active Directory name/SID cache, and Refresh rebuilds both. Credential checks rebind the
 * shared connection as the user, then restore the configured settings in a finally block.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;
using Novell.Directory.Ldap;

namespace Codice.CM.Server.LdapProvider
{
    public class ActiveDirectoryConnector
    {
        public ActiveDirectoryConnector(string config)
        {
            // The config string is parsed into connection parameters; no connection is opened
            // until the first Get.
            mConnectionSettings = LdapConnectionSettings.BuildFromLdapParameters( LdapParameters.FromString(config));
            mConnection = new CleanLdapConnection(mConnectionSettings);
            mSettings = ServerConf.Get().GetLdapSettings();
            mLog.InfoFormat("Ldap UserDisplayNameAttribute configured to {0} ms", mSettings.UserDisplayNameAttribute);
            // The configured seconds become milliseconds for the library's time limit; for
            // example, 30 seconds gives 30000.
            int timeoutMs = mSettings.TimeoutSeconds * 1000;
            mLog.InfoFormat("Ldap timeout configured to {0} ms", timeoutMs);
            // mSearchConstraints is for broad user and group searches: a MaxResults of 0 lifts the
            // library's result cap, results are fetched 100 at a time, and the time limit applies.
            // mTimeoutConstraint carries only the time limit and is used for single lookups and
            // membership queries.
            mSearchConstraints = new LdapSearchConstraints();
            mSearchConstraints.MaxResults = 0;
            mSearchConstraints.BatchSize = 100;
            mSearchConstraints.TimeLimit = timeoutMs;
            mTimeoutConstraint = new LdapSearchConstraints();
            mTimeoutConstraint.TimeLimit = timeoutMs;
        }

        public static void TestConnection(LdapParameters param)
        {
            LdapSettings settings = ServerConf.Get().GetLdapSettings();
            var searchConstraints = new LdapSearchConstraints();
            searchConstraints.TimeLimit = settings.TimeoutSeconds * 1000;
            var settingsForTest = LdapConnectionSettings.BuildFromLdapParameters(param);
            // The test builds its own settings from the given parameters but still takes the
            // static lock, so it doesn't overlap with any other locked directory operation.
            lock (mConnectionLock)
            {
                LdapOperations.TestConnection(settingsForTest, searchConstraints, settings.UserDisplayNameAttribute, settings.MemberNameFilterOverride);
            }
        }

        public void Stop()
        {
            lock (mConnectionLock)
            {
                mConnection.Disconnect();
            }
        }

        public SEID GetKnownSEID(SEID seid)
        {
            if (seid == null)
                return null;

            // Any failure, including the LDAP_EXCEPTION that GetLDAPEntryFromSEID throws on search
            // errors, is logged and reported as null, so callers can't tell an error from an
            // unknown SEID.
            try
            {
                int initialTime = Environment.TickCount;
                mLog.DebugFormat("-> GetKnownSEID for {0}", seid.Data);
                LdapEntry entry = GetLDAPEntryFromSEID(seid);
                if (entry == null)
                {
                    mLog.DebugFormat("<- GetKnownSEID for {0} (Not found) in {1} ms", seid.Data, Environment.TickCount - initialTime);
                    return null;
                }
                SEID result = LdapEntryAdapter.GetSEIDFromLDAPEntry(entry, mConnectionSettings.TypeOfServer);
                mLog.DebugFormat("<- GetKnownSEID for {0} in {1} ms", seid.Data, Environment.TickCount - initialTime);
                return result;
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex);
                return null;
            }
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            // The filter depends on the server type, the configured display-name attribute and the
            // optional name-filter override; pattern matching is left to the resolver.
            string filter = AttributeResolver.GetUserFilter(
                pattern, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);

            return SearchSecurityMembers(mConnectionSettings, mSearchConstraints, filter, "users");
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            string filter = AttributeResolver.GetGroupFilter(
                pattern, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);

            return SearchSecurityMembers(mConnectionSettings, mSearchConstraints, filter, "groups");
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            // Two separate searches: users come first in the combined array, followed by groups,
            // with no duplicate removal.
            SecurityMember[] users = GetUsers(pattern);
            SecurityMember[] groups = GetGroups(pattern);

            List<SecurityMember> result = new List<SecurityMember>(users);

            result.AddRange(groups);

            return result.ToArray();
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            // A null SEID yields an empty array rather than null, so callers can iterate directly.
            if (seid == null)
                return new SEID[0];

            try
            {
                int initialTime = Environment.TickCount;
                mLog.DebugFormat("-> GetSEIDGroups for {0}", seid.Data);
                SEID[] groups = GetSEIDGroupsInternal(seid);
                mLog.DebugFormat("<- GetSEIDGroups for {0} ({1} groups) in {2} ms", seid.Data, groups.Length, Environment.TickCount - initialTime);
                return groups;
            }
            catch (LdapException e)
            {
                // Only LdapException is translated to LDAP_EXCEPTION here; other exceptions, such
                // as the CmException from the entry lookup, pass through unchanged.
                LdapExceptionLogger.LogError(e);
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            try
            {
                string filter = AttributeResolver.GetSecurityMemberByNameFilter(name, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);
                SecurityMember[] result = SearchSecurityMembers(mConnectionSettings, mSearchConstraints, filter, "name");
                // When several entries share the name, only the first is used; no match, an empty
                // result or any error yields null.
                return result != null && result.Length > 0 ? result[0] : null;
            }
            catch (Exception e)
            {
                LdapExceptionLogger.LogError(e, string.Format(
                    "GetSecurityMemberFromName for '{0}' couldn't be resolved.", name));
                return null;
            }
        }

        internal void Refresh()
        {
            // The groups-cache lock is held for the whole reload and the connection lock is taken
            // inside it, the same order GetSEIDGroupsInternal uses, so the two locks are never
            // taken in opposite orders.
            lock (mGroupsCache)
            {
                mGroupsCache.Clear();
                mLog.Info("Groups cache cleared!");
                // Collects each SID known from either direction of the name cache; if there are
                // none, nothing is reloaded and the name cache is left as it is.
                List<string> sidsToResolve = mActiveDirectorySidCache.GetSids();

                if (sidsToResolve.Count == 0)
                    return;

                ActiveDirectorySidCache newCache = new ActiveDirectorySidCache();
                int start = Environment.TickCount;
                foreach (string sid in sidsToResolve)
                {
                    lock (mConnectionLock)
                    {
                        // Passing a null cache makes NameFromSID skip the cache and always query
                        // the server, so every name is fetched fresh.
                        string name = NameFromSID.Get(
                            null, mConnection, sid, mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute);
                        newCache.AddNameFromSid(sid, name);
                        newCache.AddSidFromName(name, sid);
                    }
                }

                // Building a separate cache and swapping it in lets lookups during the reload keep
                // seeing the old mappings rather than a half-filled cache.
                mActiveDirectorySidCache.Replace(newCache);
                mLog.InfoFormat("Reloaded SID to Name cache. {0} SIDs in {1} ms", sidsToResolve.Count, Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Walks group membership transitively with an explicit stack: each popped SEID's direct
        /// groups come from mGroupsCache or the server, and each new group is both recorded and
        /// queued. If U is in G1 and G1 is in G2, popping U adds G1, popping G1 adds G2, and the
        /// result is [G1, G2]. Checking result before adding keeps cycles such as G1 in G2 in G1
        /// from looping forever.
        /// </summary>
        private SEID[] GetSEIDGroupsInternal(SEID seid)
        {
            List<SEID> result = new List<SEID>();
            Stack<SEID> pending = new Stack<SEID>();
            pending.Push(seid);

            while (pending.Count > 0)
            {
                SEID currentSeid = pending.Pop();

                IList<SEID> groups;
                lock (mGroupsCache)
                {
                    if (!mGroupsCache.TryGetValue(currentSeid, out groups))
                    {
                        // Misses are filled while the cache lock is held, so concurrent callers
                        // don't query the same SEID twice; entries stay until Refresh clears them.
                        groups = GetGroups(currentSeid);
                        mGroupsCache[currentSeid] = groups;
                    }
                }

                if (groups == null || groups.Count == 0)
                    continue;

                foreach (SEID group in groups)
                {
                    if (!result.Contains(group))
                    {
                        result.Add(group);

                        if (!pending.Contains(group))
                            pending.Push(group);
                    }
                }
            }

            return result.ToArray();
        }

        private SEID[] GetGroups(SEID seid)
        {
            LdapEntry entry = GetLDAPEntryFromSEID(seid);
            if (entry == null)
                return new SEID[0];

            // AD returns a member's groups with one filter; other servers need the group-by-group
            // member check below.
            if (mConnectionSettings.TypeOfServer == TypeOfLDAPServer.ActiveDirectory)
                return GetADSEIDGroups(entry);

            return GetLDAPSEIDGroups(entry);
        }

        private SEID[] GetADSEIDGroups(LdapEntry entry)
        {
            if (entry == null)
            {
                mLog.Warn("trying to get groups of null LdapEntry");
                return new SEID[0];
            }

            int initialTime = Environment.TickCount;

            mLog.Info("-> GetADSEIDGroups for entry "
               + LdapEntryAdapter.GetEntryDebugString(entry, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute));

            // In case of AD the ldap query can be done in one pass.
            string filter = AttributeResolver.GetUserMembersFilter(entry, mConnectionSettings.TypeOfServer);
            mLog.Debug("GetGroups ldap filter: " + filter);

            List<LdapEntry> list;
            lock (mConnectionLock)
            {
                list = LdapOperations.Search(mConnection.Get(), mConnectionSettings, filter, mTimeoutConstraint);
            }
            SEID[] seids = LdapEntryAdapter.ConvertLdapEntriesToSEID(list, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);

            mLog.InfoFormat("<- GetADSEIDGroups in {0} ms", Environment.TickCount - initialTime);

            return seids;
        }

        private SEID[] GetLDAPSEIDGroups(LdapEntry entry)
        {
            int initialTime = Environment.TickCount;

            mLog.Info("-> GetLDAPSEIDGroups for entry "
                + LdapEntryAdapter.GetEntryDebugString(entry, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute));

            // Without a user id there is nothing to compare member values against, so no groups
            // are reported.
            string uid = AttributeResolver.GetUserId(entry, mConnectionSettings.TypeOfServer);

            if (uid == null)
                return new SEID[0];

            // In case of LDAP it is necessary to iterate through every group, check
            // the member attribute and then check if any of the members is the user.

            string filter = AttributeResolver.GetUserMembersFilter(entry, mConnectionSettings.TypeOfServer);

            List<LdapEntry> list;
            lock (mConnectionLock)
            {
                list = LdapOperations.Search(mConnection.Get(), mConnectionSettings, filter, mTimeoutConstraint);
            }
            List<LdapEntry> groups = new List<LdapEntry>();

            foreach (LdapEntry currentEntry in list)
            {
                string[] members = AttributeResolver.GetMembers(currentEntry, mConnectionSettings.TypeOfServer);

                // A group without member values is logged and skipped.
                if (members == null)
                {
                    mLog.InfoFormat("Empty group: {0}", AttributeResolver.GetDn(currentEntry));
                    continue;
                }

                foreach (string member in members)
                {
                    if (member != null && MemberMatchesUid(member, uid))
                    {
                        groups.Add(currentEntry);
                        // One matching member is enough, and the break keeps the same group from
                        // being added twice.
                        break;
                    }
                }
            }

            SEID[] seids = LdapEntryAdapter.ConvertLdapEntriesToSEID(groups, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);

            mLog.InfoFormat("<- GetLDAPSEIDGroups in {0} ms", Environment.TickCount - initialTime);

            return seids;
        }

        /// <summary>
        /// Accepts either a bare id or a DN whose first RDN value equals the id, compared
        /// case-sensitively. For uid=u1,ou=people,dc=example and id u1, the first RDN uid=u1 yields
        /// u1 after the equals sign, so it matches; cn=u1x would not.
        /// </summary>
        private static bool MemberMatchesUid(string member, string uid)
        {
            if (string.Equals(member.Trim(), uid, StringComparison.Ordinal))
                return true;

            string firstRdn = member.Split(',')[0];
            int eq = firstRdn.IndexOf('=');
            return eq >= 0 && string.Equals(
                firstRdn.Substring(eq + 1).Trim(), uid, StringComparison.Ordinal);
        }

        private LdapEntry GetLDAPEntryFromSEID(SEID seid)
        {
            // A null filter means the SEID can't be expressed as a query for this server type, and
            // it is treated as not found.
            string filter = AttributeResolver.GetKnownSEIDFilter(seid, mConnectionSettings.TypeOfServer);

            if (filter == null)
                return null;

            lock (mConnectionLock)
            {
                ILdapSearchResults results;
                try
                {
                    results = LdapOperations.SearchWithoutProcessResult(
                        mConnection.Get(), mConnectionSettings, filter, mTimeoutConstraint);
                }
                catch (Exception ex)
                {
                    LdapExceptionLogger.LogError(ex, "GetLDAPEntryFromSEID");
                    // Search failures are logged and rethrown as LDAP_EXCEPTION with the library's
                    // message.
                    throw new CmException("LDAP_EXCEPTION", ex.Message);
                }

                if (results == null)
                    return null;

                // Only the first entry of the results is returned.
                return LdapOperations.GetNextEntry(results);
            }
        }

        public string GetNameFromUserId(string userId)
        {
            lock (mConnectionLock)
            {
                // Only Active Directory goes through SID resolution; for other servers the id is
                // returned unchanged.
                if (mConnectionSettings.TypeOfServer == TypeOfLDAPServer.ActiveDirectory)
                {
                    return NameFromSID.Get(mActiveDirectorySidCache, mConnection, userId,
                        mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute);
                }
                return userId;
            }
        }

        public string GetUserIdFromName(string userName)
        {
            lock (mConnectionLock)
            {
                // As in GetNameFromUserId, only Active Directory resolves names to SIDs; otherwise
                // the name itself is returned.
                if (mConnectionSettings.TypeOfServer == TypeOfLDAPServer.ActiveDirectory)
                {
                    return SIDFromName.Get(mActiveDirectorySidCache, mConnection, userName,
                        mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);
                }
                return userName;
            }
        }

        private SecurityMember[] SearchSecurityMembers(LdapConnectionSettings connSettings, LdapSearchConstraints constraints, string filter, string filterType)
        {
            int initialTime = Environment.TickCount;
            try
            {
                List<LdapEntry> list;
                lock (mConnectionLock)
                {
                    list = LdapOperations.Search(mConnection.Get(), connSettings, filter, constraints);
                }
                SecurityMember[] result = LdapEntryAdapter.ConvertLdapEntriesToSecurityMember(list, connSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);
                mLog.DebugFormat("SearchSecurityMembers ({0}) finished in {1}", filterType, Environment.TickCount - initialTime);
                return result;
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e);
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        public string GetUserIdFromNameUsingCredentials(string user, string encryptedPassword)
        {
            int initialTime = Environment.TickCount;
            lock (mConnectionLock)
            {
                try
                {
                    // Makes sure the shared connection is usable before rebinding it as the user.
                    LdapOperations.EnsureConnectionIsAlive(mConnection.Get(), mConnectionSettings, mTimeoutConstraint);

                    if (mConnectionSettings.TypeOfServer == TypeOfLDAPServer.ActiveDirectory)
                    {
                        // The user's password is decrypted and combined with the configured
                        // settings; a failed check throws out of this method after the finally
                        // block has run.
                        LdapOperations.CheckActiveDirectoryAccess(
                            mConnection.Get(),
                            LdapConnectionSettings.BuildForUser(user, LdapParameters.GetClearLdapPassword(encryptedPassword), mConnectionSettings),
                            mTimeoutConstraint);

                        return SIDFromName.Get(mActiveDirectorySidCache, mConnection, user,
                            mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);
                    }

                    LdapOperations.CheckLdapAccess(
                            mConnection.Get(),
                            LdapConnectionSettings.BuildForUser(user, LdapParameters.GetClearLdapPassword(encryptedPassword), mConnectionSettings),
                            mTimeoutConstraint, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);
                    // For non-AD servers, the name itself serves as the user id once access
                    // succeeds.
                    return user;
                }
                finally
                {
                    // Runs whether the check passed or threw, resetting the shared connection with
                    // the configured settings before anyone else uses it under the lock.
                    LdapOperations.RestoreCredentials(
                        mConnection.Get(), mConnectionSettings, mTimeoutConstraint);
                    mLog.DebugFormat("GetUserIdFromNameUsingCredentials in {0} ms", Environment.TickCount - initialTime);
                }
            }
        }

        /// <summary>
        /// Looks the name up in the cache first and queries the server only on a miss, then caches
        /// the answer. The caller must already hold mConnectionLock. If the resolver returns null,
        /// that null is stored too, and GetSids skips such values.
        /// </summary>
        private static class SIDFromName
        {
            internal static string Get(ActiveDirectorySidCache cache, CleanLdapConnection lockedConnection, string memberName, LdapConnectionSettings connectionSettings, 
                LdapSearchConstraints timeoutConstraint, string userDisplayNameAttribute, string nameFilterOverride)
            {
                string sid;
                if (cache.GetSidFromName(memberName, out sid))
                {
                    return sid;
                }
                sid = SIDResolver.GetSIDFromName(memberName, lockedConnection.Get(), connectionSettings, timeoutConstraint, userDisplayNameAttribute, nameFilterOverride);
                cache.AddSidFromName(memberName, sid);
                return sid;
            }
        }

        /// <summary>
        /// Empty values and values that don't match SeidFormatRule are returned unchanged without a
        /// query, so plain names pass straight through. A resolved name is cached in both
        /// directions, and a null cache, as Refresh passes, bypasses caching entirely.
        /// </summary>
        private static class NameFromSID
        {
            internal static string Get(ActiveDirectorySidCache cache, CleanLdapConnection lockedConnection, string sid, LdapConnectionSettings connectionSettings, 
                LdapSearchConstraints timeoutConstraint, string userDisplayNameAttribute)
            {
                if (String.IsNullOrEmpty(sid))
                    return sid;

                if (!RegExMatch.Match(sid, SeidFormatRule))
                    return sid;

                string name;
                if (cache != null && cache.GetNameFromSid(sid, out name))
                {
                    return name;
                }
                name = SIDResolver.GetNameFromSID(sid, lockedConnection.Get(), connectionSettings, timeoutConstraint, userDisplayNameAttribute);
                if (cache != null)
                {
                    cache.AddNameFromSid(sid, name);
                    cache.AddSidFromName(name, sid);
                }
                return name;
            }
        }

        /// <summary>
        /// Encapsulate the creation and the destruction of the LDAP connection.
        /// </summary>
        private class CleanLdapConnection
        {
            internal CleanLdapConnection(LdapConnectionSettings connSettings)
            {
                mConnSettings = connSettings;
                mConnection = null;
            }

            /// <summary>
            /// The pre-increment makes every 1000th call (counter 1000, 2000, ...) rebuild the
            /// connection even if it is healthy; otherwise the connection is reused while it is
            /// connected and bound. Callers hold mConnectionLock, which also guards the counter.
            /// </summary>
            internal LdapConnection Get()
            {
                // The connection is rebooted every MAX_CONN_USAGE_BEFORE_REBOOT calls
                // to release the memory leaked by the LDAP library.
                bool forceRebootForMemoryLeakPrevention = (++mLdapConnCounter % MAX_CONN_USAGE_BEFORE_REBOOT == 0);

                if (!forceRebootForMemoryLeakPrevention && mConnection != null && mConnection.Connected && mConnection.Bound)
                    return mConnection;

                int initialTime = Environment.TickCount;
                try
                {
                    if (mConnection != null)
                        LdapOperations.DisconnectConnection(mConnection);

                    try
                    {
                        mConnection = CreateAndConnect(mConnSettings);
                        return mConnection;
                    }
                    catch (Exception)
                    {
                        // A failed connect leaves mConnection null, so the next Get starts from
                        // scratch instead of reusing the disconnected object.
                        mConnection = null;
                        throw;
                    }
                }
                finally
                {
                    // Logged in finally, so the message also appears when the reconnect fails.
                    mLog.InfoFormat("Ldap connection rebooted in {0} ms (usage count: {1})", 
                        Environment.TickCount - initialTime, mLdapConnCounter);
                }
            }

            internal void Disconnect()
            {
                if (mConnection != null && mConnection.Connected)
                    LdapOperations.DisconnectConnection(mConnection);
            }

            /// <summary>
            /// Tries up to five fresh connections, sleeping 100, 200, 300, 400 and 500 ms after the
            /// respective failures (1.5 s in total), and then throws the last failure as
            /// LDAP_EXCEPTION.
            /// </summary>
            private static LdapConnection CreateAndConnect(LdapConnectionSettings connSettings)
            {
                Exception lastException = null;

                for (int numAttempt = 0; numAttempt < 5; numAttempt++)
                {
                    LdapConnection result = new LdapConnection();
                    try
                    {
                        LdapOperations.Connect(
                            result, connSettings, new LdapConstraints(), true);

                        return result;
                    }
                    catch (Exception e)
                    {
                        // A half-opened connection is closed before the next attempt so it isn't
                        // left behind.
                        if (result.Connected)
                            LdapOperations.DisconnectConnection(result);

                        LdapExceptionLogger.LogError(e, "Reconnect");
                        mLog.WarnFormat(
                            "Unable to connect to LDAP. Trying again ({0}/5)", numAttempt + 1);

                        string errorMessage = e.Message;
                        // One particular library message is replaced by a friendlier text saying
                        // the failure may be temporary.
                        if (e.Message.IndexOf("freeWriteSemaphore") >= 0)
                        {
                            errorMessage = "Can't connect to the LDAP server. It might be a temporary network issue. Please try again. If the problem persists contact your administration or Plastic SCM support.";
                        }

                        lastException = new CmException("LDAP_EXCEPTION", errorMessage);

                        System.Threading.Thread.Sleep((1 + numAttempt) * 100);
                    }
                }

                if (lastException != null)
                    throw lastException;

                return null;
            }

            private LdapConnection mConnection;
            private LdapConnectionSettings mConnSettings;
            private long mLdapConnCounter = 0;
            private const int MAX_CONN_USAGE_BEFORE_REBOOT = 1000;
        }

        /// <summary>
        /// Two-way name/SID mapping guarded by its own instance lock, separate from the connection
        /// lock. A duplicate key overwrites the earlier value, entries never expire, and Refresh
        /// replaces the whole contents.
        /// </summary>
        private class ActiveDirectorySidCache
        {
            internal void AddNameFromSid(string sid, string name)
            {
                lock (this)
                {
                    mNameFromSid[sid] = name;
                }
            }

            internal void AddSidFromName(string name, string sid)
            {
                lock (this)
                {
                    mSidFromName[name] = sid;
                }
            }

            internal bool GetSidFromName(string name, out string sid)
            {
                lock (this)
                {
                    return mSidFromName.TryGetValue(name, out sid);
                }
            }

            internal bool GetNameFromSid(string sid, out string name)
            {
                lock (this)
                {
                    return mNameFromSid.TryGetValue(sid, out name);
                }
            }

            internal List<string> GetSids()
            {
                lock (this)
                {
                    // A set merges the SIDs from both maps, so each SID appears once in the list
                    // Refresh resolves.
                    HashSet<string> sids = new HashSet<string>();
                    foreach (string sid in mNameFromSid.Keys)
                    {
                        sids.Add(sid);
                    }
                    foreach (string sid in mSidFromName.Values)
                    {
                        if (sid != null)
                        {
                            sids.Add(sid);
                        }
                    }
                    return new List<string>(sids);
                }
            }

            internal void Replace(ActiveDirectorySidCache newCache)
            {
                lock (this)
                {
                    // The old dictionaries are emptied and the maps are switched to those of
                    // newCache, which from then on shares storage with this cache.
                    mNameFromSid.Clear();
                    mSidFromName.Clear();
                    mNameFromSid = newCache.mNameFromSid;
                    mSidFromName = newCache.mSidFromName;
                }
            }

            private Dictionary<string, string> mNameFromSid = new Dictionary<string, string>();
            private Dictionary<string, string> mSidFromName = new Dictionary<string, string>();
        }

        /// <summary>
        /// Used as a pattern test in NameFromSID: a value such as S-1-5-21-... matches, while plain
        /// account names don't and skip resolution.
        /// </summary>
        const string SeidFormatRule = @"S-\d{1}-\d{1}-\d{2}-";
        /// <summary>
        /// Static, so a single lock covers every instance's connection as well as TestConnection.
        /// </summary>
        private static object mConnectionLock = new object();
        private static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
        private LdapConnectionSettings mConnectionSettings;
        /// <summary>
        /// Direct groups per SEID, filled on demand and cleared only by Refresh; the code guards it
        /// by locking on the dictionary itself.
        /// </summary>
        private Dictionary<SEID, IList<SEID>> mGroupsCache = new Dictionary<SEID, IList<SEID>>();
        private ActiveDirectorySidCache mActiveDirectorySidCache = new ActiveDirectorySidCache();
        private CleanLdapConnection mConnection;
        private LdapSearchConstraints mSearchConstraints;
        private LdapSearchConstraints mTimeoutConstraint;
        private LdapSettings mSettings;
    }
}

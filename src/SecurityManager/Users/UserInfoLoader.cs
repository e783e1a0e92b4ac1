/*
 * Resolves users and groups (SEIDs) for one organization through a provider chosen from server
 * configuration and license. On top of it, it answers login, ownership, admin and membership
 * questions. Membership lookups go through MembersCache, which maps each SEID to its groups and
 * fills lazily from the provider. A scheduled activity registered in the constructor rebuilds the
 * cache, and Stop removes that activity. On a local-only server most queries short-circuit to the
 * current caller. The permission cache is cleared when a rebuild finds changed groups, or when a
 * SEID loaded before has to be fetched again.
 */
using System;
using System.Collections.Generic;

using SecurityManager.CheckPerm;
using SecurityManager.License;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.AdProvider;
using Codice.CM.Server.AzureProvider;
using Codice.CM.Server.CloudProvider;
using Codice.CM.Server.LdapProvider;
using Codice.CM.Server.LocalGroupProvider;
using Codice.CM.Server.UpProvider;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace SecurityManager.Users
{
    public class UserInfoLoader : IScheduledActivity
    {
        public ISEIDProvider SEIDProvider { get { return mProvider; } }

        public UserInfoLoader(
            string organization,
            InactiveSeidChecker inactiveSeidChecker,
            ServerConf serverConf)
        {
            mOrganization = organization;
            mInactiveSeidChecker = inactiveSeidChecker;

            // The provider exists before the activity is registered, so a scheduled run always has
            // one.
            mProvider = CreateProvider(serverConf, mOrganization);

            // The scheduler calls Execute at this frequency. Execute runs RunScheduled inside this
            // organization's context.
            ActivityScheduler.Get().RegisterActivity(
                this,
                ActivityFrequencies.GetLoadUsersFrequency(),
                "User Info loader");
        }

        /// <summary>
        /// Unregisters first so no new scheduled refresh reaches the provider after it stops.
        /// </summary>
        public void Stop()
        {
            ActivityScheduler.Get().UnregisterActivity(this);
            mProvider.Stop();
        }

        void IScheduledActivity.Execute()
        {
            OrganizationContext.ExecuteActionForOrganization(
                RunScheduled, mOrganization);
        }

        internal static bool IsTubeSeid(SEID seid)
        {
            // Tube SEIDs are recognised only by the "tube:" prefix of Data. Several lookups below
            // return early for them instead of using the provider.
            return seid != null && seid.Data.StartsWith("tube:");
        }

        internal SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            return mProvider.GetSEIDFromName(name, bIsGroup);
        }

        internal string GetNameFromSEID(SEID seid)
        {
            return mProvider.GetNameFromSEID(seid);
        }

        internal SecurityMember[] GetSecurityMembers(string pattern)
        {
            // On a local-only server the only member returned is the current caller, as a
            // non-group entry.
            if (CallLog.IsLocalOnlyServer())
                return GetCurrentUserAsSecurityMember();

            return mProvider.GetSecurityMembers(pattern);
        }

        internal SecurityMember[] GetUsers(string pattern)
        {
            if (CallLog.IsLocalOnlyServer())
                return GetCurrentUserAsSecurityMember();

            return mProvider.GetUsers(pattern);
        }

        internal SecurityMember[] GetGroups(string pattern)
        {
            // A local-only server reports no groups.
            if (CallLog.IsLocalOnlyServer())
                return new SecurityMember[0];

            return mProvider.GetGroups(pattern);
        }

        internal SecurityMember GetSecurityMemberFromName(string name)
        {
            if (CallLog.IsLocalOnlyServer())
            {
                // The name must exactly equal the caller's name; any other name gives null.
                if (name == CmCallContext.Current.GetUser().Data)
                    return GetCurrentUserAsSecurityMember()[0];

                return null;
            }

            return mProvider.GetSecurityMemberFromName(name);
        }

        internal bool IsOwner(SEID objOwner, SEID owner)
        {
            // An object with no owner counts as owned by any SEID.
            if (objOwner == null)
                return true;

            return IsContainedSEID(owner, objOwner);
        }

        /// <summary>
        /// Allows inactive users, unlike CheckUserCanLogin. For a SEID the provider does not know,
        /// the cache lookup throws CmUserUnknownException.
        /// </summary>
        internal bool IsKnownSEID(SEID seidToCheck)
        {
            return GetValidSEID(seidToCheck, true) != null;
        }

        /// <summary>
        /// Web UI calls, local-only servers, the loopback import user and valid tube users skip all
        /// checks. Everyone else must resolve to a real user, not EVERYBODY, OWNER or a group,
        /// before the provider checks the password.
        /// </summary>
        internal void CheckUserCanLogin(SEID seidToCheck)
        {
            if (CallLog.IsWebUICall())
                return;

            if (CallLog.IsLocalOnlyServer())
                return;

            if (UserIsLocalImporter(seidToCheck))
                return;

            if (IsValidTubeUser(seidToCheck))
                return;

            // Passing false runs the inactive-user check for this login.
            SEID knownSEID = GetValidSEID(seidToCheck, false);

            if (knownSEID.Equals(SEIDConsts.EVERYBODY_SEID))
                throw new CmUserUnknownException(knownSEID.Data);

            if (knownSEID.Equals(SEIDConsts.OWNER_SEID))
                throw new CmUserUnknownException(knownSEID.Data);

            if (knownSEID.IsGroup)
                throw new CmUserUnknownException(knownSEID.Data);

            mProvider.CheckPassword(seidToCheck, knownSEID);
        }

        internal static bool UserIsLocalImporter(SEID seidToCheck)
        {
            // The user name comparison is case-insensitive.
            if (string.IsNullOrEmpty(ServerConf.Get().GetLocalUserForImports()))
                return false;

            if (string.Compare(seidToCheck.Data,
                    ServerConf.Get().GetLocalUserForImports(), true) != 0)
                return false;

            // A matching import user is accepted only from the literal IPv4 loopback address. Any
            // other address throws, which rejects the call rather than returning false.
            if (CallLog.GetClientAddress() == "127.0.0.1")
                return true;

            throw new Exception(string.Format(
                "The import user {0} must connect from 127.0.0.1 but it was from {1}",
                seidToCheck.Data,
                CallLog.GetClientAddress()));
        }

        private static bool IsValidTubeUser(SEID seid)
        {
            if (!IsTubeSeid(seid))
                return false;

            // The prefix alone is not enough. The call must arrive over tube and the credentials
            // must be in tube working mode.
            if (!CallLog.IsTubeCall())
                return false;

            Credentials credentials = CmCallContext.Current.GetCredentials();

            return credentials.Mode == SEIDWorkingMode.TubeWorkingMode;
        }

        internal IList<SEID> GetSEIDGroups(SEID seid)
        {
            // EVERYBODY, OWNER and tube SEIDs have no groups and never reach the provider or the
            // cache.
            if (seid.Equals(SEIDConsts.EVERYBODY_SEID)
                || seid.Equals(SEIDConsts.OWNER_SEID)
                || IsTubeSeid(seid))
                return new List<SEID>(0);

            MemberInfo memberInfo = mMembersCache.GetMemberInfo(mProvider, seid);

            return memberInfo.GetGroupsClone();
        }

        internal bool IsAdministrator(SEID seidToCheck, SEID admin)
        {
            // On a local-only server every caller is an administrator.
            if (CallLog.IsLocalOnlyServer())
                return true;

            if (!string.IsNullOrEmpty(ServerConf.Get().GetLocalUserForImports()))
            {
                if (seidToCheck == null || seidToCheck.Data == null)
                    return false;

                // The import user connecting from loopback is an administrator. Otherwise the
                // normal membership check below decides.
                if (seidToCheck.Data.CompareTo(ServerConf.Get().GetLocalUserForImports()) == 0 &&
                    CallLog.GetClientAddress() == "127.0.0.1")
                    return true;
            }

            // Without this, IsContainedSEID would report an EVERYBODY admin as containing every
            // user.
            if (admin == null || admin.Equals(SEIDConsts.EVERYBODY_SEID))
                return false;

            return IsContainedSEID(seidToCheck, admin);
        }

        internal SEID GetSEID(string user, string password)
        {
            return mProvider.GetSEID(user, password);
        }

        /// <summary>
        /// The provider refreshes its own data first, then the cache is rebuilt from it.
        /// </summary>
        internal void Refresh()
        {
            long tickCountBefore = Environment.TickCount;

            mLog.Debug("Start refreshing the MemberInfo cache as scheduled activity");
            mProvider.Refresh();
            mMembersCache.Refresh(mProvider);

            mLog.DebugFormat(
                "Finished refreshing the MemberInfo cache in {0} ms",
                Environment.TickCount - tickCountBefore);
        }

        internal void ReloadUserFromProvider(SEID seid)
        {
            mMembersCache.ReloadUser(mProvider, seid);
        }

        void RunScheduled(string organization)
        {
            try
            {
                // Reloads are skipped under unit testing or when configuration disables them.
                if (ServerConf.UnitTesting ||
                    ServerConf.Get().IsUserReloadDisabled())
                    return;

                Refresh();
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so a failed refresh does not escape the
                // scheduled call. The second format argument is a newline.
                mLog.WarnFormat(
                    "Users info cannot be updated because of " +
                    "the following error:{1}" +
                    "\tError:{0}{1}" +
                    "\tStackTrace:{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Checked in order. Cloud1 gets the Azure provider. Cloud2 in LDAP mode gets
        /// CloudProvider. A cloud or DVCS edition license gets name-based local groups with empty
        /// config. Otherwise the working mode decides, and in mixed mode LDAP and AD are paired
        /// with an additional UP provider.
        /// </summary>
        static ISEIDProvider CreateProvider(
            ServerConf serverConf,
            string organization)
        {
            ISEIDProvider result;

            if (serverConf.IsCloud1())
            {
                result = new AzureUPProvider(organization);
                result.ConfigureProvider(serverConf.GetSecurityConfig());

                return result;
            }

            if (serverConf.IsCloud2() &&
                serverConf.GetSEIDWorkingMode() == SEIDWorkingMode.LDAPWorkingMode)
            {
                // Returned without ConfigureProvider; the security config goes to the members
                // client instead.
                result = new CloudProvider(
                    organization,
                    GetCloudProviderOrganizationsMembersClient(
                        organization,
                        serverConf.GetTestOrganizationUsers(),
                        serverConf.GetSecurityConfig()));

                return result;
            }

            if (LicenseFeaturesChecker.IsCloudEdition() ||
                LicenseFeaturesChecker.IsDvcsEdition())
            {
                result = new LocalGroupSEIDProvider(SEIDWorkingMode.NameWorkingMode);
                result.ConfigureProvider(string.Empty);

                return result;
            }

            SEIDWorkingMode workingMode = serverConf.GetSEIDWorkingMode();
            bool isMixMode = serverConf.IsUsingMixedUPGroupsAuthentication();

            switch (workingMode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                case SEIDWorkingMode.NameIDWorkingMode:
                    result = new LocalGroupSEIDProvider(workingMode);
                    break;

                case SEIDWorkingMode.LDAPWorkingMode:
                    if (isMixMode)
                        result = new LdapSEIDProvider(UpProvider.BuildAsAdditionalProvider());
                    else
                        result = new LdapSEIDProvider();
                    break;

                case SEIDWorkingMode.ADWorkingMode:
                    if (isMixMode)
                        result = new ADSEIDProvider(UpProvider.BuildAsAdditionalProvider());
                    else
                        result = new ADSEIDProvider();
                    break;

                case SEIDWorkingMode.ManualWorkingMode:
                    result = ManualGroupProvider.Get();
                    break;

                case SEIDWorkingMode.UPWorkingMode:
                    result = UpProvider.BuildAsMainProvider();
                    break;

                default:
                    // An unrecognised working mode makes construction fail.
                    throw new CmException("INVALID_WORKING_MODE");
            }

            result.ConfigureProvider(serverConf.GetSecurityConfig());

            return result;
        }

        static CloudProvider.IOrganizationMembers GetCloudProviderOrganizationsMembersClient(
            string organization,
            List<TestOrganizationUsers> testOrganizationUsers,
            string securityConfig)
        {
            // With no test organizations the real client is built. Otherwise the first prefix
            // matching case-insensitively wins: prefix "test" matches "TestOrg1" and gives a test
            // client that reports NumUsers members.
            if (testOrganizationUsers.Count == 0) {
                return OrganizationMembersClient.Build(securityConfig);
            }

            // Check if this is a test organization.
            foreach (TestOrganizationUsers testOrgUsers in testOrganizationUsers)
            {
                if (organization.StartsWith(testOrgUsers.OrganizationNamePrefix,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return new TestOrganizationMembersClient(organization, testOrgUsers.NumUsers);
                }
            }
            return OrganizationMembersClient.Build(securityConfig);
        }

        /// <summary>
        /// Rules in order: identical SEIDs match, EVERYBODY contains everyone, a non-group contains
        /// only itself, and EVERYBODY is in no real group. Otherwise the cached group list decides:
        /// user U with cached groups [G] is contained in G.
        /// </summary>
        bool IsContainedSEID(SEID seidToCheck, SEID group)
        {
            if (seidToCheck.Equals(group))
                return true;

            if (group.Equals(SEIDConsts.EVERYBODY_SEID))
                return true;

            if (!group.IsGroup)
                return false;

            if (seidToCheck.Equals(SEIDConsts.EVERYBODY_SEID))
                return false;

            MemberInfo memberInfo = mMembersCache.GetMemberInfo(mProvider, seidToCheck);

            return memberInfo.ContainsGroup(group);
        }

        /// <summary>
        /// Special SEIDs come back as the shared constants, and tube SEIDs come back as given.
        /// Others return the SEID the provider knows, which is the cached entry's SEID rather than
        /// the argument.
        /// </summary>
        SEID GetValidSEID(SEID seidToCheck, bool allowInactive)
        {
            if (seidToCheck.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID;

            if (seidToCheck.Equals(SEIDConsts.OWNER_SEID))
                return SEIDConsts.OWNER_SEID;

            // Runs before the tube shortcut, so tube logins are checked for inactivity too. The
            // result is not used; rejection can only come from an exception.
            if (!allowInactive)
                mInactiveSeidChecker.CheckInactive(seidToCheck);

            if (IsTubeSeid(seidToCheck))
                return seidToCheck;

            MemberInfo memberInfo = mMembersCache.GetMemberInfo(mProvider, seidToCheck);

            return memberInfo.Seid;
        }

        SecurityMember[] GetCurrentUserAsSecurityMember()
        {
            SecurityMember member = new SecurityMember(CmCallContext.Current.GetUser().Data, false);
            return new SecurityMember[] { member };
        }

        readonly ISEIDProvider mProvider;
        readonly string mOrganization;

        readonly InactiveSeidChecker mInactiveSeidChecker;

        MembersCache mMembersCache = new MembersCache();

        /// <summary>
        /// A dictionary from SEID to membership, guarded by mCacheLock. Provider queries run
        /// outside the lock.
        /// </summary>
        class MembersCache
        {
            internal MemberInfo GetMemberInfo(ISEIDProvider provider, SEID seid)
            {
                // On a local-only server this returns a groupless entry and leaves the cache
                // untouched.
                if (CallLog.IsLocalOnlyServer())
                    return new MemberInfo(seid, new List<SEID>());

                MemberInfo result;

                // The lock covers only the lookup. Two threads missing the same SEID may both
                // query the provider, and the last write wins.
                lock (mCacheLock)
                {
                    if (mCache.TryGetValue(seid, out result))
                        return result;
                }

                long tickCountBefore = Environment.TickCount;
                mLog.DebugFormat("SEID {0} not found. Going to obtain it", seid.Data);

                // True means this SEID had been loaded before and was missing again, for example
                // after a refresh that dropped it. Cached permissions may be stale, so they are
                // cleared.
                bool clearPermsCache =  CreateNewMemberInfo(provider, seid, out result);

                if (clearPermsCache)
                    PermissionCache.Get().Clear();

                mLog.DebugFormat(
                    "SEID {0} created in {1} ms",
                    seid.Data,
                    Environment.TickCount - tickCountBefore);

                if (result != null)
                    return result;

                mLog.InfoFormat("User unknown {0}", seid.Data);

                // Import contexts get a message pointing at a client/server mismatch instead of
                // the plain unknown-user exception.
                if (CmCallContext.Current.IsImportCtx())
                    throw new Exception(string.Format(
                        "The user [{0}] is unknown so the import can't continue." +
                        " It seems your server has been updated and you need" +
                        " to update your client accordingly since security checks" +
                        " during import have changed", seid.Data));

                throw new CmUserUnknownException(seid.Data);
            }

            internal void Refresh(ISEIDProvider provider)
            {
                // Entries created after this moment were fetched during the slow provider pass.
                // They are kept over the reloaded data below.
                DateTime tokenTakenOn = DateTime.Now;

                long tickCountBefore = Environment.TickCount;

                List<MemberInfo> memberInfoList;

                lock (mCacheLock)
                {
                    // A snapshot lets the provider be queried without holding the lock.
                    memberInfoList = new List<MemberInfo>(mCache.Values);
                }

                Dictionary<SEID, MemberInfo> infoCache =
                    new Dictionary<SEID, MemberInfo>();

                foreach (MemberInfo currentInfo in memberInfoList)
                {
                    MemberInfo newUserInfoFromProvider =
                        GetFromProvider(provider, currentInfo.Seid);

                    // Members the provider no longer knows are dropped from the new cache.
                    if (newUserInfoFromProvider == null)
                        continue;

                    infoCache.Add(
                        newUserInfoFromProvider.Seid, newUserInfoFromProvider);
                }

                mLog.InfoFormat(
                    "Reload reloaded {0} users in {1} ms",
                    memberInfoList.Count, Environment.TickCount - tickCountBefore);

                lock (mCacheLock)
                {
                    foreach (MemberInfo member in mCache.Values)
                    {
                        // Entries created after the refresh started replace the reloaded ones.
                        if (member.CreationDate > tokenTakenOn)
                        {
                            infoCache[member.Seid] = member;
                        }
                    }

                    // Only SEIDs present in both caches are compared. Members that disappeared do
                    // not trigger a permission-cache clear.
                    if (HaveGroupsChanged(mCache.Values, infoCache))
                        PermissionCache.Get().Clear();

                    // The new dictionary replaces the old one as a whole, under the lock.
                    mCache = infoCache;
                }
            }

            internal void ReloadUser(ISEIDProvider provider, SEID seid)
            {
                MemberInfo memberInfo = GetFromProvider(provider, seid);

                lock (mCacheLock)
                {
                    // We need to remove it first, because the provider could
                    // have multiple different SEIDs with the same name,
                    // and we do not want delete the wrong one
                    mCache.Remove(seid);

                    // A user the provider no longer knows stays removed.
                    if (memberInfo == null)
                        return;

                    // Keyed by the provider's SEID, which can differ from the argument.
                    mCache[memberInfo.Seid] = memberInfo;
                }
            }

            static bool HaveGroupsChanged(
                IEnumerable<MemberInfo> previousMembers,
                Dictionary<SEID, MemberInfo> newMembersCache)
            {
                foreach (MemberInfo current in previousMembers)
                {
                    MemberInfo newInfo;

                    if (!newMembersCache.TryGetValue(current.Seid, out newInfo))
                        continue;

                    if (!current.HasSameGroups(newInfo))
                        return true;
                }

                return false;
            }

            bool CreateNewMemberInfo(
                ISEIDProvider provider,
                SEID seid,
                out MemberInfo memberInfo)
            {
                // EVERYBODY gets an empty group list. It is neither cached nor recorded as loaded.
                if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                {
                    memberInfo = new MemberInfo(
                        SEIDConsts.EVERYBODY_SEID, new List<SEID>(0));

                    return false;
                }

                memberInfo = GetFromProvider(provider, seid);

                if (memberInfo == null)
                {
                    return false;
                }

                lock (mCacheLock)
                {
                    mCache[memberInfo.Seid] = memberInfo;
                    // HashSet.Add returns false for a SEID already recorded. This returns true
                    // from the second load on, which tells the caller to clear permissions.
                    return !mSeidsLoadedAtLeastOnce.Add(seid);
                }
            }

            static MemberInfo GetFromProvider(ISEIDProvider provider, SEID seid)
            {
                // Null means the provider does not know this SEID. Callers treat that as unknown
                // or dropped.
                SEID knownSeid = provider.GetKnownSEID(seid);

                if (knownSeid == null)
                    return null;

                IList<SEID> groups = provider.GetSEIDGroups(knownSeid);

                // A null group list is normalised to empty, so MemberInfo always gets a list.
                if (groups == null)
                    groups = new List<SEID>(0);

                return new MemberInfo(knownSeid, groups);
            }

            Dictionary<SEID, MemberInfo> mCache =
                new Dictionary<SEID, MemberInfo>();

            // Registry of SEIDs that have been loaded at least Once.
            // We need to record it to check if when it fails, it failed
            // To find it, or because we were in the middle of a provider reload.
            HashSet<SEID> mSeidsLoadedAtLeastOnce = new HashSet<SEID>();

            object mCacheLock = new object();
        }

        /// <summary>
        /// Called only for logins, through GetValidSEID with allowInactive false. It returns
        /// nothing, so it can reject a user only by throwing.
        /// </summary>
        public interface InactiveSeidChecker
        {
            void CheckInactive(SEID user);
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}

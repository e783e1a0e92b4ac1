/*
 * Resolves users, groups and security identifiers against Windows Active Directory, and
 * authenticates users by binding to the domain controller over LDAP. A second provider serves both
 * as a fallback and as a source of extra results. Lookups first ask the Windows group-info object
 * in AD working mode, then either merge in the wrapped additional provider's results or fall back
 * on it. When the server configuration excludes groups from the main working mode, group queries
 * go only to the additional provider. Authentication decrypts the password, binds to the directory
 * as the user, reads the account's objectSid and reports any failure as an invalid-credentials
 * error.
 */
using System;
using System.Text;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.GroupInfo;
using Codice.CM.SEIDInfo;
using Codice.Utils;

namespace Codice.CM.Server.AdProvider
{
    public class ADSEIDProvider : ISEIDProvider
    {
        public ADSEIDProvider() : this(null)
        {
        }

        public ADSEIDProvider(ISEIDProvider additionalProvider)
        {
            mGroupInfoObject = new WinServerGroupInfo();

            Localization.Init("en");

            mSEIDInfo = new WinSEIDInfo();

            // The parameterless constructor passes null here, but the wrapper is created either
            // way, so the methods below call mAdditionalProvider without null checks.
            mAdditionalProvider = new AdditionalProviderWrapper(
                this, additionalProvider);
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetUsers(pattern, mWorkingMode),
                mAdditionalProvider.GetUsers(pattern));
        }

        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            // The additional provider's groups are fetched first because they make up the whole
            // result when the configuration excludes AD groups.
            SecurityMember[] members = mAdditionalProvider.GetGroups(pattern);

            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return members;

            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetGroups(pattern, mWorkingMode),
                members);
        }

        SEID ISEIDProvider.GetKnownSEID(SEID seid)
        {
            // A null from the AD lookup means the SEID is unknown there, so the additional
            // provider decides.
            SEID resultSeid = mGroupInfoObject.GetKnownSEID(seid, mWorkingMode);

            if (resultSeid != null)
                return resultSeid;

            return mAdditionalProvider.GetKnownSEID(seid);
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            SecurityMember[] members = mAdditionalProvider.GetSecurityMembers(pattern);

            // With groups excluded, only AD users are merged, so AD groups are left out while the
            // additional provider's users and groups still appear.
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
            {
                return AdditionalProviderWrapper.MergeArrays(
                    mGroupInfoObject.GetUsers(pattern, mWorkingMode),
                    members);
            }

            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetSecurityMembers(pattern, mWorkingMode),
                members);
        }

        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            SEID[] seids = mAdditionalProvider.GetSEIDGroups(seid);

            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return seids;

            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetSEIDGroups(seid, mWorkingMode),
                seids);
        }

        void ISEIDProvider.ConfigureProvider(string parameters)
        {
            mAdditionalProvider.ConfigureProvider(parameters);
        }

        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            // Group names skip the Windows SID lookup entirely when AD groups are excluded.
            if ((ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode()) && (bIsGroup))
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            string sid = mSEIDInfo.GetUserIDFromName(name);
            // A null or empty SID means Windows doesn't know the name, so the additional provider
            // resolves it with the same group flag.
            if (String.IsNullOrEmpty(sid))
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            return new SEID(sid, bIsGroup);
        }

        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            if ((seid.IsGroup) && (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode()))
                return mAdditionalProvider.GetNameFromSEID(seid);

            // The name is resolved against the current domain controller; a null name falls
            // through to the additional provider.
            string userName = NetWorkAPI.GetNameFromSID(seid.Data,
                                                        NetWorkAPI.Get().DomainController);
            if (userName != null )
                return userName;

            return mAdditionalProvider.GetNameFromSEID(seid);
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            SecurityMember member = mGroupInfoObject.GetSecurityMemberFromName(
                name, mWorkingMode);

            if (member != null)
                return member;

            return mAdditionalProvider.GetSecurityMemberFromName(name);
        }

        void ISEIDProvider.CheckPassword(SEID seidToCheck, SEID validSeid)
        {
            // the AD password is validated ahead via LDAP
        }

        SEID ISEIDProvider.GetSEID(string user, string password)
        {
            SEID seidToCheck = null;

            try
            {
                // The incoming password is encrypted; the clear text is passed only to the
                // directory binds below.
                string clearPassword = CryptoServices.GetClearPassword(password);

                // AD mode is tried first and only returns a SEID when the Windows SID for the name
                // equals the SID read over LDAP.
                seidToCheck = GetSEIDInADMode(user, clearPassword);

                if (seidToCheck != null)
                    return seidToCheck;

                seidToCheck = GetSEIDInLDAPMode(user, clearPassword);

                if (seidToCheck != null)
                    return seidToCheck;

                throw new CmUserUnknownException(user);
            }
            catch (Exception e)
            {
                // Every failure here, including an unknown user and LDAP bind errors, is logged
                // and rethrown as INVALID_CREDENTIALS with the original message, so callers see a
                // single error kind.
                mLog.ErrorFormat("Error trying to authenticate user {0}", e.Message);

                throw new CmException("INVALID_CREDENTIALS", e.Message);
            }
        }

        void ISEIDProvider.Refresh()
        {
            mAdditionalProvider.Refresh();
        }

        void ISEIDProvider.Stop()
        {
        }


        private SEID GetSEIDInADMode(String user, String password)
        {
            string userSid = NetWorkAPI.GetSIDFromName(user, NetWorkAPI.Get().DomainController);
            // GetSEIDInLDAPMode binds with the user's own password, so this comparison also checks
            // the password; if that bind throws, the exception leaves this method and GetSEID goes
            // straight to its catch.
            if (!String.IsNullOrEmpty(userSid) && userSid.Equals(GetSEIDInLDAPMode(user, password).Data))
            {
                return new SEID(userSid, false);
            }
            return null;
        }

        private SEID GetSEIDInLDAPMode(String user, String password)
        {
            // Creating the entry with the user's name and password makes the search below
            // authenticate as that user.
            System.DirectoryServices.DirectoryEntry ldapAuthenticationEntry = new System.DirectoryServices.DirectoryEntry(GetDomainController(), user, password);

            try
            {
                System.DirectoryServices.DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(ldapAuthenticationEntry);
                // The name is escaped before it goes into the filter, so characters like
                // parentheses or asterisks are matched literally instead of changing the filter.
                search.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(user) + ")";

                System.DirectoryServices.SearchResult sr = search.FindOne();
                if (sr == null)
                    throw new CmUserUnknownException(user);

                System.DirectoryServices.DirectoryEntry entry = sr.GetDirectoryEntry();
                System.DirectoryServices.PropertyCollection properties = entry.Properties;

                // objectSid holds the binary SID, and SecurityIdentifier turns it into the S-1-...
                // string form stored in the SEID.
                System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier((byte[])properties["objectSid"].Value, 0);

                mLog.DebugFormat("Resolving user {0} to sid {1}", user, sid.ToString());

                return new SEID(sid.ToString(), false);
            }
            finally
            {
                // Closed in finally, so the bound entry is released whether the search succeeds,
                // finds nothing or throws.
                ldapAuthenticationEntry.Close();
            }
        }

        /// <summary>
        /// Replaces the five characters that have special meaning in LDAP filter values with a
        /// backslash and their two-digit hex code; for example a*b(c) becomes a\2ab\28c\29. Null or
        /// empty input is returned as is.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (String.IsNullOrEmpty(value))
                return value;

            StringBuilder result = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': result.Append("\\5c"); break;
                    case '*': result.Append("\\2a"); break;
                    case '(': result.Append("\\28"); break;
                    case ')': result.Append("\\29"); break;
                    case '\0': result.Append("\\00"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        private string GetDomainController()
        {
            string domainController = NetWorkAPI.Get().DomainController;
            if (domainController == null || domainController == String.Empty)
            {
                mLog.ErrorFormat("Can't locate domain controller");

                throw new Common.CmException("DOMAIN_NOT_AVAILABLE");
            }

            if (domainController.StartsWith("\\\\"))
                domainController = domainController.Substring(2);

            return string.Format("LDAP://{0}", domainController);
        }

        Codice.CM.Server.GroupInfo.WinServerGroupInfo mGroupInfoObject;

        ISEIDProvider mAdditionalProvider;

        Codice.CM.SEIDInfo.ISEIDInfo mSEIDInfo;

        /// <summary>
        /// Never reassigned in this class, so every group-info call uses AD working mode.
        /// </summary>
        private SEIDWorkingMode mWorkingMode = SEIDWorkingMode.ADWorkingMode;

        static readonly ILog mLog = LogManager.GetLogger("ADProvider");
    }
}

/*
 * Resolves users and groups to security IDs and back. It asks the Active Directory connector first
 * and falls back to, or merges with, a secondary provider held in an AdditionalProviderWrapper.
 * When the server configuration excludes groups from the main working mode, group lookups skip the
 * directory and come only from the secondary provider. ConfigureProvider is the only place that
 * creates the connector, so it has to run before any lookup, Refresh or Stop.
 */
using Codice.CM.Common;

using Codice.LogWrapper;
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    public class LdapSEIDProvider : ISEIDProvider
    {
        public LdapSEIDProvider()
            : this(null)
        {
        }

        /// <summary>
        /// The wrapper also receives this instance. The parameterless constructor passes null as
        /// the additional provider.
        /// </summary>
        public LdapSEIDProvider(ISEIDProvider additionalProvider)
        {
            mAdditionalProvider = new AdditionalProviderWrapper(
                this, additionalProvider);
        }

        void ISEIDProvider.Stop()
        {
            mGroupInfo.Stop();
        }

        public void ConfigureProvider(string config)
        {       
            mGroupInfo = new ActiveDirectoryConnector(config);
            mAdditionalProvider.ConfigureProvider(config);
        }

        /// <summary>
        /// An empty or null id from the connector means the directory did not know the name, so the
        /// secondary provider is asked instead. A non-empty id is wrapped in a SEID with the
        /// requested group flag.
        /// </summary>
        public SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            if(ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode() & bIsGroup)
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            string returnValue = mGroupInfo.GetUserIdFromName(name);

            if (string.IsNullOrEmpty(returnValue))
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            return new SEID(returnValue, bIsGroup);
        }

        public string GetNameFromSEID(SEID seid)
        {
            if(seid.IsGroup && ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return mAdditionalProvider.GetNameFromSEID(seid);

            // A null name from the connector falls through to the secondary provider.
            return mGroupInfo.GetNameFromUserId(seid.Data)
                ?? mAdditionalProvider.GetNameFromSEID(seid);
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            return AdditionalProviderWrapper.MergeArrays<SecurityMember>(
                mGroupInfo.GetUsers(pattern),
                mAdditionalProvider.GetUsers(pattern));
        }

        /// <summary>
        /// The secondary provider is queried first so that its groups can be returned on their own
        /// when directory groups are excluded.
        /// </summary>
        public SecurityMember[] GetGroups(string pattern)
        {
            SecurityMember[] noGroupInfo = mAdditionalProvider.GetGroups(pattern);

            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return noGroupInfo;

            return AdditionalProviderWrapper.MergeArrays<SecurityMember>(
                mGroupInfo.GetGroups(pattern),
                noGroupInfo);
        }

        public SEID GetKnownSEID(SEID seid)
        {
            return mGroupInfo.GetKnownSEID(seid)
                ?? mAdditionalProvider.GetKnownSEID(seid);
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            SecurityMember[] noAdInfo = mAdditionalProvider.GetSecurityMembers(pattern);

            // With groups excluded, only directory users are merged in, so directory groups never
            // appear in the result.
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return AdditionalProviderWrapper.MergeArrays<SecurityMember>(
                    mGroupInfo.GetUsers(pattern),
                    noAdInfo);

            return AdditionalProviderWrapper.MergeArrays<SecurityMember>(
                    mGroupInfo.GetSecurityMembers(pattern),
                    noAdInfo);
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            SEID[] noGroupInfo = mAdditionalProvider.GetSEIDGroups(seid);

            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return noGroupInfo;

            // If the directory group lookup throws, mixed user/password groups mode returns the
            // secondary groups alone; otherwise the error propagates to the caller.
            try
            {
                SEID[] activeDirectoryGroups = mGroupInfo.GetSEIDGroups(seid);
                return AdditionalProviderWrapper.MergeArrays<SEID>(
                    activeDirectoryGroups,
                    noGroupInfo);
            }
            catch
            {
                if (!ServerConf.Get().IsUsingMixedUPGroupsAuthentication())
                    throw;

                return noGroupInfo;
            }
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            return mGroupInfo.GetSecurityMemberFromName(name)
                ?? mAdditionalProvider.GetSecurityMemberFromName(name);
        }

        public void CheckPassword(SEID seidToCheck, SEID validSeid)
        {
        }

        /// <summary>
        /// Credential checks go only to the directory connector, with no fallback to the secondary
        /// provider, and the result is always a user SEID.
        /// </summary>
        public SEID GetSEID(string user, string password)
        {
            return new SEID(mGroupInfo.GetUserIdFromNameUsingCredentials(
                user, password), false);
        }

        public void Refresh()
        {
            mGroupInfo.Refresh();
            mAdditionalProvider.Refresh();
        }

        ISEIDProvider mAdditionalProvider;
        ActiveDirectoryConnector mGroupInfo;
    }
}

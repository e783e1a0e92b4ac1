/*
 * Accumulates per-user usage grouped by organization in a static map until the next clear.
 * GetPartialUserUsage finds or creates an organization's entries, matching user names
 * case-insensitively. GetPartialUsage turns the map into one entry per organization, and
 * ClearCurrentUsage starts a fresh map.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    internal static class ServerPartialUsagePerUser
    {
        /// <summary>
        /// Returns null rather than an empty list when no organization has been recorded.
        /// </summary>
        internal static List<OrganizationPartialUsagePerUser> GetPartialUsage()
        {
            List<OrganizationPartialUsagePerUser> partialUsage = new List<OrganizationPartialUsagePerUser>();
            foreach (KeyValuePair<string, Dictionary<string, UserPartialUsage>> userUsageOfOrg in mCurrentUserUsages)
            {
                OrganizationPartialUsagePerUser orgPartialUsage = new OrganizationPartialUsagePerUser();
                orgPartialUsage.Organization = userUsageOfOrg.Key;
                orgPartialUsage.UserUsages = new List<UserPartialUsage>(userUsageOfOrg.Value.Values);
                partialUsage.Add(orgPartialUsage);
            }

            if (partialUsage.Count == 0)
                return null;

            return partialUsage;
        }

        internal static UserPartialUsage GetPartialUserUsage(string organization, string user)
        {
            Dictionary<string, UserPartialUsage> userUsagesByUser;
            if (!mCurrentUserUsages.TryGetValue(organization, out userUsagesByUser))
            {
                // User names are matched case-insensitively within each organization, while
                // organization keys use the default case-sensitive comparer; "Alice" and "alice"
                // share one entry, which keeps the spelling used first.
                userUsagesByUser = new Dictionary<string, UserPartialUsage>(StringComparer.OrdinalIgnoreCase);
                mCurrentUserUsages[organization] = userUsagesByUser;
            }

            UserPartialUsage userPartialUsage;
            if (!userUsagesByUser.TryGetValue(user, out userPartialUsage))
            {
                userPartialUsage = new UserPartialUsage();
                userPartialUsage.User = user;
                userUsagesByUser[user] = userPartialUsage;
            }

            return userPartialUsage;
        }

        internal static void ClearCurrentUsage()
        {
            // Entries handed out before this call are no longer part of any later snapshot.
            mCurrentUserUsages = new Dictionary<string, Dictionary<string, UserPartialUsage>>();
        }

        private static Dictionary<string, Dictionary<string, UserPartialUsage>> mCurrentUserUsages = new Dictionary<string, Dictionary<string, UserPartialUsage>>();
    }
}

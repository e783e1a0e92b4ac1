/*
 * Supplies security identities: it is configured from a parameter string, then resolves SEIDs to
 * names and groups, searches members by pattern, checks passwords, and builds a SEID from a user
 * and password. Refresh and Stop manage its lifetime.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public interface ISEIDProvider
    {
        void ConfigureProvider(string parameters);

        SEID GetKnownSEID(SEID seid);

        SEID[] GetSEIDGroups(SEID seid);

        /// <summary>
        /// bIsGroup tells the lookup whether the name refers to a group or to a user.
        /// </summary>
        SEID GetSEIDFromName(string name, bool bIsGroup);

        string GetNameFromSEID(SEID seid);

        SecurityMember[] GetSecurityMembers(string pattern);

        SecurityMember[] GetUsers(string pattern);

        SecurityMember[] GetGroups(string pattern);

        SecurityMember GetSecurityMemberFromName(string name);

        void CheckPassword(SEID seidToCheck, SEID validSeid);

        SEID GetSEID(string user, string password);

        void Refresh();

        void Stop();
    }
}

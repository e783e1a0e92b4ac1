/*
 * Answers user and group questions from the values it is given, with no lookup: a SEID maps
 * straight to and from its name, no SEID is in any group, every search returns nothing, and every
 * credential check throws CmAuthenticationException. Refresh and Stop hold no state and do
 * nothing.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.AzureProvider
{
    /// <summary>
    /// The cloud (Cloud1) user provider. Its sign-in service is outside this program, so this is a
    /// plain stand-in: users and groups are known by name only, and credentials are refused.
    /// </summary>
    public partial class AzureUPProvider
    {
        /// <summary>
        /// Every SEID counts as known and is returned unchanged.
        /// </summary>
        public SEID GetKnownSEID(SEID seid)
        {
            return seid;
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            return new SEID[0];
        }

        public SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            return new SEID(name, bIsGroup);
        }

        public string GetNameFromSEID(SEID seid)
        {
            // The name is the SEID's Data; a null SEID gives null.
            return seid == null ? null : seid.Data;
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            return new SecurityMember[0];
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            return new SecurityMember[0];
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            return new SecurityMember[0];
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            // No name resolves to a member, so callers always get null.
            return null;
        }

        public void CheckPassword(SEID seidToCheck, SEID validSeid)
        {
            // Throws for any pair of SEIDs, so no password is ever accepted.
            throw new CmAuthenticationException(CLOUD_SIGN_IN_NOT_AVAILABLE);
        }

        public SEID GetSEID(string user, string password)
        {
            throw new CmAuthenticationException(CLOUD_SIGN_IN_NOT_AVAILABLE);
        }

        public void Refresh()
        {
        }

        public void Stop()
        {
        }

        const string CLOUD_SIGN_IN_NOT_AVAILABLE = "CLOUD_SIGN_IN_NOT_AVAILABLE";
    }
}

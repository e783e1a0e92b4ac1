/*
 * Looks up SEIDs, group membership, security members, users and groups, with every call taking a
 * SEIDWorkingMode. The pattern searches return arrays of SecurityMember, while the name lookup
 * returns a single member.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.GroupInfo
{
    public interface IGroupInfo
    {
        SEID GetKnownSEID(
            SEID seid,
            SEIDWorkingMode mode);

        /// <summary>
        /// Returns every group SEID for the given SEID as an array.
        /// </summary>
        SEID[] GetSEIDGroups(
            SEID seid,
            SEIDWorkingMode mode);

        SecurityMember[] GetSecurityMembers(
            string pattern,
            SEIDWorkingMode mode);

        SecurityMember[] GetUsers(
            string pattern,
            SEIDWorkingMode mode);

        SecurityMember[] GetGroups(
            string pattern,
            SEIDWorkingMode mode);

        SecurityMember GetSecurityMemberFromName(
            string name,
            SEIDWorkingMode mode);
    }
}

/*
 * Turns lists of directory search results into SecurityMember or SEID arrays. Each entry is
 * classified by AttributeResolver.IsGroup and then read with the group or user getter for its name
 * or id, so anything not recognized as a group is handled as a user. Entries whose name or id
 * comes back null are skipped, so the output can be shorter than the input but keeps the input's
 * order.
 */
using System;
using System.Collections.Generic;

using Novell.Directory.Ldap;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    internal static class LdapEntryAdapter
    {
        /// <summary>
        /// Logs the elapsed milliseconds, taken from Environment.TickCount, at debug level.
        /// </summary>
        internal static SecurityMember[] ConvertLdapEntriesToSecurityMember(
            List<LdapEntry> entries, TypeOfLDAPServer typeOfServer, string userDisplayNameAttribute)
        {
            int ticks = Environment.TickCount;

            List<SecurityMember> members = new List<SecurityMember>();

            foreach (LdapEntry entry in entries)
            {
                SecurityMember member = GetSecurityMemberFromLDAPEntry(
                    entry, typeOfServer, userDisplayNameAttribute);

                if (member == null)
                    continue;

                members.Add(member);
            }

            mLog.DebugFormat(
                "ConvertLdapEntriesToSecurityMember finished in {0}",
                Environment.TickCount - ticks);

            return members.ToArray();
        }

        /// <summary>
        /// userDisplayNameAttribute only feeds the info log line written for each accepted entry.
        /// The SEID itself is built from ids, not names.
        /// </summary>
        internal static SEID[] ConvertLdapEntriesToSEID(
            List<LdapEntry> entries, TypeOfLDAPServer typeOfServer, string userDisplayNameAttribute)
        {
            List<SEID> seids = new List<SEID>();

            foreach (LdapEntry entry in entries)
            {
                SEID seid = GetSEIDFromLDAPEntry(entry, typeOfServer);

                if (seid == null)
                    continue;

                mLog.Info("  - " + GetEntryDebugString(entry, typeOfServer, userDisplayNameAttribute));

                seids.Add(seid);
            }

            return seids.ToArray();
        }

        /// <summary>
        /// The user display attribute is also passed for groups, so Active Directory groups are
        /// named by it as well.
        /// </summary>
        internal static string GetEntryDebugString(
            LdapEntry entry, TypeOfLDAPServer typeOfServer, string userDisplayNameAttribute)
        {
            if (entry == null)
                return "[null entry]";

            if (AttributeResolver.IsGroup(entry, typeOfServer))
            {
                string groupName = AttributeResolver.GetGroupName(
                    entry, typeOfServer, userDisplayNameAttribute);

                if (groupName != null)
                    return ("Group " + groupName);

                return "[null group]";
            }

            string userName = AttributeResolver.GetUserName(entry, typeOfServer, userDisplayNameAttribute);

            if (userName != null)
                return ("User " + userName);

            return "[null user]";
        }

        /// <summary>
        /// A null entry fails IsGroup, and GetUserId then returns null, so the method returns null
        /// rather than throwing.
        /// </summary>
        internal static SEID GetSEIDFromLDAPEntry(LdapEntry entry, TypeOfLDAPServer typeOfServer)
        {
            string id;

            bool bIsGroup = AttributeResolver.IsGroup(entry, typeOfServer);

            if (bIsGroup)
                id = AttributeResolver.GetGroupId(entry, typeOfServer);
            else
                id = AttributeResolver.GetUserId(entry, typeOfServer);

            if (id == null)
                return null;

            return new SEID(id, bIsGroup);
        }

        static SecurityMember GetSecurityMemberFromLDAPEntry(
            LdapEntry entry, TypeOfLDAPServer typeOfServer, string userDisplayNameAttribute)
        {
            string name;

            bool bIsGroup = AttributeResolver.IsGroup(entry, typeOfServer);

            if (bIsGroup)
                name = AttributeResolver.GetGroupName(entry, typeOfServer, userDisplayNameAttribute);
            else
                name = AttributeResolver.GetUserName(entry, typeOfServer, userDisplayNameAttribute);

            if (name == null)
                return null;

            return new SecurityMember(name, bIsGroup);
        }

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}

/*
 * Builds LDAP search filter strings and reads identity attributes from directory entries, with
 * most public methods branching on whether the server is Active Directory or a generic LDAP
 * server. Active Directory identifies users and groups by objectSid, converted between bytes and
 * string form through SidConverter, and names them by a configurable display attribute. Generic
 * LDAP identifies and names them by uid or cn. The filter builders share one StringBuilder through
 * the Append helpers, each helper adding one parenthesized clause, so the callers open and close
 * the outer '(&' or '(|' themselves. Names, patterns and DNs are passed through ScapeFilterToken
 * before they go into a filter, because AppendFieldCondition writes values as given.
 */
using System;
using System.Linq;
using System.Text;

using Newtonsoft.Json;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    public class AttributeResolver
    {
        private const string ADGroupMember = "member";
        private const string ADGroupType = "group";
        private const string ADUserType = "user";

        /// <summary>
        /// Generic LDAP schemas keep group membership under different attributes. GetMembers tries
        /// these in this order, and GetLdapUserMembersFilter ORs all three.
        /// </summary>
        private static readonly string[] LDAPGroupMembers =
            new string[] { "uniquemember", "memberUid", "member" };
        /// <summary>
        /// Any one of these objectClass values marks an LDAP entry as a group in IsGroup, and the
        /// LDAP group searches are restricted to them.
        /// </summary>
        private static string[] LDAPGroupTypes =
            new string[] { "groupofuniquenames", "posixGroup", "group" };
        /// <summary>
        /// Only the LDAP user searches use these classes. IsGroup ignores them, so the adapters
        /// treat any entry that is not a group as a user.
        /// </summary>
        private static readonly string[] LDAPUserTypes =
            new string[] {  "person", "posixAccount", "account", "user","organizationalPerson","organizationalRole"};

        /// <summary>
        /// Active Directory is matched by binary objectSid and LDAP by cn or uid. Any other server
        /// type gives null, and so does a SID string that SidConverter cannot convert.
        /// </summary>
        public static string GetKnownSEIDFilter(SEID seid, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                string sidFilter = GetSIDFilterFormat(seid.Data);
                if (sidFilter == null)
                    return null;

                return "(objectSid=" + sidFilter + ")";
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                // The value is escaped once and reused in both clauses, so data jdoe gives
                // (|(cn=jdoe)(uid=jdoe)).
                string data = ScapeFilterToken(seid.Data);
                return "(|(cn=" + data + ")(uid=" + data + "))";
            }

            return null;
        }

        /// <summary>
        /// Returns false for a null entry, an entry without objectClass, or an unknown server type.
        /// On Active Directory only the group class qualifies; on LDAP any of LDAPGroupTypes does.
        /// </summary>
        public static bool IsGroup(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return false;

            // Class names are compared ignoring case, as LDAP does.
            LdapAttribute attribute = GetAttribute("objectClass", entry);

            if (attribute == null)
                return false;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return AttributeListContainsValue(attribute.StringValueArray, ADGroupType);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return AttributeListContainsAnyOfValues(attribute.StringValueArray, LDAPGroupTypes);

            return false;
        }

        /// <summary>
        /// This is the value SEIDs are built from: the SID string on Active Directory, and uid
        /// falling back to cn on LDAP. A null entry gives null, but an unknown server type gives an
        /// empty string, and GetSEIDFromLDAPEntry drops only null ids.
        /// </summary>
        public static string GetUserId(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetEntrySid(entry);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapUserName(entry);

            return string.Empty;
        }

        /// <summary>
        /// On Active Directory the name comes from userDisplayNameAttribute, with sAMAccountName as
        /// the fallback. On LDAP it is the same uid/cn value that GetUserId returns, so the id and
        /// the name coincide there.
        /// </summary>
        public static string GetUserName(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer, string userDisplayNameAttribute)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetActiveDirectoryEntryDisplayName(entry, userDisplayNameAttribute);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapUserName(entry);

            return string.Empty;
        }

        /// <summary>
        /// LDAP groups use cn as both id and name, while Active Directory groups use the SID as
        /// their id.
        /// </summary>
        public static string GetGroupId(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetEntrySid(entry);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapGroupName(entry);

            return string.Empty;
        }

        public static string GetGroupName(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer, string displayNameAttribute)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetActiveDirectoryEntryDisplayName(entry, displayNameAttribute);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapGroupName(entry);

            return string.Empty;
        }

        /// <summary>
        /// Returns the raw attribute values. On LDAP the first of uniquemember, memberUid and
        /// member that exists wins, even when a later one also holds values. Null means none of
        /// them was present.
        /// </summary>
        public static string[] GetMembers(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetMembersFromKey(entry, ADGroupMember);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                foreach (string key in LDAPGroupMembers)
                {
                    string[] members = GetMembersFromKey(entry, key);

                    if (members != null)
                        return members;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a filter for the groups that list this entry as a member. Any server type other
        /// than Active Directory gets the LDAP form, and a null entry gives an empty string rather
        /// than null.
        /// </summary>
        public static string GetUserMembersFilter(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return string.Empty;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetAdUsersMembersFilter(entry);

            return GetLdapUserMembersFilter(entry);
        }

        public static string GetSecurityMemberByNameFilter(string name,
            TypeOfLDAPServer typeOfLDAPServer, string displayNameAttribute, string nameFilterOverride)
        {
            // Escaping happens here, once, before the name is handed to NameFilter, so callers
            // pass raw text.
            name = ScapeFilterToken(name);

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetAdSecurityMemberByNameFilter(name, displayNameAttribute, nameFilterOverride);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapSecutiryMemberByNameFilter(name, displayNameAttribute, nameFilterOverride);

            return string.Empty;
        }

        public static string GetGroupFilter(string pattern,
            TypeOfLDAPServer typeOfLDAPServer, string displayNameAttribute, string nameFilterOverride)
        {
            // The pattern is escaped before the builders wrap it in '*'. A '*' typed by the caller
            // therefore matches literally, while the added ones stay wildcards: ab*c reaches
            // NameFilter as *ab\2ac*.
            pattern = ScapeFilterToken(pattern);

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetAdGroupFilter(pattern, displayNameAttribute, nameFilterOverride);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapGroupFilter(pattern, displayNameAttribute, nameFilterOverride);

            return string.Empty;
        }

        public static string GetUserFilter(string pattern,
            TypeOfLDAPServer typeOfLDAPServer, string displayNameAttribute, string nameFilterOverride)
        {
            // Escaping follows the same order as in GetGroupFilter. An empty pattern skips the
            // name clause, so every user object matches.
            pattern = ScapeFilterToken(pattern);

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
                return GetAdUserFilter(pattern, displayNameAttribute, nameFilterOverride);

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
                return GetLdapUserFilter(pattern, displayNameAttribute, nameFilterOverride);

            return string.Empty;
        }

        /// <summary>
        /// Renders the binary SID as LDAP filter byte escapes, each byte as a backslash and two
        /// upper-case hex digits. X2 on an sbyte prints negative values in two's complement, so -1
        /// becomes \FF and 5 becomes \05. A null from SidConverter is passed on as null.
        /// </summary>
        public static string GetSIDFilterFormat(string sid)
        {
            sbyte[] sbyteSid = SidConverter.ConvertToSbyteSid(sid);

            if (sbyteSid == null)
                return null;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < sbyteSid.Length; i++)
            {
                sb.AppendFormat("\\{0}", sbyteSid[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Escapes the filter metacharacters as a backslash plus their hex code. The backslash must
        /// be replaced first: replacing it later would re-escape the backslashes the other
        /// replacements insert, turning * into \5c2a instead of \2a. Null and empty strings come
        /// back unchanged, and a(b) becomes a\28b\29.
        /// </summary>
        public static string ScapeFilterToken(
            string token)
        {
            if (token == null || token == string.Empty)
                return token;

            string escapedStr = token.Replace("\\", "\\5c");
            escapedStr = escapedStr.Replace("*", "\\2a");
            escapedStr = escapedStr.Replace("(", "\\28");
            escapedStr = escapedStr.Replace(")", "\\29");
            escapedStr = escapedStr.Replace("/", "\\2f");
            escapedStr = escapedStr.Replace("\0", "\\00");

            return escapedStr;
        }

        /// <summary>
        /// Falls back to sAMAccountName when the configured attribute is absent. Returns that
        /// attribute's StringValue, or null when neither attribute exists.
        /// </summary>
        internal static string GetActiveDirectoryEntryDisplayName(LdapEntry entry, string displayNameAttribute)
        {
            LdapAttribute attribute = GetAttribute(displayNameAttribute, entry);

            if (attribute == null)
                attribute = GetAttribute("sAMAccountName", entry);

            if (attribute != null)
                return attribute.StringValue;

            return null;
        }

        /// <summary>
        /// Returns null when the entry has no objectSid. Otherwise SidConverter turns the
        /// attribute's bytes into the string SID used as the id.
        /// </summary>
        internal static string GetEntrySid(LdapEntry entry)
        {
            LdapAttribute attribute = GetAttribute("objectSid", entry);

            if (attribute == null)
                return null;

            byte[] rawSid = GetRawSid(entry);

            return SidConverter.ConvertToStringSid(rawSid);
        }

        /// <summary>
        /// Turns a missing attribute into null instead of an exception, and every attribute lookup
        /// in this class goes through it. The entry must not be null; the public methods check for
        /// that before calling.
        /// </summary>
        internal static LdapAttribute GetAttribute(
            string attributeName,
            LdapEntry entry)
        {
            LdapAttribute attribute;

            if (entry.GetAttributeSet().TryGetValue(attributeName, out attribute))
                return attribute;

            return null;
        }

        internal static string GetDn(LdapEntry entry)
        {
            return entry.Dn;
        }

        /// <summary>
        /// Produces
        /// (&amp;(|(objectClass=groupofuniquenames)(objectClass=posixGroup)(objectClass=group))(|(uniquemember=D)(memberUid=D)(member=D))),
        /// where D is the escaped DN of the entry. This covers whichever membership attribute the
        /// schema uses.
        /// </summary>
        static string GetLdapUserMembersFilter(LdapEntry entry)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            string dn = ScapeFilterToken(GetDn(entry));

            AppendObjectClassFilter(sb, LDAPGroupTypes);

            AppendLdapMembersFilter(LDAPGroupMembers, dn, sb);

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// Only the member attribute and the group class are used, giving
        /// (&amp;(|(objectClass=group))(member=D)). D comes from the entry's distinguishedName
        /// attribute rather than from entry.Dn.
        /// </summary>
        static string GetAdUsersMembersFilter(LdapEntry entry)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            AppendObjectClassFilter(sb, ADGroupType);

            // AD uses search for dn of member key
            AppendFieldCondition(ADGroupMember,
                EscapeDistinguishedName(GetAttribute("distinguishedName", entry).StringValue),
                sb);

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// The inner (&amp; holds the class clause and the optional name clause, and the outer
        /// (&amp; adds the computer exclusion. Pattern x therefore gives
        /// (&amp;(&amp;(|(objectClass=group))NAME)(!(objectClass=computer))), where NAME is what
        /// NameFilter appends for *x*.
        /// </summary>
        static string GetAdGroupFilter(string pattern, string displayNameAttribute, string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            sb.Append('(').Append('&');

            AppendObjectClassFilter(sb, ADGroupType);

            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter("*" + pattern + "*",
                    displayNameAttribute, nameFilterOverride, sb);

            sb.Append(')');

            sb.Append("(!(objectClass=computer))");

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// Unlike the Active Directory form there is no computer exclusion, so a single (&amp;
        /// level is enough.
        /// </summary>
        static string GetLdapGroupFilter(string pattern, string displayNameAttribute, string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            AppendObjectClassFilter(sb, LDAPGroupTypes);

            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter("*" + pattern + "*",
                    displayNameAttribute, nameFilterOverride, sb);

            sb.Append(')');

            sb.ToString();

            return sb.ToString();
        }

        /// <summary>
        /// Any of the six LDAPUserTypes classes qualifies an entry as a user here.
        /// </summary>
        static string GetLdapUserFilter(string pattern, string displayNameAttribute, string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            AppendObjectClassFilter(sb, LDAPUserTypes);

            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter("*" + pattern + "*",
                    displayNameAttribute, nameFilterOverride, sb);

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// Active Directory computer objects also carry the user class, so the extra
        /// (!(objectClass=computer)) clause sits beside the user and name clauses.
        /// </summary>
        static string GetAdUserFilter(string pattern, string displayNameAttribute, string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            sb.Append('(').Append('&');

            AppendObjectClassFilter(sb, ADUserType);

            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter("*" + pattern + "*",
                    displayNameAttribute, nameFilterOverride, sb);

            sb.Append(')');

            sb.Append("(!(objectClass=computer))");

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// The result has the shape (|(&amp;USERCLASSES NAME)(&amp;GROUPCLASSES NAME)), with
        /// NameFilter adding the same name clause to both branches.
        /// </summary>
        static string GetLdapSecutiryMemberByNameFilter(
            string name, string displayNameAttribute, string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('|');

            // user AND (name_attr=<name> OR overridden_filter
            sb.Append('(').Append('&');
            AppendObjectClassFilter(sb, LDAPUserTypes);
            NameFilter.AddMemberNameFilter(name, displayNameAttribute, nameFilterOverride, sb);
            sb.Append(')');

            // group AND (name_attr=<name> OR overridden_filter
            sb.Append('(').Append('&');
            AppendObjectClassFilter(sb, LDAPGroupTypes);
            NameFilter.AddMemberNameFilter(name, displayNameAttribute, nameFilterOverride, sb);
            sb.Append(')');

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// The same user-or-group OR is wrapped in an outer (&amp;, so the computer exclusion
        /// applies to both branches.
        /// </summary>
        static string GetAdSecurityMemberByNameFilter(
            string name, string displayNameAttribute, string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('(').Append('&');

            sb.Append('(').Append('|');

            // user AND (name_attr=<name> OR overridden_filter
            sb.Append('(').Append('&');
            AppendObjectClassFilter(sb, ADUserType);
            NameFilter.AddMemberNameFilter(name, displayNameAttribute, nameFilterOverride, sb);
            sb.Append(')');

            // group AND (name_attr=<name> OR overridden_filter
            sb.Append('(').Append('&');
            AppendObjectClassFilter(sb, ADGroupType);
            NameFilter.AddMemberNameFilter(name, displayNameAttribute, nameFilterOverride, sb);
            sb.Append(')');

            sb.Append(')');

            sb.Append("(!(objectClass=computer))");

            sb.Append(')');

            return sb.ToString();
        }

        /// <summary>
        /// Always emits an OR, even for one class, as in (|(objectClass=group)). The params array
        /// lets the Active Directory callers pass a single string.
        /// </summary>
        static void AppendObjectClassFilter(StringBuilder sb, params string[] allowedClasses)
        {
            sb.Append("(|");
            foreach (string type in allowedClasses)
                AppendFieldCondition("objectClass", type, sb);

            sb.Append(")");
        }

        /// <summary>
        /// ORs one equality per key against the same value, which must already be escaped.
        /// </summary>
        static void AppendLdapMembersFilter(
            string[] keyList, string value, StringBuilder sb)
        {
            sb.Append("(|");
            foreach (string key in keyList)
                AppendFieldCondition(key, value, sb);

            sb.Append(")");
        }

        /// <summary>
        /// Writes the field and the value verbatim, so the caller has to do any escaping.
        /// </summary>
        static void AppendFieldCondition(string field,
            string value, StringBuilder sb)
        {
            sb.Append('(').Append(field).Append('=').Append(value).Append(')');
        }

        /// <summary>
        /// objectSid is binary, so its ByteValue is read rather than its string value.
        /// </summary>
        static byte[] GetRawSid(LdapEntry entry)
        {
            LdapAttribute attribute = GetAttribute("objectSid", entry);

            if (attribute == null)
                return null;

            return attribute.ByteValue;
        }

        /// <summary>
        /// uid is preferred and cn is the fallback. Returns null when the entry has neither.
        /// </summary>
        static string GetLdapUserName(LdapEntry entry)
        {
            LdapAttribute attribute = GetAttribute("uid", entry);

            if (attribute != null)
                return attribute.StringValue;

            attribute = GetAttribute("cn", entry);

            if (attribute == null)
                return null;

            return attribute.StringValue;
        }

        static string GetLdapGroupName(LdapEntry entry)
        {
            LdapAttribute attribute = GetAttribute("cn", entry);

            if (attribute != null)
                return attribute.StringValue;

            return null;
        }

        /// <summary>
        /// True as soon as one of valuesToCheck is found in values. An empty valuesToCheck gives
        /// false.
        /// </summary>
        static bool AttributeListContainsAnyOfValues(
            string[] values, string[] valuesToCheck)
        {
            foreach (string entry in valuesToCheck)
            {
                if (AttributeListContainsValue(values, entry))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses an ordinal case-insensitive compare, so posixgroup matches posixGroup.
        /// </summary>
        static bool AttributeListContainsValue(
            string[] values, string valueToCheck)
        {
            foreach (string entry in values)
            {
                if (string.Compare(entry, valueToCheck, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }

            return false;
        }

        static string EscapeDistinguishedName(string name)
        {
            return ScapeFilterToken(name);
        }

        /// <summary>
        /// Repeats the null check so it can be called on its own. Returns every value of the
        /// attribute, or null when the attribute is absent.
        /// </summary>
        static string[] GetMembersFromKey(LdapEntry entry, string key)
        {
            if (entry == null)
                return null;

            LdapAttribute attribute = GetAttribute(key, entry);

            if (attribute == null)
                return null;

            return attribute.StringValueArray;
        }
    }
}

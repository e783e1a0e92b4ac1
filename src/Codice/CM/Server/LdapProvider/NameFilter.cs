/*
 * Builds LDAP search filters that find a user or group by name, and picks the best entry when such
 * a search returns several. Each filter is an OR of equality conditions: an optional display-name
 * attribute, userPrincipalName when the name has an @ or is a pattern, and then either an override
 * template or the sAMAccountName, uid and restricted cn conditions. Values go in as given, so
 * callers escape them first, as LdapOperations and SIDResolver do with ScapeFilterToken.
 */
using System;
using System.Text;
using System.Collections.Generic;

using Novell.Directory.Ldap;

namespace Codice.CM.Server.LdapProvider
{
    public static class NameFilter
    {
        /// <summary>
        /// Example: name 'user@dom', display attribute 'displayName' and no override give
        /// (|(displayName=user@dom)(userPrincipalName=user@dom)(sAMAccountName=user)(uid=user)(&amp;(!(sAMAccountName=*))(!(uid=*))(cn=user))).
        /// </summary>
        public static string BuildMemberNameFilter(string memberName,
                                                    string displayNameAttribute,
                                                    string nameFilterOverride)
        {
            StringBuilder sb = new StringBuilder();

            AddMemberNameFilter(memberName, displayNameAttribute, nameFilterOverride, sb);

            return sb.ToString();
        }
        /// <summary>
        /// Pattern mode always adds the userPrincipalName condition and keeps the whole text,
        /// including any part after the @, for the other attributes.
        /// </summary>
        public static void AddPatternNameFilter(string memberName,
                                                string displayNameAttribute,
                                                string nameFilterOverride,
                                                StringBuilder sb)
        {
            AddNameFilter(memberName, displayNameAttribute,
                nameFilterOverride, sb , true);
        }

        internal static void AddMemberNameFilter(string memberName,
                                                 string displayNameAttribute,
                                                 string nameFilterOverride,
                                                 StringBuilder sb)
        {
            AddNameFilter(memberName, displayNameAttribute,
                nameFilterOverride, sb , false);
        }

        /// <summary>
        /// A single result is returned as is. Otherwise this picks the first entry that matches,
        /// ignoring case, on the display attribute, then on userPrincipalName when the name has an
        /// @, then on sAMAccountName, uid and cn against the part before the @. For example,
        /// 'bob@dom' with no display attribute tries userPrincipalName 'bob@dom' and then
        /// sAMAccountName 'bob'. If nothing matches, it returns null even though results exist.
        /// </summary>
        internal static LdapEntry GetBestLdapEntryForNameFilter(
            List<LdapEntry> results, string userDisplayNameAttribute, string userName)
        {
            if (results.Count == 0)
                return null;

            if (results.Count == 1)
                return results[0];

            LdapEntry result = null;
            if (!string.IsNullOrEmpty(userDisplayNameAttribute))
            {
                result = FindResultForAttribute(
                    userDisplayNameAttribute, userName, results);

                if (result != null)
                    return result;
            }

            int index = userName.IndexOf('@');

            if (index > -1)
            {
                result = FindResultForAttribute(
                    "userPrincipalName", userName, results);

                if (result != null)
                    return result;

                userName = userName.Substring(0, index);
            }

            result = FindResultForAttribute(
                "sAMAccountName", userName, results);

            if (result != null)
                return result;

            result = FindResultForAttribute("uid", userName, results);

            if (result != null)
                return result;

            return FindResultForAttribute("cn", userName, results);
        }

        /// <summary>
        /// Returns the first entry, in list order, whose attribute value equals the text ignoring
        /// case; entries without the attribute are skipped.
        /// </summary>
        static LdapEntry FindResultForAttribute(string attributeName,
            string attributeValue, List<LdapEntry> results)
        {
            foreach (LdapEntry entry in results)
            {
                LdapAttribute attribute = AttributeResolver.GetAttribute(
                    attributeName, entry);

                if (attribute == null)
                    continue;

                if (!attribute.StringValue.Equals(attributeValue,
                        StringComparison.InvariantCultureIgnoreCase))
                    continue;

                return entry;
            }

            return null;
        }

        static void AddNameFilter(string memberName,
                                  string displayNameAttribute,
                                  string nameFilterOverride,
                                  StringBuilder sb, bool bIsPattern)
        {
            sb.Append('(').Append('|');

            if (IsDisplayNameAttributeSearchNeeded(displayNameAttribute))
                AddAttributeCondition(displayNameAttribute, memberName, sb);

            //SCM UserNames acceptable formats:
            // userName
            // uid=user,cn=users,dc=domain,dc=com (LDAP) Simple name (AD)
            // DOMAIN\user (AD only)
            // Simple name (AD)
            // user@domain.com (AD, ApacheDS, OpenLDAP)

            // Here we only can have the userName or the Simple Name (AD)
            // So it is needed to add condition for userPrincipalName in two cases:
            // When the memberName pattern contains the @ character
            // or when we are formatting a pattern.
            // It is not needed to check for \ or "=" cases since the user
            // couldn't type them in the manage members search field in the UI.

            int index = memberName.IndexOf('@');
            // In pattern mode index may be -1, so the cut below runs only for non-pattern names,
            // where the @ check guarantees index is at least 0.
            if (index > -1 | bIsPattern)
            {
                AddAttributeCondition(
                    "userPrincipalName", memberName, sb);

                //if it is a pattern, do not take split anything from the memberName
                if (!bIsPattern)
                    memberName = memberName.Substring(0, index);
            }

            AddNameFilterOrOverride(memberName, nameFilterOverride, sb);

            sb.Append(")");
        }

        /// <summary>
        /// An override template replaces all three built-in conditions. Without one, cn only
        /// matches entries that have neither sAMAccountName nor uid, so accounts carrying those
        /// attributes are found only through them.
        /// </summary>
        static void AddNameFilterOrOverride(string memberName,
            string nameFilterOverride, StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(nameFilterOverride))
            {
                AddNameFilterOverride(memberName, nameFilterOverride, sb);
                return;
            }

            AddAttributeCondition("sAMAccountName", memberName, sb);

            AddAttributeCondition("uid", memberName, sb);

            sb.Append('(').Append('&');

            sb.Append("(!(sAMAccountName=*))");
            sb.Append("(!(uid=*))");

            AddAttributeCondition("cn", memberName, sb);

            sb.Append(')');
        }

        static void AddNameFilterOverride(string memberName,
            string nameFilterOverride, StringBuilder sb)
        {
            // Every {user} placeholder is replaced by the name; for example, '(mail={user})' with
            // 'bob' appends (mail=bob). The template is inserted inside the OR unchanged, so it
            // has to be a complete filter term.
            sb.Append(nameFilterOverride.Replace("{user}", memberName));
        }

        /// <summary>
        /// Returns false when there is no attribute, and for sAMAccountName, userPrincipalName or
        /// uid in any letter case, so those never get an extra display-name condition.
        /// </summary>
        static bool IsDisplayNameAttributeSearchNeeded(
            string displayNameAttribute)
        {
            if (string.IsNullOrEmpty(displayNameAttribute))
                return false;

            if (displayNameAttribute.Equals("sAMAccountName",
                StringComparison.OrdinalIgnoreCase))
                return false;

            if (displayNameAttribute.Equals("userPrincipalName",
                StringComparison.OrdinalIgnoreCase))
                return false;

            if (displayNameAttribute.Equals("uid",
                StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Appends (attribute=value) without escaping either part.
        /// </summary>
        static void AddAttributeCondition(string attributeName,
                string attributeValue, StringBuilder sb)
        {
            sb.Append('(');
            sb.Append(attributeName);
            sb.Append('=');
            sb.Append(attributeValue);
            sb.Append(')');
        }
    }
}

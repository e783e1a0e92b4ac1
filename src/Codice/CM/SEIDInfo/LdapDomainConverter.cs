/*
 * Converts domain names between LDAP distinguished-name form ("dc=example,dc=com") and dotted form
 * ("example.com"). Each method returns its input unchanged when it already appears to be in the
 * target form, returns an empty string for null or empty input, and reports parse failures as a
 * CmException tagged BAD_DOMAIN_SYNTAX.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.SEIDInfo
{
    public static class LdapDomainConverter
    {
        private const string DC_TOKEN = "dc=";

        /// <summary>
        /// Lowercases the whole name and keeps only tokens that begin with "dc=", so
        /// "OU=Dev,DC=Example,DC=com" becomes "example.com". Each kept value is the text between
        /// its first and second '=' with spaces trimmed; the trailing dot is removed before
        /// returning.
        /// </summary>
        public static string GetDottedDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return string.Empty;

            // This test ignores case, so input with no dc= component at all, such as
            // "example.com", is returned as given.
            if (domain.IndexOf(DC_TOKEN,
                  StringComparison.OrdinalIgnoreCase) == -1)
                return domain;

            string result = string.Empty;
            string[] domainTokens = domain.ToLower().Split(
                ',', StringSplitOptions.None);

            foreach (string domainToken in domainTokens)
            {
                try
                {
                    if (!domainToken.TrimStart().StartsWith(DC_TOKEN))
                        continue;

                    result += domainToken.Split(
                        '=', StringSplitOptions.None)[1].Trim() + ".";
                }
                catch (Exception)
                {
                    throw new CmException("BAD_DOMAIN_SYNTAX", domain);
                }
            }

            return result.Substring(0, result.Length - 1);
        }

        /// <summary>
        /// Splits on '.', and each part becomes one "dc=" component, so "example.com" becomes
        /// "dc=example,dc=com". Empty parts are kept, so "a..b" gives "dc=a,dc=,dc=b". Input
        /// containing any '=' is returned unchanged.
        /// </summary>
        public static string GetDcDomain(string domain)
        {
            try
            {
                if (string.IsNullOrEmpty(domain))
                    return string.Empty;

                if (domain.IndexOf("=") != -1)
                    return domain;

                string result = string.Empty;
                string[] domainTokens = domain.Split(".".ToCharArray());

                foreach (string domainToken in domainTokens)
                {
                    result += DC_TOKEN + domainToken + ",";
                }

                // Removes the comma appended after the last component.
                return result.Substring(0, result.Length - 1);
            }
            catch (Exception)
            {
                throw new CmException("BAD_DOMAIN_SYNTAX", domain);
            }
        }
    }
}

/*
 * Checks email syntax in two steps. The domain part is first converted to ASCII with IdnMapping,
 * and the result is then matched against a case-insensitive pattern. Null, empty, any exception
 * (such as an invalid IDN label or a regex timeout) or a failed match gives false.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Codice.Utils
{
    public static class EmailAddressValidator
    {
        public static bool IsValidEmail(string strIn)
        {
            try
            {
                if (string.IsNullOrEmpty(strIn))
                    return false;

                strIn = Regex.Replace(strIn, @"(@)(.+)$", DomainMapper, RegexOptions.None);

                return Regex.IsMatch(strIn,
                    @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                    @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                    RegexOptions.IgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string DomainMapper(Match match)
        {
            IdnMapping idn = new IdnMapping();
            string domainName = match.Groups[2].Value;
            domainName = idn.GetAscii(domainName);

            return match.Groups[1].Value + domainName;
        }
    }
}

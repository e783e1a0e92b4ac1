/*
 * Prepares a configured connection string for use. For PostgreSQL it upper-cases every key it
 * matches. For all providers it replaces an encrypted password located by CryptoServices with the
 * decrypted form.
 */
using System;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

namespace Codice.CM.Data
{
    public static class ConnectionStringBuilder
    {
        public static string GetConnectionString(
            ProviderName providerName, string connstr)
        {
            string pwd;

            if (providerName == ProviderName.postgresql)
            {
                //Postgres parameters are case insensitive
                //ODBC driver needs the parameters to be in UPPERCASE
                string regexStart = "^([ A-Za-z]+)=";
                // The first key is matched at the start of the string and the others after each
                // semicolon, and only keys made of letters and spaces match. For example,
                // Server=h;Port=5432 becomes SERVER=h;PORT=5432.
                Regex tokenRegex = new Regex(regexStart, RegexOptions.IgnoreCase);

                Match m0 = tokenRegex.Match(connstr);
                if (m0.Success)
                {
                    connstr = connstr.Replace(m0.Groups[1].ToString(),
                        m0.Groups[1].ToString().ToUpper());
                }

                string regex = ";([ A-Za-z]+)=";
                tokenRegex = new Regex(regex, RegexOptions.IgnoreCase);

                MatchCollection matches = tokenRegex.Matches(connstr);

                foreach (Match m in matches)
                {
                    connstr = connstr.Replace(m.Groups[1].ToString(),
                        m.Groups[1].ToString().ToUpper());
                }
            }

            pwd = CryptoServices.GetEncryptedPasswordString(connstr);

            // An empty result means no encrypted password was found, and the string is returned
            // without that replacement.
            if (pwd != string.Empty)
            {
                connstr = connstr.Replace(pwd, CryptoServices.GetDecryptedPassword(pwd));
            }

            return connstr;
        }
    }
}

/*
 * Turns a wildcard pattern into a regex: dots are escaped, * becomes .* and ? becomes a single
 * dot. So a*.txt becomes a.*\.txt, which IsMatch finds anywhere in the input.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Server
{
    public class RegExMatch
    {
        public static bool Match(string input, string pattern)
        {
            return Regex.IsMatch(input, ToRegEx(pattern));
        }

        static string ToRegEx(string input)
        {
            // Dots are escaped before * and ? are replaced; otherwise the dots those replacements
            // add would be escaped too.
            string escaped =input.Replace(".", "\\.").Replace("*", ".*").Replace("?", ".");
            return escaped;
        }
    }
}

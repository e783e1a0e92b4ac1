/*
 * Pulls a value out of a spec with regular expressions built from a caller-given prefix. Extract
 * takes the run after the prefix up to an '@', and ExtractId needs the whole string to be the
 * prefix followed by digits.
 */
using System.Text.RegularExpressions;

namespace Codice.Client.Common.Specs
{
    internal static class ExtractSpecString
    {
        internal static string Extract(string spec, string prefix)
        {
            // Not anchored, so the prefix may match anywhere in the spec; for 'br:main@rep' the
            // group holds 'main'.
            Regex regex = new Regex(prefix + "(?<str>[^@]+)",
                RegexOptions.Compiled);

            Match match = regex.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["str"].ToString();
        }

        internal static string ExtractId(string spec, string prefix)
        {
            Regex regex = new Regex("^" + prefix + "(?<id>[0-9]+)$");

            Match match = regex.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["id"].ToString();
        }
    }
}

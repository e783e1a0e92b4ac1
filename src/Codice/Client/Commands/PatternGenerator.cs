/*
 * Turns wildcard patterns into regular expression text by escaping regex metacharacters other than
 * '*' and turning '?' into '.' so it matches one character.
 */
using System;

namespace Codice.Client.Commands
{
    public static class PatternGenerator
    {
        public static string GetPatternFromWildCardPath(string wildCardPath)
        {
            string pattern = "^{0}";

            // Allow trailing slashes to match the path
            if (wildCardPath[wildCardPath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                pattern += "$";

            return string.Format(pattern,
                ReplaceRegexCharsExceptWildcard(wildCardPath)
                    .Replace("**", ".\u00B7") // temporary delimiter to handle **
                    .Replace("*", "[^\\\\\\/]*")
                    .Replace("\u00B7", "*"));
        }

        /// <summary>
        /// Every '*' becomes '.*', with no anchors and no special handling of slashes or '**'.
        /// </summary>
        public static string ConvertWildcardPatternToRegex(string pattern)
        {
            return ReplaceRegexCharsExceptWildcard(pattern).Replace("*", ".*");
        }
        
        static string ReplaceRegexCharsExceptWildcard(
            string pattern)
        {
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not escaped again.
            return pattern.Replace("\\", "\\\\")
                .Replace(".", "\\.")
                .Replace("(", "\\(")
                .Replace(")", "\\)")
                .Replace("[", "\\[")
                .Replace("]", "\\]")
                .Replace("{", "\\{")
                .Replace("}", "\\}")
                .Replace("|", "\\|")
                .Replace("#", "\\#")
                .Replace("+", "\\+")
                .Replace("?", ".");
        }
    }
}

/*
 * Turns a comparison-method string into a ComparisonMethodTypes value. It tries enum member names
 * first, then short lowercase aliases. Null, empty or unrecognized text falls back to NotIgnore.
 */
using System;

namespace Codice.CM.Client.Differences
{
    public static class ComparisonMethod
    {
        public static ComparisonMethodTypes GetTypeFromString(string comparisonMethod)
        {
            if (comparisonMethod == null || comparisonMethod == string.Empty)
                return ComparisonMethodTypes.NotIgnore;

            // Enum.Parse with ignoreCase accepts any casing of a member name, so "ignoreeol"
            // yields IgnoreEol. A failed parse throws, and the exception is swallowed so the
            // aliases below get their turn.
            try
            {
                return (ComparisonMethodTypes)Enum.Parse(
                    typeof(ComparisonMethodTypes), comparisonMethod, true);
            }
            catch
            {
            }

            comparisonMethod = comparisonMethod.ToLower();

            // Aliases are matched after lowercasing, so "EOL" and "Eol&WhiteSpaces" map like their
            // lowercase forms.
            switch (comparisonMethod)
            {
                case COMPARISON_IGNORE_NONE:
                    return ComparisonMethodTypes.NotIgnore;
                case COMPARISON_IGNORE_EOL:
                    return ComparisonMethodTypes.IgnoreEol;
                case COMPARISON_IGNORE_WHITESPACES:
                    return ComparisonMethodTypes.IgnoreWhiteSpaces;
                case COMPARISON_IGNORE_EOLWHITESPACES:
                    return ComparisonMethodTypes.IgnoreEolWhiteSpaces;
            }

            return ComparisonMethodTypes.NotIgnore;
        }

        const string COMPARISON_IGNORE_NONE = "none";
        const string COMPARISON_IGNORE_EOL = "eol";
        const string COMPARISON_IGNORE_WHITESPACES = "whitespaces";
        const string COMPARISON_IGNORE_EOLWHITESPACES = "eol&whitespaces";
    }
}

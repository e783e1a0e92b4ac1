/*
 * Persists the chosen comparison method as its enum name under "comparisonmethod" in
 * "mergetool.conf", and reads it back with a case-insensitive parse.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class ComparisonMethodConfiguration
    {
        /// <summary>
        /// Load returns this when the entry is missing, empty or not a member name; as a public
        /// static field, callers can change it.
        /// </summary>
        public static ComparisonMethodTypes DefaultComparisonMethod =
        ComparisonMethodTypes.IgnoreEolWhiteSpaces;

        public static ComparisonMethodTypes Load()
        {
            string comparisonMethod = ConfigurationManager.GetEntry(
                "mergetool.conf", COMPARISON_METHOD);

            if (string.IsNullOrEmpty(comparisonMethod))
                return DefaultComparisonMethod;

            try
            {
                return (ComparisonMethodTypes)Enum.Parse(
                    typeof(ComparisonMethodTypes), comparisonMethod, true);
            }
            catch
            {
                return DefaultComparisonMethod;
            }
        }

        public static void Save(
            ComparisonMethodTypes comparisonMethod)
        {
            // ToString writes the member name, which is the form Load parses back.
            ConfigurationManager.SetEntry(
                "mergetool.conf",
                COMPARISON_METHOD,
                comparisonMethod.ToString());

            Utils.ConfigurationManager.Save("mergetool.conf");
        }

        const string COMPARISON_METHOD = "comparisonmethod";
    }
}

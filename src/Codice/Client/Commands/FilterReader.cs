/*
 * Reads a text file of filter patterns and feeds them into a Filter. ReadPatternLines yields the
 * trimmed lines that are neither blank nor comments, and LoadMatchPatterns normalizes each one
 * before Filter.AddRule sorts it into match or exception rules by its leading '!'.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.Matcher;

namespace Codice.Client.Commands
{
    public static class FilterReader
    {
        public static void LoadMatchPatterns(
            Filter filter,
            string file)
        {
            // A missing file leaves the filter unchanged instead of failing.
            if (!File.Exists(file))
                return;

            var ruleEntries = ReadPatternLines(file);
            foreach (var entry in ruleEntries)
            {
                filter.AddRule(NormalizeRulePath(entry));
            }
        }

        public static List<string> ReadPatternLines(string file)
        {
            var ignoreEntries = new List<string>();
            if (!File.Exists(file))
                return ignoreEntries;

            // Any error while reading returns the lines gathered so far, so a partly unreadable
            // file yields a partial list rather than an exception.
            try
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    string entry;

                    while ((entry = sr.ReadLine()) != null)
                    {
                        entry = entry.Trim();
                        if (entry == string.Empty) continue;
                        // Lines whose first non-blank character is '#' are comments and are
                        // dropped.
                        if (entry[0] == '#') continue;
                        ignoreEntries.Add(entry);
                    }

                    return ignoreEntries;
                }
            }
            catch
            {
                return ignoreEntries;
            }
        }

        /// <summary>
        /// Strips a leading '!' and a "$workspace" token, turns backslashes into forward slashes,
        /// then puts the '!' back; e.g. "!$workspace\bin" becomes "!/bin".
        /// </summary>
        static string NormalizeRulePath(string entry)
        {
            string normalizedEntry = entry;

            if (IsAnExceptionRule(normalizedEntry))
                normalizedEntry = normalizedEntry.Substring(1);

            if (normalizedEntry.StartsWith(WORKSPACE_ROOT_TOKEN))
                normalizedEntry = normalizedEntry.Substring(WORKSPACE_ROOT_TOKEN.Length);

            normalizedEntry = normalizedEntry.Replace("\\", "/");

            // Tests the original entry, not the stripped one, so the prefix is restored only when
            // the line began with '!'.
            if (!IsAnExceptionRule(entry))
                return normalizedEntry;

            return string.Concat(Filter.NEGATION_PREFFIX, normalizedEntry);
        }

        static bool IsAnExceptionRule(string entry)
        {
            return entry[0] == Filter.NEGATION_PREFFIX;
        }

        const string WORKSPACE_ROOT_TOKEN = "$workspace";
    }
}

/*
 * Answers whether a path ends with any of a set of suffix rules, using a DistributedStringRuleList
 * bucketed by the path's tail so only rules sharing its last characters are tested. This class is
 * the key function for the list it builds; the comparer passed to Build governs bucket lookup and
 * the comparison governs the final EndsWith test.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Commands.Matcher
{
    class DistributedEndsWithRules : IKeyGenerator
    {
        private DistributedEndsWithRules() { }

        internal static DistributedEndsWithRules Build(
            List<string> endsWithRules,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            var endswith = new DistributedEndsWithRules();

            endswith.mPathComparison = pathComparison;
            endswith.mDistributedList = DistributedStringRuleList.Build(
                endsWithRules, endswith, pathComparer);

            return endswith;
        }

        /// <summary>
        /// Takes the last keySize characters; e.g. "src/a.cs" with keySize 3 gives ".cs".
        /// </summary>
        public string CalculateKey(string path, int keySize)
        {
            return path.Substring(path.Length - keySize, keySize);
        }

        internal bool Match(string path)
        {
            var rules = mDistributedList.GetRulesForPath(path);

            // Null means no rules were loaded or no bucket shares the path's tail.
            if (rules == null)
                return false;

            foreach (string rule in rules)
            {
                if (path.EndsWith(rule, mPathComparison))
                    return true;
            }

            return false;
        }

        StringComparison mPathComparison;
        DistributedStringRuleList mDistributedList;
    }
}

/*
 * Finds the longest prefix rule a path starts with, using a DistributedStringRuleList bucketed by
 * the path's head. Rules are sorted longest first when the list is built and keep that order
 * inside each bucket, so the first matching rule in a bucket is the longest.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Commands.Matcher
{
    class DistributedStartWithRules : IKeyGenerator
    {
		private DistributedStartWithRules() { }

        internal static DistributedStartWithRules Build(
           List<string> endsWithRules,
           IEqualityComparer<string> pathComparer,
           StringComparison pathComparison)
        {
			var instance = new DistributedStartWithRules();

            instance.mPathComparison = pathComparison;
            instance.mDistributedList = DistributedStringRuleList.Build(
                endsWithRules, instance, pathComparer);

            return instance;
        }

		/// <summary>
		/// Takes the first keySize characters; e.g. "/src/main" with keySize 4 gives "/src".
		/// </summary>
		public string CalculateKey(string path, int keySize)
        {
            return path.Substring(0, keySize);
        }

		internal string GetLongestRuleForPath(string path)
        {
			var rules = mDistributedList.GetRulesForPath(path);

            if (rules == null)
                return null;

			// The first hit is returned because rules keep their longest-first order inside each
			// bucket, so it is the longest matching rule.
			foreach (string rule in rules)
			{
				if (path.StartsWith(rule, mPathComparison))
					return rule;
			}

            return null;
        }

        StringComparison mPathComparison;
        DistributedStringRuleList mDistributedList;
    }
}

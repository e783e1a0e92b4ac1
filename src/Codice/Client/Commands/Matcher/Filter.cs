/*
 * Holds a filter's two rule sets, matches and exceptions, built with the same path comparer and
 * comparison. AddRule sends a rule starting with '!' to the exceptions with the '!' removed and
 * any other rule to the matches, and a RuleExtractor sorts it into the set's rule kinds. AddFilter
 * merges another filter's sets into this one.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Commands.Matcher
{
	public class Filter
	{
		public const char NEGATION_PREFFIX = '!';

        public Filter(
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison,
            bool bMatchIgnoringCase)
        {
            mMatches = new Rules(pathComparer, pathComparison);
            mExceptions = new Rules(pathComparer, pathComparison);
            mRuleExtractor = new RuleExtractor(bMatchIgnoringCase);
        }

        internal Rules Matches { get { return mMatches; } }
        internal Rules Exceptions { get { return mExceptions; } }

        public bool IsEmpty
        {
            get { return mMatches.IsEmpty && mExceptions.IsEmpty; }
        }

        /// <summary>
        /// Any path-independent exception rule answers true at once; otherwise the answer depends
        /// on exception path rules starting with the given path.
        /// </summary>
        public bool ContainsExceptionsUnder(string path)
        {
            if (mExceptions.IsEmpty)
                return false;

            if (mExceptions.HasPathIndependentRules)
                return true;

            return mExceptions.HasPathRulesStartingWith(path);
        }

        public void AddRule(string rule)
		{
			if (string.IsNullOrEmpty(rule))
				return;

            if (rule[0] != NEGATION_PREFFIX)
			{
                mRuleExtractor.ExtractRule(rule, mMatches);
				return;
			}

			// A bare "!" leaves an empty rule, which is dropped.
			rule = rule.Substring(1);

			if (string.IsNullOrEmpty(rule))
				return;

            mRuleExtractor.ExtractRule(rule, mExceptions);
		}

        /// <summary>
        /// Null or empty filters are skipped; the other filter's rules are added to this filter's
        /// existing sets.
        /// </summary>
        public void AddFilter(Filter filter)
        {
            if (filter == null || filter.IsEmpty)
                return;

            mMatches.AddRules(filter.Matches);
            mExceptions.AddRules(filter.Exceptions);
        }

        RuleExtractor mRuleExtractor;
        Rules mMatches;
        Rules mExceptions;
	}
}

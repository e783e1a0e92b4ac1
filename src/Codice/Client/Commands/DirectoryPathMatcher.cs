/*
 * Decides whether a path falls under a directory exception or a directory match rule by comparing
 * the lengths of the longest starts-with rule of each kind that prefixes the path. Both lengths
 * are looked up lazily and cached in fields, so whichever public check runs first pays for the
 * lookups and the other reuses them. The longer rule wins, and on equal lengths the exception
 * wins.
 */
using Codice.Client.Commands.Matcher;

namespace Codice.Client.Commands
{
    class DirectoryPathMatcher
    {
        internal DirectoryPathMatcher(
            string fullPath,
            Rules exceptions,
            Rules matches)
        {
            mFullPath = fullPath;
            mExceptions = exceptions.GetDistributedStartsWithPaths();
            mMatches = matches.GetDistributedStartsWithPaths();
        }

        /// <summary>
        /// True only when an exception rule prefixes the path and is at least as long as the
        /// longest matching rule; e.g. exception length 10 against match length 6 gives true, and 6
        /// against 6 also gives true.
        /// </summary>
        internal bool ExceptionDirectoryPathMatches()
        {
            if (mExceptionRuleLength == NOT_CALCULATED)
                mExceptionRuleLength = ExceptionMatch();

            if (mExceptionRuleLength == NOT_FOUND)
                return false;

            if (mMatchRuleLength == NOT_CALCULATED)
                mMatchRuleLength = RegularMatch();

            // exceptions prevail if:
            // exception rule size is greater than or equal to the match rule size
            return mExceptionRuleLength > 0 && mExceptionRuleLength >= mMatchRuleLength;
        }

        /// <summary>
        /// Mirror of the exception check, but a tie goes to the exception: match length 6 against
        /// exception length 6 gives false, while match length 6 with no exception (-1) gives true.
        /// </summary>
        internal bool RegularDirectoryPathMatches()
        {
            if (mMatchRuleLength == NOT_CALCULATED)
                mMatchRuleLength = RegularMatch();

            if (mMatchRuleLength == NOT_FOUND)
                return false;

            if (mExceptionRuleLength == NOT_CALCULATED)
                mExceptionRuleLength = ExceptionMatch();

            // matches prevail if:
            // exception doesn't exist OR match rule size is greater
            return mMatchRuleLength > 0 && mMatchRuleLength > mExceptionRuleLength;
        }

        int ExceptionMatch()
        {
            var rule = mExceptions.GetLongestRuleForPath(mFullPath);
            if (rule == null)
                return NOT_FOUND;

            return rule.Length;
        }

        int RegularMatch()
        {
            var rule = mMatches.GetLongestRuleForPath(mFullPath);
            if (rule == null)
                return NOT_FOUND;

            return rule.Length;
        }

        /// <summary>
        /// Both sentinels are below zero so no real rule length can collide with them; -2 marks a
        /// length not yet looked up, -1 one looked up with no rule found.
        /// </summary>
        const int NOT_CALCULATED = -2;
        const int NOT_FOUND = -1;

        int mExceptionRuleLength = NOT_CALCULATED;
        int mMatchRuleLength = NOT_CALCULATED;

        DistributedStartWithRules mExceptions;
        DistributedStartWithRules mMatches;

        string mFullPath;
    }
}

/*
 * Selects entries from a list of secured-path records by exact path and tag, by branch, or by
 * branch plus path applicability. Each public method makes one pass over the given list, skips
 * null entries, and returns a new list of the matching records in their input order, leaving the
 * input list unchanged. An empty branch list or an empty tag matches everything, while the
 * path-applicability rule is left to SecuredPath.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.Security
{
    public static class SecuredPathInfoFilter
    {
        /// <summary>
        /// The path must equal the record's Path exactly, compared ordinally and ignoring case only
        /// when bIgnoreCase is set; IsTagMatch decides the tag filter.
        /// </summary>
        public static List<SecuredPathInfo> GetSecuredPaths(
            string path,
            string tag,
            bool bIgnoreCase,
            IList<SecuredPathInfo> allSecuredPaths)
        {
            StringComparison comparison = bIgnoreCase
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            List<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (SecuredPathInfo info in allSecuredPaths)
            {
                if (info == null)
                    continue;

                if (!IsTagMatch(info, tag))
                    continue;

                if (!path.Equals(info.Path, comparison))
                    continue;

                result.Add(info);
            }

            return result;
        }

        public static List<SecuredPathInfo> GetRelatedSecuredPaths(
            long brId,
            bool bIgnoreCase,
            string path,
            IList<SecuredPathInfo> allSecuredPaths)
        {
            List<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (SecuredPathInfo info in allSecuredPaths)
            {
                if (info == null)
                    continue;

                // The cheap branch test runs first, so a SecuredPath is only built for records
                // that apply to the branch.
                if (!AppliesToBranch(info, brId))
                    continue;

                if (!AppliesToPath(info, bIgnoreCase, path))
                    continue;

                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Same as the overload above but with no path test, so it returns every non-null record
        /// that applies to brId.
        /// </summary>
        public static List<SecuredPathInfo> GetRelatedSecuredPaths(
            long brId,
            IList<SecuredPathInfo> allSecuredPaths)
        {
            List<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (SecuredPathInfo info in allSecuredPaths)
            {
                if (info == null)
                    continue;

                if (!AppliesToBranch(info, brId))
                    continue;

                result.Add(info);
            }

            return result;
        }

        static bool AppliesToPath(
            SecuredPathInfo info,
            bool bIgnoreCase,
            string path)
        {
            // A fresh SecuredPath wraps each record, so all path-matching rules live in
            // SecuredPath and none are repeated here.
            SecuredPath securedPath = new SecuredPath(info);
            return securedPath.AppliesToPath(bIgnoreCase, path);
        }

        static bool AppliesToBranch(
            SecuredPathInfo securedPathInfo,
            long brId)
        {
            // A record with null or empty BrIds applies to every branch; otherwise brId must be
            // listed, e.g. BrIds {3, 8} matches branch 8 but not branch 5.
            if (securedPathInfo.BrIds == null || securedPathInfo.BrIds.Length == 0)
                return true;

            foreach (long securedBrId in securedPathInfo.BrIds)
            {
                if (securedBrId == brId)
                    return true;
            }

            return false;
        }

        static bool IsTagMatch(SecuredPathInfo info, string tagToMatch)
        {
            // A null or empty tag disables the tag filter; otherwise string.Equals compares the
            // record's Tag ordinally and case-sensitively.
            if (string.IsNullOrEmpty(tagToMatch))
                return true;

            return info.Tag.Equals(tagToMatch);
        }
    }
}

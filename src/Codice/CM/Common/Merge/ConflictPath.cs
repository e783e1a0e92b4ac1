/*
 * Builds and parses name-conflict prefixes for paths. GetNotUsedPath asks a checker whether a path
 * is taken and, while it is, prefixes the last path segment, replacing the prefix from the
 * previous try. The first try uses the plain prefix and later tries embed the counter.
 * GetCleanName strips either form, and IsSmallerPathInUse compares the numbers. The stripping
 * regex is built once and cached in a static field.
 */
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Merge
{
    public class ConflictPath
    {
        /// <summary>
        /// Supplies the occupancy test and the separator that GetNotUsedPath uses to split the
        /// parent from the last segment.
        /// </summary>
        public interface ICheckPathInUse
        {
            bool IsPathInUse(string path);
            string GetPathSeparator();
        }

        public const string FIRST_PATH_IN_USE_PREFFIX = "(name_conflict)_";
        public const string OTHER_PATH_IN_USE_PREFFIX_FORMAT = "(name_conflict({0}))_";

        public static string GetNotUsedPath(
            string path, ICheckPathInUse checker)
        {
            // Count 0 gives the plain prefix and later tries embed the count, e.g. "a/b" becomes
            // "a/(name_conflict)_b", then "a/(name_conflict(1))_b".
            int count = 0;

            while (checker.IsPathInUse(path))
            {
                path = GetNewPathCandidateNotUsed(
                    path, checker.GetPathSeparator(), count++);
            }

            return path;
        }

        public static string GetCleanName(string name)
        {
            // Removes the prefix forms matched by the cached regex, e.g. "(name_conflict(2))_b"
            // becomes "b".
            return GetPathInUsePreffixRegex().Replace(name, string.Empty);
        }

        public static bool IsFirstPathInUse(string name)
        {
            return name.StartsWith(FIRST_PATH_IN_USE_PREFFIX);
        }

        public static bool IsSmallerPathInUse(string nameInUse, string nameInUseCandidate)
        {
            // The plain prefix counts as 0, a numbered prefix as its number, and a name with no
            // parsable prefix as -1, so such a name ranks below any prefixed one.
            return GetPathInUseNumber(nameInUseCandidate) < GetPathInUseNumber(nameInUse);
        }

        static int GetPathInUseNumber(string nameInUseCandidate)
        {
            if (nameInUseCandidate.StartsWith(FIRST_PATH_IN_USE_PREFFIX))
                return 0;

            // Escapes the parentheses of the numbered format, inserts a named digit group and
            // anchors it at the start, so "(name_conflict(12))_x" yields 12.
            Match matchResult = Regex.Match(
                nameInUseCandidate,
                string.Format("^" + OTHER_PATH_IN_USE_PREFFIX_FORMAT.Replace("(", "\\(").Replace(")", "\\)"),
                    @"(?<prefix>[0-9]+)"));

            if (!matchResult.Success)
                return -1;

            int result;
            // Digit runs too long for an int still match the regex but fall back to -1 here.
            if (!int.TryParse(matchResult.Groups["prefix"].Value, out result))
                return -1;

            return result;
        }

        public static string GetNewPathCandidateNotUsed(string path, int count)
        {
            return GetNewPathCandidateNotUsed(path, "/", count);
        }

        static Regex GetPathInUsePreffixRegex()
        {
            if (mPathInUsePreffixRegex == null)
            {
                mPathInUsePreffixRegex = new Regex(
                    string.Format("^({0})|({1})",
                        FIRST_PATH_IN_USE_PREFFIX.Replace("(", "\\(").Replace(")", "\\)"),
                        string.Format(OTHER_PATH_IN_USE_PREFFIX_FORMAT, @"\d+")
                            .Replace("(", "\\(").Replace(")", "\\)")),
                    RegexOptions.Compiled);
            }

            return mPathInUsePreffixRegex;
        }


        static string GetNewPathCandidateNotUsed(
            string path, string separator, int count)
        {
            // A path with no separator is a bare name and takes the prefix directly; otherwise
            // only the last segment is renamed and then rejoined to its parent.
            if (path.IndexOf(separator) == -1)
            {
                return DoGetName(path, count);
            }

            string parentPath = MergePathOperations.GetParent(path, separator);
            string name = GetName(path, separator, count);

            return MergePathOperations.CombinePath(parentPath, name, separator);
        }

        static string GetName(string path, string separator, int count)
        {
            string name = MergePathOperations.GetName(path, separator);
            return DoGetName(name, count);
        }

        static string DoGetName(string name, int count)
        {
            // Strips the prefix added for count - 1 so prefixes don't pile up; for count 0 the
            // lookup is the plain prefix, so a name already carrying it keeps a single copy.
            string previousPreffix = GetPreffix(count - 1);
            if (name.StartsWith(previousPreffix))
            {
                name = name.Substring(previousPreffix.Length);
            }

            return string.Format("{0}{1}", GetPreffix(count), name);
        }

        static string GetPreffix(int count)
        {
            // Counts of zero or below map to the plain prefix; positive counts are formatted into
            // the numbered one.
            if (count > 0)
                return string.Format(OTHER_PATH_IN_USE_PREFFIX_FORMAT, count);

            return FIRST_PATH_IN_USE_PREFFIX;
        }

        static Regex mPathInUsePreffixRegex = null;
    }
}

/*
 * Decides whether a server path is selected by a Filter by testing the filter's exception and
 * match rules in a fixed order. An exact full-path match is checked first, then each kind of
 * exception rule where any hit returns false, then each kind of match rule where any hit returns
 * true. Directory prefix rules of both sets are compared by length through a DirectoryPathMatcher,
 * so the longer one decides. Since exceptions run before most match kinds, a path hit by a name
 * exception and an extension match is rejected.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using Codice.Client.Commands.Matcher;

namespace Codice.Client.Commands
{
	public static class PathMatcher
	{
        /// <summary>
        /// Null or empty paths and null or empty filters never match.
        /// </summary>
        public static bool Match(Filter filter, string serverPath)
        {
            if (string.IsNullOrEmpty(serverPath))
                return false;

            if (filter == null || filter.IsEmpty)
                return false;

            Rules matches = filter.Matches;
            Rules exceptions = filter.Exceptions;

            // Built up front so both directory checks share its cached rule lengths.
            var directoryPathMatcher = new DirectoryPathMatcher(
                serverPath, exceptions, matches);

            // Match FullPaths
            if (MatchFullPath(matches, serverPath)) 
                return true;

            // The full-path match rule was tested first, so a path listed exactly in both sets is
            // matched.
            if (MatchFullPath(exceptions, serverPath))
                return false;

            // Match FileName this is the moment to match FileName
            if (MatchName(exceptions, serverPath))
                return false;

            // Match ExceptionDirectoryPath
            if (directoryPathMatcher.ExceptionDirectoryPathMatches())
                return false;

            // An everything exception rejects any path not already accepted by a full-path match.
            if (exceptions.ContainsEverythingRule)
                return false;

            // Match Exceptions
            if (MatchDirectoryNameContent(exceptions, serverPath, '/'))
                return false;

            if (MatchContainsFragment(exceptions, serverPath))
                return false;

            if (MatchEndsWithPaths(exceptions, serverPath))
                return false;

            if (MatchExtension(exceptions, serverPath))
                return false;

            if (MatchExpresion(exceptions, serverPath))
                return false;

            // Reached only when no exception applied, so an everything match accepts the rest.
            if (matches.ContainsEverythingRule)
                return true;

			// Match Matches
            if (MatchName(matches, serverPath))
                return true;

            if (directoryPathMatcher.RegularDirectoryPathMatches())
                return true;

            if (MatchDirectoryNameContent(matches, serverPath, '/'))
                return true;

            if (MatchContainsFragment(matches, serverPath))
                return true;

            if (MatchEndsWithPaths(matches, serverPath))
                return true;

            if (MatchExtension(matches, serverPath))
                return true;

            return MatchExpresion(matches, serverPath);
        }

        static bool MatchFullPath(Rules rules, string serverPath)
        {
            if (rules.FullPaths.Count == 0)
                return false;

            return rules.FullPaths.ContainsKey(serverPath);
		}

        /// <summary>
        /// Tests each directory name between the first and last separator; e.g. "/src/bin/a.dll"
        /// yields "src" and "bin", and a rule for "bin" matches. A path with no separator comes
        /// back whole from GetParentPath and its full text is tested as a directory name.
        /// </summary>
        static bool MatchDirectoryNameContent(
            Rules rules, string serverPath, char pathSeparator)
        {
            if (rules.DirectoriesContentByName.Count == 0)
                return false;

            string directoryToAnalyze = GetParentPath(serverPath, pathSeparator);
            // For the root paths
            if (string.IsNullOrEmpty(directoryToAnalyze))
                return false;

            string[] directories =
                directoryToAnalyze.Split(pathSeparator, StringSplitOptions.None);

            foreach (string directoryName in directories)
            {
                if (string.IsNullOrEmpty(directoryName))
                    continue;

                if (rules.DirectoriesContentByName.ContainsKey(directoryName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Fragment search uses the rules' PathComparison, so case sensitivity follows the filter's
        /// settings.
        /// </summary>
        static bool MatchContainsFragment(Rules rules, string serverPath)
        {
            if (rules.ContainsFragments.Count == 0)
                return false;

            foreach (string fragment in rules.ContainsFragments)
            {
                if (serverPath.IndexOf(
                    fragment, rules.PathComparison) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the span from the first to the last separator inclusive; e.g. "/a/b/c.txt" gives
        /// "/a/b/", "/file" gives "/", and a path with no separator comes back whole.
        /// </summary>
        static string GetParentPath(string serverPath, char pathSeparator)
        {
            int firstIndexOfSeparator = serverPath.IndexOf(pathSeparator);
            int lastIndexOfSeparator = serverPath.LastIndexOf(pathSeparator);

            if (firstIndexOfSeparator < 0)
                return serverPath;

            return serverPath.Substring(
                firstIndexOfSeparator, (lastIndexOfSeparator - firstIndexOfSeparator) + 1);
        }

        /// <summary>
        /// Path.GetFileName takes the text after the last separator, so "/src/main.c" is looked up
        /// as "main.c"; an ArgumentException from it is treated as no match.
        /// </summary>
        static bool MatchName(Rules rules, string serverPath)
        {
            if (rules.Names.Count == 0)
                return false;

            string name = string.Empty;

            try
            {
                name = Path.GetFileName(serverPath);
            }
            catch (ArgumentException)
            {
                return false;
            }

            return rules.Names.ContainsKey(name);
        }

        /// <summary>
        /// The lookup key includes the leading dot, e.g. ".cs" for "/src/a.cs"; a path without an
        /// extension never matches.
        /// </summary>
        static bool MatchExtension(Rules rules, string serverPath)
        {
            if (rules.Extensions.Count == 0)
                return false;

            string extension = string.Empty;

            try
            {
                extension = Path.GetExtension(serverPath);
            }
            catch (ArgumentException)
            {
                return false;
            }

            if (string.IsNullOrEmpty(extension))
                return false;

            return rules.Extensions.ContainsKey(extension);
        }

        /// <summary>
        /// Each regex is tried in turn against the whole server path and the first hit returns
        /// true.
        /// </summary>
        static bool MatchExpresion(Rules rules, string serverPath)
        {
            if (rules.Expressions.Count == 0)
                return false;

            foreach (Regex expression in rules.Expressions)
            {
                if (expression.IsMatch(serverPath))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// No count check here; the distributed list yields no candidates when it holds no rules.
        /// </summary>
        static bool MatchEndsWithPaths(Rules rules, string serverPath)
        {
            DistributedEndsWithRules distributedEndsWithRules =
                rules.GetDistributedEndsWithPaths();

            return distributedEndsWithRules.Match(serverPath);
        }
    }
}

/*
 * Builds the path to a target relative to a directory by splitting both on a caller-given
 * separator and comparing parts with the platform path comparer. An empty source directory, a
 * network target starting with two backslashes, or a target with no shared first part comes back
 * unchanged. Equal paths give ".".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Codice.Client.Common
{
    public class RelativePathMaker
    {
        public static string MakeRelative(
            string fromDir, string targetPath, char dirSep)
        {
            if (string.IsNullOrEmpty(fromDir))
                return targetPath;

            if (PathHelper.GetPathComparer().Equals(fromDir, targetPath))
                return ".";

            if (IsNetworkLocation(targetPath))
                return targetPath;

            string relativePath = ConvertToCurrentLocationRelative(
                fromDir, targetPath, dirSep);

            // Reached when the two paths match part by part but differ as strings, for example
            // "a/b/" against "a/b".
            if (relativePath.Equals(string.Empty))
                return ".";

            return relativePath;
        }

        static bool IsNetworkLocation(string wkPath)
        {
            // The length test keeps the index checks in range and excludes a bare double
            // backslash.
            return wkPath.Length > 2 && wkPath[0] == '\\' && wkPath[1] == '\\';
        }

        static string ConvertToCurrentLocationRelative(
            string fromDir, string targetPath, char dirSep)
        {
            // Trailing separators are trimmed first, so "a/b/" and "a/b" split into the same
            // parts.
            string[] fromParts = fromDir.TrimEnd(dirSep).Split(dirSep);
            string[] targetParts = targetPath.TrimEnd(dirSep).Split(dirSep);

            if (fromParts.Length == 0 || targetParts.Length == 0)
                return targetPath;

            int commonCount = 0;
            int maxCommon = Math.Min(fromParts.Length, targetParts.Length);
            IEqualityComparer<string> comparer = PathHelper.GetPathComparer();

            while (commonCount < maxCommon &&
                   comparer.Equals(fromParts[commonCount], targetParts[commonCount]))
            {
                commonCount++;
            }

            // No shared first part, such as a different drive, means no relative route exists, so
            // the target is returned as is.
            if (commonCount == 0)
                return targetPath;

            StringBuilder result = new StringBuilder();

            // Example with '/': from "/a/b/c" to "/a/d" the parts are ["", a, b, c] and ["", a,
            // d], with a common count of 2. That gives "../../" and then "d", so the result is
            // "../../d".
            for (int i = commonCount; i < fromParts.Length; i++)
                result.Append("..").Append(dirSep);

            for (int i = commonCount; i < targetParts.Length; i++)
                result.Append(targetParts[i]).Append(dirSep);

            return result.ToString().TrimEnd(dirSep);
        }
    }
}

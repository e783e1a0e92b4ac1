/*
 * Path utilities that compare, split and combine local and repository paths, using whichever
 * separator a path contains. Case sensitivity is decided once per process by IsCaseInsensitiveFs
 * and cached in two static fields. SetCaseInsensitive overrides that cached value and
 * ResetCaseInsensitive forces a recompute on the next call. Every equality, prefix and comparer
 * helper goes through that one switch, so Windows compares ordinally ignoring case and other
 * platforms use invariant-culture comparisons. Higher-level helpers build on each other:
 * IsSamePath strips a trailing separator and then compares, IsParentOf and IsContainedOn add a
 * separator and test the prefix, and the root-folder helpers split paths into segments and keep
 * the longest common prefix.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class PathHelper
    {
        public const string CURRENT_DIR = ".";
        public const string PARENT_DIR = "..";

        /// <summary>
        /// Forces the case-sensitivity answer and marks it initialized, so the platform check in
        /// IsCaseInsensitiveFs is skipped until ResetCaseInsensitive is called.
        /// </summary>
        public static void SetCaseInsensitive(bool caseInsensitive)
        {
            mIsCaseInsensitiveFsInitialized = true;
            mIsCaseInsensitiveFs = caseInsensitive;
        }

        /// <summary>
        /// Only clears the flag; the next IsCaseInsensitiveFs call recomputes the value from the
        /// platform.
        /// </summary>
        public static void ResetCaseInsensitive()
        {
            mIsCaseInsensitiveFsInitialized = false;
        }

        public static bool IsCaseInsensitiveFs()
        {
            if (!mIsCaseInsensitiveFsInitialized)
            {
                // Windows is always case-insensitive. On macOS the result is the negation of
                // IsMacCaseSensitiveFs, which returns true, so macOS and every other platform come
                // out case-sensitive unless SetCaseInsensitive says otherwise.
                mIsCaseInsensitiveFs = PlatformIdentifier.IsWindows() || PlatformIdentifier.IsMac() && !IsMacCaseSensitiveFs();
                mIsCaseInsensitiveFsInitialized = true;
            }

            return mIsCaseInsensitiveFs;
        }

        /// <summary>
        /// True only when the file system ignores case and the two paths differ at most in case,
        /// e.g. "a.txt" and "A.TXT" on Windows.
        /// </summary>
        public static bool IsCaseInsensitiveFsSameName(
            string oldPath,
            string newPath)
        {
            return IsCaseInsensitiveFs() &&
                string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops one trailing separator, but keeps single-character paths such as "/". A Windows
        /// volume root keeps its slash: "c:\" becomes "c:", and Fix turns it back into "c:\".
        /// </summary>
        public static string RemoveLastSlash(
            string path,
            char separator)
        {
            if (path == null)
                return null;

            if (path.Length > 1)
            {
                if (EndsWithSeparator(path, separator))
                {
                    path = path.Substring(0, path.Length - 1);

                    path = FixWindowsRootVolumePath.Fix(path);
                }
            }

            return path;
        }

        public static bool EndsWithSeparator(string path, char separator)
        {
            if (path == null || path.Length == 0)
                return false;

            return path[path.Length - 1] == separator;
        }

        /// <summary>
        /// The separator is taken from path1 only, so both paths are assumed to use the same style.
        /// </summary>
        public static bool IsSamePath(string path1, string path2)
        {
            return IsSamePath(path1, path2, GetDirectorySeparatorChar(path1));
        }

        public static bool IsSamePath(string path1, string path2, char separator)
        {
            string path1WithoutSlash = RemoveLastSlash(path1, separator);
            string path2WithoutSlash = RemoveLastSlash(path2, separator);

            return IsSameCleanPath(path1WithoutSlash, path2WithoutSlash);
        }

        public static bool IsSameName(
            string name1,
            string name2)
        {
            return IsSameCleanPath(name1, name2);
        }

        public static bool IsSameCleanPath(
            string path1WithoutSlash,
            string path2WithoutSlash)
        {
            return GetPathComparer().Equals(path1WithoutSlash, path2WithoutSlash);
        }

        /// <summary>
        /// Linear scan with IsSamePath, so "/a/" matches "/a" and case is ignored where the file
        /// system ignores it.
        /// </summary>
        public static bool Contains(IList<string> paths, string path)
        {
            foreach (string curPath in paths)
            {
                if (IsSamePath(path, curPath))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Appends in place; because paths grows as items are added, duplicates inside newPaths are
        /// added only once.
        /// </summary>
        public static void AddNewPaths(IList<string> newPaths, IList<string> paths)
        {
            foreach (string curPath in newPaths)
            {
                if (!Contains(paths, curPath))
                    paths.Add(curPath);
            }
        }

        public static string GetParentPath(string path)
        {
            return GetParentPath(path, GetDirectorySeparatorChar(path));
        }

        /// <summary>
        /// Trailing separator is removed first, so "/a/b/" and "/a/b" both give "/a".
        /// </summary>
        public static string GetParentPath(string path, char separator)
        {
            path = RemoveLastSlash(path, separator);

            int lastSepPos = path.LastIndexOf(separator);

            if (lastSepPos == -1)
                return string.Empty;

            // A separator only at the start: "/a" gives "/", while "/" alone has no parent and
            // gives an empty string.
            if (lastSepPos == 0)
            {
                if (path.Length == 1)
                    return string.Empty;

                return separator.ToString();
            }

            // Windows drive roots keep their backslash: "c:\foo" gives "c:\". "c:\" itself gives
            // an empty string.
            if (lastSepPos == 2 && path[1] == ':' && separator == '\\')
            {
                // windows path c:\foo
                if (path.Length == 3)
                    return string.Empty;

                return path.Substring(0, lastSepPos + 1);
            }

            return path.Substring(0, lastSepPos);
        }

        /// <summary>
        /// Unlike the overload above, no trailing separator is stripped. item receives the last
        /// segment, e.g. "/a/b" gives "/a" with item "b". When there is no separator, or the path
        /// is a bare root, the whole path goes to item.
        /// </summary>
        public static string GetParentPath(
            string path, char separator, ref string item)
        {
            int lastSepPos = path.LastIndexOf(separator);

            if (lastSepPos == -1)
            {
                item = path;
                return string.Empty;
            }

            if (lastSepPos == 2 && path[1] == ':' && separator == '\\')
            {
                // windows path c:\foo
                if (path.Length == 3)
                {
                    item = path;
                    return string.Empty;
                }

                item = path.Substring(lastSepPos + 1);
                return path.Substring(0, lastSepPos + 1);
            }

            if (lastSepPos == 0)
            {
                if (path.Length == 1)
                {
                    item = path;
                    return string.Empty;
                }

                item = path.Substring(lastSepPos + 1);
                return separator.ToString();
            }

            item = path.Substring(lastSepPos + 1);
            return path.Substring(0, lastSepPos);
        }

        public static string GetRootFolderFromFileListOnDisk(IList fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            return GetRootFolderFromFileListOnDisk(
                fileNames, GetDirectorySeparatorChar(fileNames[0] as string));
        }

        /// <summary>
        /// Common root that must be usable as a folder on disk: null when there is no common prefix
        /// or it has no separator at all.
        /// </summary>
        public static string GetRootFolderFromFileListOnDisk(
            IList fileNames, char separator)
        {
            string rootpath = GetRootFolderFromFileList(fileNames, separator);

            if (rootpath == null || rootpath == string.Empty
                || rootpath.IndexOf(separator) < 0)
                return null;

            // The shared prefix can be a file, e.g. the single entry of a one-file list, so its
            // parent folder is used instead.
            if (!Directory.Exists(rootpath))
                rootpath = GetParentPath(rootpath);

            // Outside Windows the result is made absolute by prefixing the separator if missing.
            if (!PlatformIdentifier.IsWindows() && !rootpath.StartsWith(""+separator))
                rootpath = separator + rootpath;

            return rootpath;
        }

        public static string GetRootFolderFromFileList(IList fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            return GetRootFolderFromFileList(
                fileNames, GetDirectorySeparatorChar(fileNames[0] as string));
        }

        /// <summary>
        /// Longest common leading run of segments. Example with '/': "/a/b/x.txt" and "/a/b/y.txt"
        /// split into ["/","a","b",...]; levels 0 to 2 match and build "/a/b", level 3 differs, so
        /// "/a/b" is returned.
        /// </summary>
        public static string GetRootFolderFromFileList(
            IList fileNames, char separator)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            // A single entry is returned unchanged, even if it names a file.
            if (fileNames.Count == 1)
                return fileNames[0] as string;

            int maxLevel = 0;
            int currentLevel = 0;

            ArrayList fileNamesList = GetListFromPaths(
                fileNames, separator, ref maxLevel);

            string result = string.Empty;
            // Only neighbouring entries are compared, which is enough because equality is
            // transitive: if each adjacent pair matches at a level, all entries do.
            while (currentLevel < maxLevel)
            {
                for (int counter = 0; counter < fileNamesList.Count - 1; counter++)
                {
                    string[] pathArray = (string[])fileNamesList[counter];
                    string[] nextPathArray = (string[])fileNamesList[counter + 1];

                    // One path ran out of segments, so the prefix so far is the answer.
                    if ((currentLevel >= pathArray.Length)
                        || (currentLevel >= nextPathArray.Length))
                        return FixWindowsRootVolumePath.Fix(result);

                    if (!IsSameCleanPath(
                            pathArray[currentLevel], nextPathArray[currentLevel]))
                        return FixWindowsRootVolumePath.Fix(result);
                }

                // A separator is added between segments unless result already ends in one, which
                // happens after the leading "/" segment.
                if (result != string.Empty)
                {
                    if (result[result.Length - 1] != separator)
                        result += separator;
                }
                // Windows example: "c:\a\x" and "c:\b\y" agree only on "c:", and Fix then returns
                // "c:\".
                result += ((string[])fileNamesList[0])[currentLevel];

                currentLevel++;
            }

            return FixWindowsRootVolumePath.Fix(result);
        }

        /// <summary>
        /// Splits each path into segments and records the largest segment count in maxLevel, which
        /// bounds the loop in GetRootFolderFromFileList.
        /// </summary>
        static ArrayList GetListFromPaths(
            IList paths, char dirSepChar, ref int maxLevel)
        {
            ArrayList array = new ArrayList();

            foreach (string path in paths)
            {
                string fixPath = path;

                // "/a/b" split on '/' gives an empty first segment. Prefixing text and then
                // overwriting segment 0 with "/" makes the root a real segment: ["/","a","b"].
                if (dirSepChar == '/')
                {
                    fixPath = "INITIAL" + path;
                }

                string[] pathsArray = fixPath.Split(dirSepChar);
                
                   if (dirSepChar == '/')
                {
                    pathsArray[0] = "/";
                }
                
                
                if (pathsArray.Length > maxLevel)
                    maxLevel = pathsArray.Length;

                array.Add(pathsArray);
            }

            return array;
        }

        /// <summary>
        /// A path is not its own parent. Appending the separator keeps "/ab" from counting as a
        /// child of "/a".
        /// </summary>
        public static bool IsParentOf(string parent, string path)
        {
            if (IsSamePath(parent, path))
                return false;

            string parentWithSlash = GetPathWithSlash(parent);

            // Passing null as the culture makes StartsWith use the current culture, ignoring case
            // only when the file system does.
            return path.StartsWith(parentWithSlash, IsCaseInsensitiveFs(), null);
        }

        /// <summary>
        /// Same prefix test as IsParentOf, but a path counts as contained in itself.
        /// </summary>
        public static bool IsContainedOn(string path, string basePath)
        {
            if (IsSamePath(path, basePath))
                return true;

            string basePathWithSlash = GetPathWithSlash(basePath);

            return path.StartsWith(basePathWithSlash, IsCaseInsensitiveFs(), null);
        }

        public static string GetPathWithSlash(string path)
        {
            char separator = GetDirectorySeparatorChar(path);

            return GetPathWithSlash(path, separator);
        }

        public static string GetPathWithSlash(string path, char separator)
        {
            string result = path;

            if (!EndsWithSeparator(path, separator))
                result += separator;

            return result;
        }

        /// <summary>
        /// Backslash wins when present, then '/', else the platform default.
        /// WorkspacePath.GetDirectorySeparator prefers '/' instead.
        /// </summary>
        public static char GetDirectorySeparatorChar(string path)
        {
            if (path == null)
                return Path.DirectorySeparatorChar;

             if (path.IndexOf('\\') >= 0)
                return '\\';

             if (path.IndexOf('/') >= 0)
               return '/';

            return Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Maps each WorkspaceInfo to an ArrayList of the given paths inside its ClientPath. A path
        /// under nested workspaces is added to each of them. Workspaces with no matching paths get
        /// no entry, and null or empty paths are skipped.
        /// </summary>
        public static Hashtable GroupByWorkspaceInfo(
            IList paths, WorkspaceInfo[] wkInfos)
        {
            Hashtable result = new Hashtable();

            if (paths == null || wkInfos == null)
                return result;

            foreach (WorkspaceInfo wkInfo in wkInfos)
            {
                if (wkInfo == null)
                    continue;

                foreach (string path in paths)
                {
                    if (path == null || path == string.Empty)
                        continue;

                    if (!IsContainedOn(path, wkInfo.ClientPath))
                        continue;

                    ArrayList wkPaths = (ArrayList)result[wkInfo];

                    if (wkPaths == null)
                    {
                        wkPaths = new ArrayList();
                        result.Add(wkInfo, wkPaths);
                    }

                    wkPaths.Add(path);
                }
            }

            return result;
        }

        /// <summary>
        /// Ordinal ignore-case on Windows, invariant culture ignoring case on other
        /// case-insensitive systems, and case-sensitive invariant culture otherwise.
        /// GetPathMatchSorter and GetPathComparison follow the same three cases.
        /// </summary>
        public static IEqualityComparer<string> GetPathComparer()
        {
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparer.OrdinalIgnoreCase;

                return StringComparer.InvariantCultureIgnoreCase;
            }

            return StringComparer.InvariantCulture;
        }

        public static IComparer<string> GetPathMatchSorter()
        {
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparer.OrdinalIgnoreCase;

                return StringComparer.InvariantCultureIgnoreCase;
            }

            return StringComparer.InvariantCulture;
        }

        /// <summary>
        /// Unlike GetPathComparer, this never uses ordinal comparison, even on Windows.
        /// </summary>
        public static StringComparer GetPathSorter()
        {
            if (IsCaseInsensitiveFs())
                return StringComparer.InvariantCultureIgnoreCase;

            return StringComparer.InvariantCulture;
        }

        public static StringComparison GetPathComparison()
        {
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparison.OrdinalIgnoreCase;

                return StringComparison.InvariantCultureIgnoreCase;
            }

            return StringComparison.InvariantCulture;
        }

        /// <summary>
        /// Matches "c:" or "c:\". The path needs at least two characters because path[1] is read
        /// directly.
        /// </summary>
        public static bool IsWindowsRootVolume(string path)
        {
            return path.Length < 4 && path[1] == ':';
        }

        public static string GetExtensionCmPath(string path)
        {
            // The extension is taken from the last segment only, so in "/v1.2/readme" the dot in
            // the folder name is not used and the result is empty.
            int index = path.LastIndexOf("/") + 1;

            string itemName = path.Substring(index);

            return GetExtension(itemName);
        }

        /// <summary>
        /// Includes the dot and looks only after the last one: "a.tar.gz" gives ".gz".
        /// </summary>
        public static string GetExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;

            int index = path.LastIndexOf(".");

            if (index == -1) return string.Empty;

            return path.Substring(index);
        }

        /// <summary>
        /// Drops every path that has an ancestor in the same array, e.g. {"/a","/a/b","/c"} gives
        /// {"/a","/c"}. Exact duplicates are both kept, because IsParentOf is false for equal
        /// paths. The cost is quadratic in the array length.
        /// </summary>
        public static string[] FilterPathsForRecursiveOperation(string[] paths)
        {
            List<string> result = new List<string>();

            foreach (string path in paths)
            {
                bool bSkip = false;
                foreach (string parent in paths)
                {
                    if (IsParentOf(parent, path))
                    {
                        bSkip = true;
                        break;
                    }
                }

                if (!bSkip)
                    result.Add(path);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns "/" for the root itself and an empty string for paths outside it.
        /// </summary>
        public static string GetRelativePath(string root, string fullPath)
        {
            if (IsSamePath(root, fullPath))
                return "/";

            if (!IsParentOf(root, fullPath))
                return string.Empty;

            // Keeps the separator after root: root "/a" and "/a/b/c" give "/b/c".
            return fullPath.Substring(root.Length);
        }

        /// <summary>
        /// True when path's segments equal the last segments of candidate: "/x/y/a/b" matches
        /// "a/b". Each string picks its own separator and empty segments are dropped, so "c:\x\a\b"
        /// also matches "a/b".
        /// </summary>
        public static bool DoPathTailsMatch(string candidate, string path)
        {
            string[] candidateTokens = candidate.Split(
                new char[] { GetDirectorySeparatorChar(candidate) },
                StringSplitOptions.RemoveEmptyEntries );

            string[] patternTokens = path.Split(
                new char[] { GetDirectorySeparatorChar(path) },
                StringSplitOptions.RemoveEmptyEntries);

            if (patternTokens.Length < 1)
                return false;

            if (candidateTokens.Length < patternTokens.Length)
                return false;

            IEqualityComparer<string> pathComparer = GetPathComparer();

            for (int i = 0; i < patternTokens.Length; i++)
            {
                if (!pathComparer.Equals(
                        candidateTokens[candidateTokens.Length - i - 1],
                        patternTokens[patternTokens.Length - i - 1]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Segment-by-segment equality that ignores repeated, leading and trailing separators, so
        /// "/a//b/" matches "a\b".
        /// </summary>
        public static bool DoPathsMatch(string pathA, string pathB)
        {
            string[] tokensA = pathA.Split(
                new char[] { GetDirectorySeparatorChar(pathA) },
                StringSplitOptions.RemoveEmptyEntries);

            string[] tokensB = pathB.Split(
                new char[] { GetDirectorySeparatorChar(pathB) },
                StringSplitOptions.RemoveEmptyEntries);

            if (tokensA.Length != tokensB.Length)
                return false;

            IEqualityComparer<string> pathComparer = GetPathComparer();

            for (int i = 0; i < tokensB.Length; i++)
            {
                if (!pathComparer.Equals(tokensA[i], tokensB[i]))
                    return false;
            }

            return true;
        }

        // "This module assumes that /foo and /FOO are the same."
        // - this is from DefaultPlatformSpecificsService.cs (see rest of comment there)
        // as macOS is configured to behave like a case insensitive file system
        // but it could be case sensitive see
        // https://developer.apple.com/library/archive/documentation/FileManagement/Conceptual/APFS_Guide/FAQ/FAQ.html#/apple_ref/doc/uid/TP40040305-CH13-SW4
        static bool IsMacCaseSensitiveFs()
        {
            // Constant result, which makes IsCaseInsensitiveFs treat macOS as case-sensitive.
            return true;
        }

        /// <summary>
        /// Cached answer, read only after mIsCaseInsensitiveFsInitialized is set.
        /// </summary>
        static bool mIsCaseInsensitiveFs = true;
        static bool mIsCaseInsensitiveFsInitialized = false;
    }
}

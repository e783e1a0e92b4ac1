/*
 * Converts between local workspace paths, which use either separator, and repository paths, which
 * always use '/' and start at "/". Local-to-repository conversion checks containment with
 * PathHelper and cuts off the workspace root. Repository-to-local conversion swaps separators,
 * drops the leading "/" and joins the rest to the workspace root. Other helpers handle mount-point
 * prefixes for repository paths, trim trailing separators while keeping roots, and split or join
 * path segments.
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class WorkspacePath
    {
        /// <summary>
        /// Normalizes to the repository form: "foo\bar" becomes "/foo/bar" and an empty string
        /// becomes "/".
        /// </summary>
        public static string ToCMFormat(string path)
        {
            string cmPath = path.Replace('\\', '/');

            if (cmPath.Length > 0)
            {
                if (cmPath[0] != '/')
                    cmPath = "/" + cmPath;
            }
            else
                cmPath = "/";

            return cmPath;
        }

        /// <summary>
        /// "c:\wk\src\a.c" under "c:\wk" gives "/src/a.c", and the workspace root itself gives "/".
        /// Paths outside the workspace raise CmException with key "ITEMPATH_NOT_IN_WK".
        /// </summary>
        public static string ClientToCM(string path, string wksPath)
        {
            if (PathHelper.IsContainedOn(path, wksPath))
            {
                return ToCMFormat(path.Substring(wksPath.Length));
            }

            throw new CmException(
                "ITEMPATH_NOT_IN_WK",
                new object[] { path });
        }

        /// <summary>
        /// Strips a mount prefix: mount "/lib" turns "/lib/x" into "/x" and "/lib" into "/". Paths
        /// outside the mount, or any path when the mount is empty or "/", are returned unchanged.
        /// </summary>
        public static string ExtractRepositoryMountPath(
            string cmMountPath, string cmPath)
        {
            if (cmMountPath == null || cmMountPath == string.Empty || cmMountPath == "/")
            {
                return cmPath;
            }

            if (InCmPath(cmPath, cmMountPath))
            {
                return ToCMFormat(cmPath.Substring(cmMountPath.Length));
            }

            return cmPath;
        }

        /// <summary>
        /// Inverse of ExtractRepositoryMountPath: "/lib" and "/x" give "/lib/x", and a sub path of
        /// "/" gives the mount itself. Replacing "//" covers a mount that ends in a slash.
        /// </summary>
        public static string ComposeMountPath(string cmMountPath, string cmSubPath)
        {
            if (cmMountPath == null ||
                cmMountPath == string.Empty || cmMountPath == "/")
            {
                return cmSubPath;
            }

            if (cmSubPath == "/")
            {
                return cmMountPath;
            }

            return (cmMountPath + cmSubPath).Replace("//", "/");
        }

        /// <summary>
        /// The repository root contains every path. Other bases use PathHelper's prefix test.
        /// </summary>
        public static bool InCmPath(string cmpath, string cmbasePath)
        {
            if (cmbasePath == "/".ToString())
                return true;

            return PathHelper.IsContainedOn(cmpath, cmbasePath);
        }

        /// <summary>
        /// Returns the last segment, ignoring one trailing slash: "/a/b/" gives "b". A string
        /// without '/' is returned whole.
        /// </summary>
        public static string GetDirectoryName(string cmPath)
        {
            if (cmPath == string.Empty)
                return cmPath;

            if (cmPath == "/")
                return cmPath;

            string cmPathWithoutEndSlash = cmPath;

            char cmlastChar = cmPath[cmPath.Length - 1];

            if (cmlastChar == '/')
            {
                cmPathWithoutEndSlash = cmPath.Substring(0, cmPath.Length - 1);
            }

            int icmindex = cmPathWithoutEndSlash.LastIndexOf('/');

            return cmPathWithoutEndSlash.Substring(
                icmindex + 1, cmPathWithoutEndSlash.Length - icmindex - 1);
        }

        public static string GetParentDirectory(string cmPath)
        {
            return GetParentDirectory(cmPath, '/');
        }

        public static string GetParentDirectory(
            string path, char directorySeparator)
        {
            return WorkspaceRevisionPath.GetParentDirectory(path, directorySeparator);
        }

        public static string GetName(string cmBasePath, string cmPath)
        {
            return GetName(cmBasePath, cmPath, '/');
        }

        /// <summary>
        /// Last segment after '/'. Strings with no slash or ending in a slash give an empty string.
        /// </summary>
        public static string GetItemName(string cmPath)
        {
            int index = cmPath.LastIndexOf('/');

            if (index == -1 || index + 1 == cmPath.Length)
                return string.Empty;

            return cmPath.Substring(index + 1);
        }

        public static string GetName(
            string parentPath, string fullPath, char directorySeparator)
        {
            return WorkspaceRevisionPath.GetName(
                parentPath, fullPath, directorySeparator);
        }

        public static string GetCleanWorkspacePath(string path)
        {
            string separator = GetDirectorySeparator(path).ToString();

            return GetCleanWorkspacePath(path, separator);
        }

        /// <summary>
        /// Removes one trailing separator but keeps roots. With "\\" the path must be longer than 3
        /// characters, so "c:\" stays. With '/' only "/" itself is kept. separator must be
        /// non-empty, since separator[0] is read.
        /// </summary>
        public static string GetCleanWorkspacePath(string path, string separator)
        {
            bool bIsWindowsPath = (separator == "\\");

            // normal windows path = c:\ and over 3 chars length = remove last "\"
            // server path = / and over 1 chars length = remove last "/"				

            bool bIsServerPath = (!bIsWindowsPath && path != separator);
            bool bIsWindowsRootPath = (bIsWindowsPath && path.Length > 3);

            if ((bIsServerPath || bIsWindowsRootPath)
                && PathHelper.EndsWithSeparator(path, separator[0]))
            {
                return path.Substring(0, path.Length - 1);
            }
            return path;
        }

        public static string GetWorkspaceItemDirectory(
            string itemPath, string workspaceClientPath)
        {
            return GetWorkspaceItemDirectory(
                itemPath, workspaceClientPath, out string itemName);
        }

        /// <summary>
        /// Splits a local path into folder and name: "c:\wk\src\a.c" gives "c:\wk\src" and "a.c",
        /// and "c:\a.c" gives "c:\" because the cleanup keeps drive roots. The workspace root
        /// returns itself with an empty name, and a path with no separator returns null for both.
        /// </summary>
        public static string GetWorkspaceItemDirectory(
            string itemPath, string workspaceClientPath,
            out string itemName)
        {
            itemPath = GetCleanWorkspacePath(itemPath);

            if (PathHelper.IsSamePath(itemPath, workspaceClientPath))
            {
                itemName = "";
                return itemPath;
            }

            if (itemPath.Length > 0)
            {
                int itemIndex = itemPath.LastIndexOf(
                    GetDirectorySeparator(itemPath));
                if (itemIndex > -1)
                {
                    string dir = itemPath.Substring(0, itemIndex + 1);

                    dir = GetCleanWorkspacePath(dir);

                    itemName = itemPath.Substring(itemIndex + 1);

                    return dir;
                }
            }

            itemName = null;
            return null;
        }

        public static string CmPathFromWorkspacePath(
            string localWkPath, string workspacePath)
        {
            return ClientToCM(localWkPath, workspacePath);
        }

        /// <summary>
        /// path2 is expected without a leading slash: "/x" and "a" give "/x/a", and "/" and "a"
        /// give "/a".
        /// </summary>
        public static string CombineCmPath(string path1, string path2)
        {
            if (path1 != "/")
            {
                return path1 + "/" + path2;
            }

            return path1 + path2;
        }

        /// <summary>
        /// Any '/' makes the path '/'-separated; otherwise backslash is assumed, even for a plain
        /// name.
        /// </summary>
        public static char GetDirectorySeparator(string path)
        {
            if (path.IndexOf('/') > -1)
                return '/';

            return '\\';
        }

        public static bool IsServerPath(string path)
        {
            return GetDirectorySeparator(path) == '/';
        }

        public static string ConcatWorkspacePath(string dir, string name)
        {
            char dirSep = GetDirectorySeparator(dir);

            return ConcatWorkspacePath(dir, name, dirSep);
        }

        /// <summary>
        /// Avoids a doubled separator when dir already ends in one. dir must be non-empty, because
        /// its last character is read.
        /// </summary>
        public static string ConcatWorkspacePath(string dir, string name, char dirSep)
        {
            if (dir[dir.Length - 1] == dirSep)
            {
                return dir + name;
            }

            return dir + dirSep.ToString() + name; //concat dirsep + name
        }

        /// <summary>
        /// wkpath is only checked for being non-empty. The result is the repository path without
        /// its leading '/', with separators replaced: "/src/a.c" with '\\' gives "src\a.c", and "/"
        /// gives ".".
        /// </summary>
        public static string GetWorkspaceRelativePathFromCmPath(
            string wkpath, string cmpath, char dirSep)
        {
            if ((cmpath == null || cmpath == string.Empty)
                || (wkpath == null || wkpath == string.Empty))
            {
                return null;
            }

            if (cmpath == "/")
            {
                return ".";
            }

            string wkRelPath;

            if (dirSep == '/')
            {
                wkRelPath = cmpath;
            }
            else
            {
                wkRelPath = cmpath.Replace('/', dirSep);
            }

            wkRelPath = wkRelPath.Substring(1);
            return wkRelPath;
        }

        /// <summary>
        /// Joins the relative form to the workspace root: "c:\wk" and "/src/a.c" give
        /// "c:\wk\src\a.c", and "/" gives the root itself.
        /// </summary>
        public static string GetWorkspacePathFromCmPath(
            string wkpath, string cmpath, char dirSep)
        {
            string wkRelPath =
                GetWorkspaceRelativePathFromCmPath(wkpath, cmpath, dirSep);

            if (wkRelPath == null)
                return null;

            if (wkRelPath == ".")
            {
                return wkpath;
            }

            return ConcatWorkspacePath(wkpath, wkRelPath, dirSep);
        }

        public static string GetWorkspaceRelativePathFromCurrentLocation(string path)
        {
            string currentDir = CurrentDirectory.Get();

            return RelativePathMaker.MakeRelative(
                currentDir, path, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Rebases wkRevPath from srcWkPath onto dstWkPath. With "/w1", "/w2" and "/w1/src/a.c",
        /// the folder "/w1/src" becomes "src" and then "/w2/src", giving "/w2/src/a.c". An empty
        /// destination leaves the path unchanged.
        /// </summary>
        public static string MoveWorkspacePath(
            string srcWkPath, string dstWkPath, string wkRevPath)
        {
            if (dstWkPath == null || dstWkPath == string.Empty)
                return wkRevPath;

            char srcDirSep = GetDirectorySeparator(srcWkPath);
            char dstDirSep = GetDirectorySeparator(dstWkPath);
            string clientPathDir = Path.GetDirectoryName(wkRevPath);
            string clientPathFileName = Path.GetFileName(wkRevPath);

            // Separators are swapped before cutting off srcWkPath by length, so the cut assumes
            // srcWkPath is a prefix of the folder.
            if (srcDirSep != dstDirSep)
                clientPathDir = clientPathDir.Replace(srcDirSep, dstDirSep);

            clientPathDir = clientPathDir.Substring(srcWkPath.Length);
            // When the file sits directly in the source root the folder part is empty, and
            // ConcatWorkspacePath then yields the destination root with a trailing separator.
            if (clientPathDir.Length > 0 && clientPathDir[0] == dstDirSep)
                clientPathDir = clientPathDir.Substring(1);

            clientPathDir = WorkspacePath.ConcatWorkspacePath(
                dstWkPath, clientPathDir, dstDirSep);

            return WorkspacePath.ConcatWorkspacePath(
                clientPathDir, clientPathFileName);
        }

        /// <summary>
        /// Returns "." for the root itself. Otherwise the root gets the path's separator appended
        /// before the containment check, so "c:\wk" and "c:\wk\src\a.c" give "src\a.c". Paths
        /// outside the workspace throw "ITEMPATH_NOT_IN_WK".
        /// </summary>
        public static string GetWorkspaceRelativePath(string wkPath, string path)
        {
            if (PathHelper.IsSamePath(wkPath, path))
                return ".";

            char dirSep = GetDirectorySeparator(path);

            if (wkPath[wkPath.Length - 1] != dirSep)
                wkPath += dirSep;

            if (!PathHelper.IsContainedOn(path, wkPath))
                throw new CmException("ITEMPATH_NOT_IN_WK", new object[] { path });

            return path.Substring(wkPath.Length);
        }
    }
}

/*
 * Resolves the case-insensitive "${builtIn}" prefix in plug command paths, either into a builtin
 * folder under a devops path or into the server folder.
 */
using System;
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class BuiltInVar
    {
        public static string Replace(string devopsPath, string path)
        {
            if (!IsBuiltInPath(path))
                return path;

            // Plain concatenation keeps the remainder's own separator, so "${builtIn}\bot\run.exe"
            // with "C:\devops" gives "C:\devops\builtin\bot\run.exe".
            return GetBuiltInDirPath(devopsPath) +
                path.Substring(BUILTIN_PATH.Length);
        }

        public static string GetBuiltInExecPath(string devopsPath, string path)
        {
            if (IsBuiltInPath(path))
                return Path.Combine(ServerPath.Get(), Path.GetFileName(path));

            return Replace(devopsPath, path);
        }

        internal static bool IsBuiltInPath(string path)
        {
            return path.StartsWith(BUILTIN_PATH, StringComparison.OrdinalIgnoreCase);
        }

        static string GetBuiltInDirPath(string devopsPath)
        {
            return Path.Combine(devopsPath, "builtin");
        }

        const string BUILTIN_PATH = "${builtIn}";
    }
}

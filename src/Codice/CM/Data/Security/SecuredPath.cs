/*
 * Decides whether a secured path rule covers a given path: absolute rules match the path itself
 * and, unless they end in '$', everything below it, while relative rules match any path that
 * contains them.
 */
using Codice.CM.Common;

namespace Codice.CM.Data.Security
{
    public class SecuredPath
    {
        public SecuredPath(SecuredPathInfo securedPathInfo)
        {
            mPath = securedPathInfo.Path;

            // A trailing '$' marks an exact-only rule and is stripped, so "/src$" matches only
            // "/src". The path must be non-empty for this index to be valid.
            mbExactOnly = mPath[mPath.Length - 1] == PATH_TERMINATOR;

            if (mbExactOnly)
                mPath = mPath.Substring(0, mPath.Length - 1);

            mPathEndedInSlash = mPath;

            // The slash-ended prefix keeps "/src" from matching "/srcold": only "/src" itself and
            // "/src/..." qualify.
            if (mPath[mPath.Length - 1] != '/')
                mPathEndedInSlash = mPath + "/";

            mbRelativePath = !mPath.StartsWith("/");
        }

        public bool AppliesToPath(bool bIgnoreCase, string path)
        {
            if (mbRelativePath)
                return AppliesToPathRelative(bIgnoreCase, path);

            return AppliesToPathAbsolute(bIgnoreCase, path);
        }

        bool AppliesToPathAbsolute(bool bIgnoreCase, string path)
        {
            var comparison = bIgnoreCase ?
                System.StringComparison.OrdinalIgnoreCase :
                System.StringComparison.Ordinal;

            if (string.Compare(mPath, path, comparison) == 0)
                return true;

            if (mbExactOnly)
                return false;

            return path.StartsWith(mPathEndedInSlash, comparison);
        }

        bool AppliesToPathRelative(bool bIgnoreCase, string path)
        {
            var comparison = bIgnoreCase ?
                System.StringComparison.OrdinalIgnoreCase :
                System.StringComparison.Ordinal;

            // This is a plain substring test, so the relative rule "bin" matches "/a/bin/x" and
            // also "/cabinet".
            return path.IndexOf(mPath, comparison) != -1;
        }

        string mPath;
        string mPathEndedInSlash;
        bool mbRelativePath;
        bool mbExactOnly;

        const char PATH_TERMINATOR = '$';
    }
}

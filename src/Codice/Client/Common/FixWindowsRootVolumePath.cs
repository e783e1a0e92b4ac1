/*
 * On Windows, a path ending in a colon gets the directory separator appended, so "c:" becomes
 * "c:\".
 */
using System.IO;

using Codice.Utils;

namespace Codice.Client.Common
{
    internal static class FixWindowsRootVolumePath
    {
        public static string Fix(string path)
        {
            if (PlatformIdentifier.IsWindows() && PathHelper.EndsWithSeparator(path, ':'))
                path += Path.DirectorySeparatorChar;

            return path;
        }
    }
}

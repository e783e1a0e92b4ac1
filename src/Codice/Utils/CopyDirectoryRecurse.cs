/*
 * Copies a directory tree: the subdirectory structure is recreated first, then every file is
 * copied, overwriting files already at the destination.
 */
using System.IO;

namespace Codice.Utils
{
    public static class CopyDirectoryRecurse
    {
        public static void Copy(string srcDirPath, string dstDirPath)
        {
            // Both roots get a trailing separator so that Replace maps whole path prefixes: "/a/b"
            // to "/c" turns "/a/b/x/y.txt" into "/c/x/y.txt".
            if (!EndsWith(srcDirPath, System.IO.Path.DirectorySeparatorChar))
            {
                srcDirPath += System.IO.Path.DirectorySeparatorChar;
            }

            if (!EndsWith(dstDirPath, System.IO.Path.DirectorySeparatorChar))
            {
                dstDirPath += System.IO.Path.DirectorySeparatorChar;
            }

            //Now Create all of the directories
            foreach (string dirPath in System.IO.Directory.GetDirectories(
                srcDirPath, "*", System.IO.SearchOption.AllDirectories))
            {
                // Directories are created before files are copied, so each file's target folder
                // already exists.
                System.IO.Directory.CreateDirectory(dirPath.Replace(
                    srcDirPath, dstDirPath));
            }

            // Copy all the files &Replaces any files with the same name
            foreach (string newPath in System.IO.Directory.GetFiles(
                srcDirPath, "*", System.IO.SearchOption.AllDirectories))
            {
                System.IO.File.Copy(newPath, newPath.Replace(srcDirPath, dstDirPath), true);
            }
        }

        static bool EndsWith(string str, char c)
        {
            return str.EndsWith(c);
        }
    }
}

/*
 * Lists the entries of one directory, one FsNode per entry returned by
 * DirectoryInfo.EnumerateFileSystemInfos, with BuildNode turning each entry's attributes into the
 * node fields. The directory is read once per call and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// Reads the entries of a directory through System.IO. A directory that does not exist gives
    /// null; Protection holds the Unix mode bits (0 on Windows).
    /// </summary>
    public class DefaultFsNodeReader : FsReader.IFsNodeReader
    {
        public static FsReader.IFsNodeReader GetDefaultReader()
        {
            return new DefaultFsNodeReader();
        }

        public IList<FsNode> GetDirectoryChildren(string directory)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(directory);

            if (!dirInfo.Exists)
                return null;

            List<FsNode> result = new List<FsNode>();

            foreach (FileSystemInfo entry in dirInfo.EnumerateFileSystemInfos())
                result.Add(BuildNode(entry));

            return result;
        }

        static FsNode BuildNode(FileSystemInfo entry)
        {
            // Only non-directories are cast to FileInfo for Length, because a DirectoryInfo has no
            // size; directories get size 0.
            bool bIsDir = (entry.Attributes & FileAttributes.Directory) != 0;

            // ReadOnly comes from the attribute flags, and an entry counts as a link whenever it
            // has a LinkTarget.
            return new FsNode(
                (entry.Attributes & FileAttributes.ReadOnly) != 0,
                bIsDir,
                entry.LastWriteTimeUtc,
                entry.Name,
                bIsDir ? 0 : ((FileInfo)entry).Length,
                OperatingSystem.IsWindows() ? 0 : (int)entry.UnixFileMode,
                entry.LinkTarget != null);
        }
    }
}

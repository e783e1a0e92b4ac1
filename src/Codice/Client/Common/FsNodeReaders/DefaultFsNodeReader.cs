using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// The directory reader of the platform: lists a directory's entries through the runtime's
    /// file-system calls. Protection holds the Unix mode bits (0 on Windows).
    /// </summary>
    public class DefaultFsNodeReader : FsReader.IFsNodeReader
    {
        public static FsReader.IFsNodeReader GetDefaultReader()
        {
            return mReader;
        }

        /// <summary>
        /// A missing directory gives null.
        /// </summary>
        public IList<FsNode> GetDirectoryChildren(string directory)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(directory);
            if (!dirInfo.Exists)
                return null;

            List<FsNode> result = new List<FsNode>();
            foreach (FileSystemInfo entry in dirInfo.EnumerateFileSystemInfos())
            {
                bool bIsDir = (entry.Attributes & FileAttributes.Directory) != 0;

                result.Add(new FsNode(
                    (entry.Attributes & FileAttributes.ReadOnly) != 0,
                    bIsDir,
                    entry.LastWriteTimeUtc,
                    entry.Name,
                    bIsDir ? 0 : ((FileInfo)entry).Length,
                    OperatingSystem.IsWindows() ? 0 : (int)entry.UnixFileMode,
                    entry.LinkTarget != null));
            }

            return result;
        }

        static readonly DefaultFsNodeReader mReader = new DefaultFsNodeReader();
    }
}

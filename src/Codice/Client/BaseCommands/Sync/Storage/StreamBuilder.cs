/*
 * Builds file streams with fixed sharing modes for the sync storage files.
 */
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class StreamBuilder
    {
        internal static StreamReader BuildStreamReader(string path)
        {
            return new StreamReader(BuildReadFileStream(path));
        }

        internal static StreamWriter BuildAppendedStreamWriter(string path)
        {
            return new StreamWriter(BuildWritingFileStream(
                path, FileMode.Append));
        }

        internal static StreamWriter BuildOverwrittenStreamWriter(string path)
        {
            return new StreamWriter(BuildWritingFileStream(
                path, FileMode.Create));
        }

        internal static FileStream BuildReadFileStream(string path)
        {
            // Readers let others read, write and delete the file meanwhile, so reading a lock
            // message does not block its holder from deleting it.
            return new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        internal static FileStream BuildWritingFileStream(
            string path, FileMode mode)
        {
            // Writers share only Read, so a second writer fails while readers go on; Create
            // truncates the file and Append adds to its end.
            return new FileStream(path, mode, FileAccess.Write, FileShare.Read);
        }
    }
}

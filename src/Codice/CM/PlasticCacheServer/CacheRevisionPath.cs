/*
 * Maps a revision id and segment to the cache file path repFolder/XX/HEX-segment, where HEX is the
 * id in upper-case hexadecimal and XX its first two characters, and parses ids back from such
 * names. Example: revId 4096 with segment 3 gives folder "10" and file "1000-3"; revId 5 with
 * segment 0 gives "05-0" in folder "05". Only the write path creates the two-character folder.
 */
using System;
using System.Globalization;
using System.IO;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRevisionPath
    {
        internal static string GetFullPathToRead(
            string repFolder,
            long revId,
            UInt64 segment)
        {
            return GetFullPath(repFolder, revId, segment, false);
        }

        public static string GetFullPathToWrite(
            string repFolder,
            long revId,
            UInt64 segment)
        {
            return GetFullPath(repFolder, revId, segment, true);
        }

        internal static string GetRevisionHexId(long revId)
        {
            return revId.ToString("X2", CultureInfo.InvariantCulture);
        }

        internal static string GetFolderName(string revHexId)
        {
            return revHexId.Substring(0, 2);
        }

        internal static string GetFolderPath(string repFolder, string revFolderName)
        {
            return Path.Combine(repFolder, revFolderName);
        }
        
        /// <summary>
        /// The file name must contain '-', otherwise Substring receives -1 and throws; "1000-3"
        /// yields "1000".
        /// </summary>
        internal static string GetRevisionHexIdFromPath(string revPath)
        {
            string revFileName = Path.GetFileName(revPath);
            return revFileName.Substring(0, revFileName.IndexOf('-'));
        }

        /// <summary>
        /// The prefix is parsed as hexadecimal, so "1000-3" gives 4096.
        /// </summary>
        internal static long GetRevisionIdFromPath(string revPath)
        {
            string revHexId = GetRevisionHexIdFromPath(revPath);

            return long.Parse(
               revHexId, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        static string GetFileName(string revHexId, UInt64 segment)
        {
            return revHexId + "-" + segment;
        }

        static string GetFullPath(
            string repFolder,
            long revId,
            UInt64 segment,
            bool bEnsureRevisionFolderExists)
        {
            string revHexId = GetRevisionHexId(revId);
            string revFolder = GetFolderPath(repFolder, GetFolderName(revHexId));

            if (bEnsureRevisionFolderExists)
                if (!Directory.Exists(revFolder))
                    Directory.CreateDirectory(revFolder);

            return Path.Combine(revFolder, GetFileName(revHexId, segment));
        }
    }
}

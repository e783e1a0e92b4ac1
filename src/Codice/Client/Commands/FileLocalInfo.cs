/*
 * Holds a file's size, UTC timestamp and hash, and copies one such record field by field.
 */
using System;

namespace Codice.Client.Commands
{
    public class FileLocalInfo
    {
        /// <summary>
        /// Stays -1 until a size is assigned.
        /// </summary>
        public long Size = -1;
        public DateTime UtcTimestamp;
        public string Hash;
    };

    public static class FileLocalInfoCloner
    {
        public static FileLocalInfo Clone(FileLocalInfo localInfo)
        {
            // A null input gives null, not an empty record.
            if (localInfo == null)
            {
                return null;
            }

            FileLocalInfo result = new FileLocalInfo();

            result.Hash = localInfo.Hash;
            result.Size = localInfo.Size;
            result.UtcTimestamp = localInfo.UtcTimestamp;
            return result;
        }
    }
}

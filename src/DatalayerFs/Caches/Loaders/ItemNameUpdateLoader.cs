/*
 * Brings the item name caches up to date step by step. Each time the file's write time changes, it
 * reads every string added since the last position it reached. Each name is stored both ways with
 * the byte position where it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    public class ItemNameUpdateLoader : ThreadSafeBidirectionalCache<string, uint>.ILoader
    {
        public ItemNameUpdateLoader(LockedStorageFile itemNameFile)
        {
            mItemNameFile = itemNameFile;
        }

        bool ThreadSafeBidirectionalCache<string, uint>.ILoader.UpdateContentIfNeeded(
            Dictionary<string, uint> directCache,
            Dictionary<uint, string> reverseCache)
        {
            // The first call always reads, because the last read time starts at DateTime.MinValue
            // and reading starts just past the 10-byte header.
            bool updateIsNeeded = mItemNameFile.GetLastWriteUtcTime() > mLastReadTime;

            if (!updateIsNeeded)
                return false;

            long fileLength;
            PlasticBinaryReader reader = mItemNameFile.AcquireBinaryReader(out fileLength);
            try
            {
                reader.Seek(mLastReadOffset, SeekOrigin.Begin);

                while (reader.Position < fileLength)
                {
                    // Taken before ReadString moves the position, so it is where this name starts.
                    uint offset = (uint)reader.Position;

                    string itemName = reader.ReadString();

                    // Each name adds at most one key to each dictionary, so growing the reverse
                    // one only when the direct one grew keeps their sizes in step.
                    if (ResizeDictionary.ResizeIfFull(directCache))
                        ResizeDictionary.ResizeIfFull(reverseCache);

                    directCache[itemName] = offset;
                    reverseCache[offset] = itemName;
                }

                // Saved only after the loop ends, so if reading throws, the next call starts again
                // from the old position.
                mLastReadOffset = reader.Position;
                mLastReadTime = mItemNameFile.GetLastWriteUtcTime();

                return true;
            }
            finally
            {
                mItemNameFile.ReleaseReader(reader);
            }
        }

        private const long HEADER_SIZE = 10;

        private readonly LockedStorageFile mItemNameFile;

        private DateTime mLastReadTime = DateTime.MinValue;
        private long mLastReadOffset = HEADER_SIZE;
    }
}

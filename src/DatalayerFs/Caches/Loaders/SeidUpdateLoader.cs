/*
 * Keeps a pair of SEID caches current by reading only the rows appended to a seid file since the
 * last read. It remembers the byte offset and the file write time it reached.
 * SetAlreadyReadContent lets the caller give the point already loaded by another reader, so those
 * rows are not added again.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal class SeidUpdateLoader : ThreadSafeBidirectionalCache<int, SEID>.ILoader
    {
        internal SeidUpdateLoader(LockedStorageFile seidFile)
        {
            mSeidFile = seidFile;
        }

        internal void SetAlreadyReadContent(
            long readOffset, DateTime readTime)
        {
            mLastReadOffset = readOffset;
            mLastReadTime = readTime;
        }

        bool ThreadSafeBidirectionalCache<int, SEID>.ILoader.
            UpdateContentIfNeeded(
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            // The file is skipped unless its write time is newer than the last read; false tells
            // the caller nothing was loaded.
            if (mSeidFile.GetLastWriteUtcTime() <= mLastReadTime)
                return false;

            long totalLength;

            Codice.CM.Common.Serialization.PlasticBinaryReader reader =
                mSeidFile.AcquireBinaryReader(out totalLength);

            try
            {
                // Continues from where the previous read stopped, so only appended rows are read.
                reader.Seek(mLastReadOffset, System.IO.SeekOrigin.Begin);

                while (reader.Position < totalLength)
                {
                    SeidRow seidRow = new SeidRow();
                    SeidReader.ReadRow(ref seidRow, reader);

                    // The reverse dictionary is resized only when the direct one was, keeping the
                    // two dictionaries growing together.
                    if (ResizeDictionary.ResizeIfFull(directCache))
                        ResizeDictionary.ResizeIfFull(reverseCache);

                    FillSeidIdCaches.AddSeid(seidRow, directCache, reverseCache);
                }

                // Saves the end position and write time only after every row has been read, so the
                // next call starts right after the last row.
                mLastReadOffset = reader.Position;
                mLastReadTime = mSeidFile.GetLastWriteUtcTime();
                return true;
            }
            finally
            {
                // The reader is released even if reading a row throws.
                mSeidFile.ReleaseReader(reader);
            }
        }

        readonly LockedStorageFile mSeidFile;
        /// <summary>
        /// MinValue makes the first call read whenever the file has any write time.
        /// </summary>
        DateTime mLastReadTime = DateTime.MinValue;
        /// <summary>
        /// Reading starts at byte 10 unless SetAlreadyReadContent supplies another offset.
        /// </summary>
        long mLastReadOffset = 10;
    }
}

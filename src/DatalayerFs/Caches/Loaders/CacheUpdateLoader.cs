/*
 * Keeps a cache in step with a growing memory-mapped index file by reading only the bytes added
 * since the previous call. When the file's edition time passes the last reset, it clears the cache
 * and reads again from the start. Row decoding is left to an IUpdateCache, which gets the mapped
 * data, a start offset and the file length.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;

namespace DatalayerFs.Caches.Loaders
{
    public class CacheUpdateLoader<T1, T2> : ThreadSafeCache<T1, T2>.ILoader
    {
        public interface IUpdateCache
        {
            unsafe void Update(byte* pData, long startOffset, long length, Dictionary<T1, T2> cache);
        }

        /// <summary>
        /// The file passed in must be a StandardPerfMemoryMappedFile, because both time helpers
        /// cast to it.
        /// </summary>
        public CacheUpdateLoader(
            IMemoryMappedStorageFile contentFile,
            IUpdateCache updateCache)
        {
            mFile = contentFile;
            mUpdateCache = updateCache;
        }

        unsafe bool ThreadSafeCache<T1, T2>.ILoader.UpdateContentIfNeeded(Dictionary<T1, T2> cache)
        {
            // On the first call both stored times are DateTime.MinValue, so any real edition time
            // forces a reset and a full read from offset 10.
            bool resetNeeded = GetLastEditionUtcTimeOnMultiInstance(mFile) > mLastResetTime;

            bool updateIsNeeded = resetNeeded || GetLastWriteUtcTimeOnMultiInstance(mFile) > mLastReadTime;

            if (!updateIsNeeded)
                return false;

            // A plain update goes on from where the last read ended. A reset restarts at the end
            // of the header and clears the cache first, so no old key survives.
            long oldLastReadOffset = mLastReadOffset;
            if (resetNeeded)
            {
                oldLastReadOffset = INDEX_CONTENT_START;
                cache.Clear();
            }

            long fileLength;
            byte* pData = mFile.AcquireReadPointer(out fileLength);
            try
            {
                mUpdateCache.Update(pData, oldLastReadOffset, fileLength, cache);

                // The next call starts at this length, so rows written after the pointer was taken
                // are read then.
                mLastReadOffset = fileLength;
                // The times are stored only if Update returned normally, so a read that throws is
                // tried again on the next call.
                mLastReadTime = GetLastWriteUtcTimeOnMultiInstance(mFile);
                if (resetNeeded)
                {
                    mLastResetTime = GetLastEditionUtcTimeOnMultiInstance(mFile);
                }

                return true;
            }
            finally
            {
                mFile.ReleaseReadPointer();
            }
        }

        private static DateTime GetLastEditionUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
        {
            StandardPerfMemoryMappedFile statsMappedFile = (StandardPerfMemoryMappedFile)file;
            return statsMappedFile.GetLastEditionUtcTimeOnMultiInstance();
        }
            
        private static DateTime GetLastWriteUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
        {
            StandardPerfMemoryMappedFile statsMappedFile = (StandardPerfMemoryMappedFile)file;
            return statsMappedFile.GetLastWriteUtcTimeOnMultiInstance();
        }

        /// <summary>
        /// Equals the 10-byte header that IdOffsetIndexLoader and BlobIndexLoader skip when they
        /// load a whole file.
        /// </summary>
        private const long INDEX_CONTENT_START = 10;

        private readonly IMemoryMappedStorageFile mFile;
        private readonly IUpdateCache mUpdateCache;

        private DateTime mLastReadTime = DateTime.MinValue;
        private DateTime mLastResetTime = DateTime.MinValue;
        private long mLastReadOffset = INDEX_CONTENT_START;
    }
}

/*
 * Keeps a disk cache of revision files within bounds using two timers that share one
 * least-recently-used index. One timer trims the cache back to its byte limit when the index total
 * exceeds it. The other deletes a third of the indexed bytes when the drive's free space above a
 * reserve can no longer hold the cache's remaining growth. Both take the optional cross-instance
 * lock, merge in the index file if another instance flagged a reset, evict entries and delete
 * their files, then save the index and flag a reset for the other instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoCleanCacheContent :
        IDisposable
    {
        internal static AutoCleanCacheContent StartNew(
            string cachePath,
            ulong maxCacheSizeInBytes,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan cacheLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile
            )
        {
            return new AutoCleanCacheContent(
                cachePath,
                maxCacheSizeInBytes,
                lruPath,
                lru,
                cacheLimitCleanPeriod,
                outOfDiskCleanPeriod,
                multiInstanceSyncLock,
                multiInstanceControlFile
                );
        }

        public void Dispose()
        {
            // Only the timers are disposed; the index, lock and control file belong to the caller
            // and are left as they are.
            mCleanCacheTimer.Dispose();
            mFreeSpaceOnDiskTimer.Dispose();
        }

        AutoCleanCacheContent(
            string cachePath,
            ulong maxCacheSizeInBytes,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan cacheLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            mCachePath = cachePath;
            mMaxCacheSizeInBytes = maxCacheSizeInBytes;
            mLruPath = lruPath;
            mLru = lru;
            mMultiInstanceSyncLock = multiInstanceSyncLock;
            mMultiInstanceControlFile = multiInstanceControlFile;

            // The first size check runs 30 seconds after construction (0.5 minutes) and the first
            // disk check after 12 seconds (0.2 minutes); each then repeats at its own period.
            mCleanCacheTimer = new Timer(
                CleanCache, null, TimeSpan.FromMinutes(0.5), cacheLimitCleanPeriod);
            mFreeSpaceOnDiskTimer = new Timer(
                FreeSpaceOnDisk, null, TimeSpan.FromMinutes(0.2), outOfDiskCleanPeriod);
        }

        void CleanCache(object state)
        {
            try
            {
                // The limit is unsigned, so this returns only on zero, which turns size
                // enforcement off.
                if (mMaxCacheSizeInBytes <= 0)
                    return;

                // The lock is optional; when given, it keeps other instances sharing the index
                // file out while this one merges, evicts and saves.
                if (mMultiInstanceSyncLock != null)
                    mMultiInstanceSyncLock.Acquire();

                try
                {
                    // Merging first makes the size check count entries recorded by other
                    // instances, not only this one's.
                    if (mMultiInstanceControlFile != null && mMultiInstanceControlFile.IsResetNeeded())
                        UpdateLruCache(mLruPath, mLru, mMultiInstanceControlFile);

                    if (mLru.GetTotalSizeInBytes() <= mMaxCacheSizeInBytes)
                        return;

                    CleanTooBigCache(mCachePath, mMaxCacheSizeInBytes, mLru);

                    // Saving after eviction drops the deleted entries from the index file, and the
                    // reset notice tells other instances to reload it.
                    StoreProxyLeastRecentlyUsed.ToDisk(mLruPath, mLru);

                    if (mMultiInstanceControlFile != null)
                        mMultiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    if (mMultiInstanceSyncLock != null)
                        mMultiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error cleaning cache to enforce size limit: {0}", ex.Message);
            }
        }

        void FreeSpaceOnDisk(object state)
        {
            try
            {
                DriveInfo cacheDrive = new DriveInfo(mCachePath);

                ulong availableFreeBytes = GetAvailableFreeDiskSpace(cacheDrive);

                // If the usable free space exceeds the whole limit, the cache could grow to full
                // size without reaching the reserve, so the check ends before taking the lock.
                // With a zero limit this passes whenever any space above the reserve is left.
                if (availableFreeBytes > mMaxCacheSizeInBytes)
                {
                    mLog.InfoFormat("Disk still has enough space: {0:f2} Gb available.",
                        cacheDrive.AvailableFreeSpace / KB / KB / KB);
                    return;
                }

                if (mMultiInstanceSyncLock != null)
                    mMultiInstanceSyncLock.Acquire();

                try
                {
                    if (mMultiInstanceControlFile != null && mMultiInstanceControlFile.IsResetNeeded())
                        UpdateLruCache(mLruPath, mLru, mMultiInstanceControlFile);

                    // The room the cache may still grow is clamped at zero, so the unsigned
                    // subtraction cannot wrap below zero.
                    ulong totalSizeInBytes = mLru.GetTotalSizeInBytes();
                    ulong roomToGrowInBytes = totalSizeInBytes < mMaxCacheSizeInBytes ?
                        mMaxCacheSizeInBytes - totalSizeInBytes : 0;
                    // Example: with a 50 GiB limit and 45 GiB indexed, the room is 5 GiB. With 3
                    // GiB usable, cleaning runs; with 6 GiB usable, the check returns.
                    if (availableFreeBytes > roomToGrowInBytes)
                    {
                        mLog.InfoFormat("Disk still has enough space: {0:f2} Gb available.",
                            cacheDrive.AvailableFreeSpace / KB / KB / KB);
                        return;
                    }

                    CleanCacheOnFullDisk(mCachePath, cacheDrive.AvailableFreeSpace, mLru);

                    StoreProxyLeastRecentlyUsed.ToDisk(mLruPath, mLru);

                    if (mMultiInstanceControlFile != null)
                        mMultiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    if (mMultiInstanceSyncLock != null)
                        mMultiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error cleaning cache to avoid running out of disk: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Loads the index file into a fresh index and merges it into the live one, passing this
        /// instance's last reset time. The merged index is written back and a reset signalled only
        /// when the merge reports a change.
        /// </summary>
        static void UpdateLruCache(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            ProxyLeastRecentlyUsed diskLru = new ProxyLeastRecentlyUsed();

            StoreProxyLeastRecentlyUsed.FromDisk(lruPath, diskLru);

            if (!lru.CombineContent(diskLru, multiInstanceControlFile.GetLocalResetTime()))
                return;

            StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

            multiInstanceControlFile.NotifyReset();
        }

        static void CleanTooBigCache(
            string cachePath,
            ulong maxBytes,
            ProxyLeastRecentlyUsed lru)
        {
            // Callers reach this only when the indexed total exceeds the limit, so the unsigned
            // subtraction stays positive. Example: 12 GiB indexed with a 10 GiB limit gives 2 GiB
            // to delete.
            ulong bytesToDelete = lru.GetTotalSizeInBytes() - maxBytes;

            mLog.InfoFormat(
                "Cleaning up {0:f2} Gb of cached data to enforce the {1:f2} Gb limit",
                bytesToDelete / KB / KB / KB,
                (float)maxBytes / KB / KB / KB);

            DeleteFromCache(bytesToDelete, cachePath, lru);
        }

        static void CleanCacheOnFullDisk(
            string cachePath, long diskFreeSpace, ProxyLeastRecentlyUsed lru)
        {
            // Deletes a fixed third of the indexed total, whatever the disk shortfall is. Example:
            // 30 GiB indexed gives 10 GiB; integer division drops any remainder.
            ulong bytesToDelete = lru.GetTotalSizeInBytes() / 3;

            mLog.InfoFormat(
                "Disk is running out of space. {0:f2} Gb available. Will delete {1:f2} Gb from cache",
                diskFreeSpace / KB / KB / KB,
                ((float)bytesToDelete / KB / KB / KB));

            DeleteFromCache(bytesToDelete, cachePath, lru);
        }

        /// <summary>
        /// Returns the free space above a reserve of 10% of the drive, capped at 20 GiB, or zero
        /// when free space is at or below the reserve. Example: a 100 GiB drive has a 10 GiB
        /// reserve, so 15 GiB free yields 5 GiB; on a 500 GiB drive the reserve is the 20 GiB cap.
        /// </summary>
        static ulong GetAvailableFreeDiskSpace(DriveInfo cacheDrive)
        {
            ulong belowThisMarkLetsClean = Math.Min(20UL * 1024 * 1024 * 1024, (ulong)(cacheDrive.TotalSize * 0.1));
            ulong totalFreeSpace = (ulong)cacheDrive.TotalFreeSpace;

            if (totalFreeSpace <= belowThisMarkLetsClean)
                return 0;

            return totalFreeSpace - belowThisMarkLetsClean;
        }

        static void DeleteFromCache(ulong bytesToDelete, string cachePath, ProxyLeastRecentlyUsed lru)
        {
            int time = Environment.TickCount;

            // Free returns the entries chosen for the requested byte count. Their files are then
            // deleted one at a time, and a failed delete is logged as a warning without stopping
            // the loop or putting the entry back into the index.
            List<ProxyLeastRecentlyUsed.Entry> removedEntries = lru.Free(bytesToDelete);

            mLog.InfoFormat("Cleaning up {0:f2} Gb ({1} entries)",
                (float)bytesToDelete / KB / KB / KB,
                removedEntries.Count);

            foreach (ProxyLeastRecentlyUsed.Entry entry in removedEntries)
            {
                string repFolder = CacheRepositoryPath.Get(entry.Server, entry.RepId, cachePath);
                string fullPath = CacheRevisionPath.GetFullPathToRead(repFolder, entry.RevId, entry.Segment);

                try
                {
                    File.Delete(fullPath);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("Can't delete {0}. {1}", fullPath, ex.Message);
                    mLog.Debug(ex.Message);
                }
            }

            mLog.InfoFormat("Cleaned up {0:f2} Gb ({1} entries) in {2} ms",
                (float)bytesToDelete / KB / KB / KB,
                removedEntries.Count,
                Environment.TickCount - time);
        }

        /// <summary>
        /// Divisor applied three times to turn byte counts into GiB for logging; because it is a
        /// float, the divisions keep fractions.
        /// </summary>
        const float KB = 1024f;

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        readonly Timer mCleanCacheTimer;
        readonly Timer mFreeSpaceOnDiskTimer;
        readonly string mCachePath;
        readonly ulong mMaxCacheSizeInBytes;
        readonly string mLruPath;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly ILock mMultiInstanceSyncLock;
        readonly MultiInstanceResetControlFile mMultiInstanceControlFile;
    }
}

/*
 * Frees part of the repository caches whenever the managed heap grows past a limit. StartNew turns
 * the gigabyte limit into bytes and builds the instance. The constructor starts a timer that calls
 * Check every minute, the first time one minute after start. Check compares the heap size with the
 * limit and asks the caches container to clean the configured percentage. Dispose stops the timer.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace DatalayerFs.Caches
{
    /// <summary>
    /// Checks the memory of the process from time to time and, once it goes over the configured
    /// size, frees a percentage of the repository caches.
    /// </summary>
    internal class AutoCleanCachesContainer : IDisposable
    {
        internal static AutoCleanCachesContainer StartNew(
            int maxCachesSizeInGb, int percentToFree, CachesContainer cachesContainer)
        {
            // The cast to long happens before the multiplications, so a limit of 4 gives
            // 4,294,967,296 bytes instead of overflowing int arithmetic.
            return new AutoCleanCachesContainer(
                (long)maxCachesSizeInGb * 1024 * 1024 * 1024, percentToFree, cachesContainer);
        }

        public void Dispose()
        {
            mTimer.Dispose();
        }

        AutoCleanCachesContainer(long maxSizeInBytes, int percentToFree, CachesContainer cachesContainer)
        {
            mMaxSizeInBytes = maxSizeInBytes;
            mPercentToFree = percentToFree;
            mCachesContainer = cachesContainer;

            mTimer = new Timer(Check, null, CHECK_INTERVAL_MS, CHECK_INTERVAL_MS);
        }

        void Check(object state)
        {
            try
            {
                // Passing false reads the heap size without forcing a collection, so the figure
                // can include garbage that has not been collected yet.
                long usedBytes = GC.GetTotalMemory(false);
                if (usedBytes <= mMaxSizeInBytes)
                    return;

                mLog.InfoFormat(
                    "Memory in use ({0} bytes) is over the caches limit ({1} bytes). Freeing {2}% of the caches.",
                    usedBytes, mMaxSizeInBytes, mPercentToFree);

                mCachesContainer.CleanByNumber(mPercentToFree);
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so the timer keeps
                // firing on later intervals.
                mLog.ErrorFormat("Error cleaning the caches: {0}", ex.Message);
            }
        }

        readonly long mMaxSizeInBytes;
        readonly int mPercentToFree;
        readonly CachesContainer mCachesContainer;
        readonly Timer mTimer;

        const int CHECK_INTERVAL_MS = 60 * 1000;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

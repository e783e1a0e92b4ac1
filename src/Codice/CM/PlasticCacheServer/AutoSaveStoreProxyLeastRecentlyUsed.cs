/*
 * Writes the in-memory least-recently-used index to its file under a lock, either when it was used
 * since the last save or when merging a reset flagged by another instance changes it. The first
 * attempt comes three minutes after construction and then every period. After each write a reset
 * is signalled so other instances reload the file.
 */
using System;
using System.Threading;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoSaveStoreProxyLeastRecentlyUsed: IDisposable
    {
        internal static AutoSaveStoreProxyLeastRecentlyUsed StartNew(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan period,
            ILock autoSaveLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            return new AutoSaveStoreProxyLeastRecentlyUsed(
                lruPath, lru, period, autoSaveLock, multiInstanceControlFile);
        }

        void AutoSave(object state)
        {
            try
            {
                // The lock is acquired without a null check, so callers must pass one.
                mSyncLock.Acquire();

                try
                {
                    // The save time starts at construction, so an index not used since then counts
                    // as unchanged.
                    bool isLruChanged = mLastSaveUtcTime < mLru.LastUtcUse;

                    if (mMultiInstanceControlFile != null &&
                        mMultiInstanceControlFile.IsResetNeeded())
                    {
                        ProxyLeastRecentlyUsed diskLru = new ProxyLeastRecentlyUsed();

                        StoreProxyLeastRecentlyUsed.FromDisk(mLruPath, diskLru);

                        // When a reset is pending, the merge result replaces the local-change
                        // flag, so the save then depends on whether merging the file's content
                        // changed the index.
                        isLruChanged = mLru.CombineContent(
                            diskLru,
                            mMultiInstanceControlFile.GetLocalResetTime());
                    }

                    if (!isLruChanged)
                        return;

                    // The save time is recorded before writing, so only uses after this moment
                    // mark the index as changed again.
                    mLastSaveUtcTime = DateTime.UtcNow;

                    StoreProxyLeastRecentlyUsed.ToDisk(mLruPath, mLru);

                    if (mMultiInstanceControlFile != null)
                        mMultiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    mSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error storing Lru to disk: {0}", ex.Message);
            }
        }

        public void Dispose()
        {
            mSaveLruTimer.Dispose();
        }

        AutoSaveStoreProxyLeastRecentlyUsed(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan period,
            ILock syncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            mSaveLruTimer = new Timer(
                AutoSave, null, TimeSpan.FromMinutes(3), period);
            mLruPath = lruPath;
            mLru = lru;
            mSyncLock = syncLock;
            mMultiInstanceControlFile = multiInstanceControlFile;
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        readonly Timer mSaveLruTimer;
        readonly string mLruPath;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly ILock mSyncLock;
        readonly MultiInstanceResetControlFile mMultiInstanceControlFile;

        DateTime mLastSaveUtcTime = DateTime.UtcNow;
    }
}

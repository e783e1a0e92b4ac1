/*
 * Rebuilds the shared least-recently-used index from the cache directory on a timer, first after
 * dueTime and then every period, until disposed; a failed walk is logged and retried on the next
 * tick.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoRefreshProxyLeastRecentlyUsedFromDisk :
        IDisposable
    {
        internal static AutoRefreshProxyLeastRecentlyUsedFromDisk StartNew(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan dueTime,
            TimeSpan period)
        {
            Timer loadLruTimer = new Timer(delegate(object state)
            {
                try
                {
                    // The minimum gap passed is 90% of the period. Example: with a 10-hour period,
                    // a tick skips the walk when the last recorded walk was under 9 hours ago.
                    BuildLeastRecentlyUsedFromDisk.Build(
                        lru, cachePath, TimeSpan.FromMilliseconds(period.TotalMilliseconds * 0.9));
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error building LRU from disk: {0}", ex.Message);
                }
            }, null, dueTime, period);

            return new AutoRefreshProxyLeastRecentlyUsedFromDisk(loadLruTimer);
        }

        public void Dispose()
        {
            mLoadLruTimer.Dispose();
        }

        AutoRefreshProxyLeastRecentlyUsedFromDisk(Timer loadLruTimer)
        {
            mLoadLruTimer = loadLruTimer;
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        readonly Timer mLoadLruTimer;
    }
}

/*
 * Fills the LRU from its file on a thread-pool task without waiting for it to finish; any error is
 * logged to the Proxy log and swallowed, so the daemon keeps running.
 */
using Codice.LogWrapper;
using System;
using System.Threading.Tasks;

namespace Codice.CM.PlasticCacheServer
{
    internal static class LoadLruCacheFromDisk
    {
        internal static void Run(
            string lruPath,
            ProxyLeastRecentlyUsed lru)
        {
            Task.Run(() =>
                {
                    try
                    {
                        StoreProxyLeastRecentlyUsed.FromDisk(lruPath, lru);
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetLogger("Proxy").ErrorFormat(
                            "Error loading Lru from disk: {0}", ex.Message);
                    }
                });
        }
    }
}

/*
 * Holds the process-wide repository spec resolver, creating a cached server-backed one on the
 * first Get with a double-checked lock. Set swaps the instance. Invalidate empties the cache only
 * when the current instance is the built-in caching type and does nothing for any other resolver.
 */
using Codice.CM.Common;


namespace Codice.Client.Common
{
    public static class RepositorySpecResolverProvider
    {
        public static IRepositorySpecResolver Get()
        {
            // Unlocked fast path. The check is repeated under the lock so concurrent first calls
            // create only one instance.
            if (mInstance != null)
                return mInstance;

            lock (mSyncLock)
            {
                if (mInstance != null)
                    return mInstance;

                mInstance = new CachedRepostiorySpecResolver(new RepositorySpecResolver());
                return mInstance;
            }
        }

        public static void Set(
            IRepositorySpecResolver resolver)
        {
            lock (mSyncLock)
            {
                mInstance = resolver;
            }
        }

        public static void Invalidate()
        {
            lock (mSyncLock)
            {
                CachedRepostiorySpecResolver cached = mInstance as CachedRepostiorySpecResolver;
                if (cached == null)
                    return;
                cached.ClearCache();
            }
        }

        static object mSyncLock = new object();
        static IRepositorySpecResolver mInstance = null;
    }
}

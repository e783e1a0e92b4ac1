/*
 * Memoizes the repository server owner under a lock, optionally backed by an IRepServerOwnerCache.
 * Get returns the held value, loading it from that cache on a miss, and Set writes both. Null
 * counts as not loaded, so a null owner is fetched again on every Get.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    internal class RepServerOwner
    {
        internal RepServerOwner(IRepServerOwnerCache cache)
        {
            mCache = cache;
        }

        internal SEID Get()
        {
            lock (mSyncLock)
            {
                if (mRepServerOwner != null)
                    return mRepServerOwner;

                // Without a backing cache, a miss returns null and the caller has to query.
                if (mCache == null)
                    return null;

                mRepServerOwner = mCache.GetRepServerOwner();
                return mRepServerOwner;
            }
        }

        internal void Set(SEID owner)
        {
            lock (mSyncLock)
            {
                mRepServerOwner = owner;
                if (mCache != null)
                    mCache.SetRepServerOwner(owner);
            }
        }

        IRepServerOwnerCache mCache;
        SEID mRepServerOwner;

        object mSyncLock = new object();
    }
}

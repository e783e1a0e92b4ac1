/*
 * Holds the process-wide changeset GUID resolver, creating a cached server-backed one on the first
 * Get. Set replaces it, and later Get calls return that instance.
 */
namespace Codice.Client.Common
{
    public static class ChangesetGuidResolverProvider
    {
        public static IChangesetGuidResolver Get()
        {
            // Unlocked fast path. The check is repeated under the lock so concurrent first calls
            // build only one instance.
            if (mInstance != null)
                return mInstance;

            lock (mSyncLock)
            {
                if (mInstance != null)
                    return mInstance;

                mInstance = new CachedChangesetGuidResolver(new ChangesetGuidResolver());
                return mInstance;
            }
        }

        public static void Set(
            IChangesetGuidResolver resolver)
        {
            lock (mSyncLock)
            {
                mInstance = resolver;
            }
        }

        static object mSyncLock = new object();
        static IChangesetGuidResolver mInstance = null;
    }
}

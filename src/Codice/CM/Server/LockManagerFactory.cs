/*
 * Holds the process-wide lock manager behind one sync object. Initialize only picks a manager when
 * none is set, so one installed earlier through SetLockManager is kept. A multi-instance server
 * gets a MultiInstanceLockManager over the shared folder. Otherwise the factory uses a
 * LocalLockManager whose caches are loaded for every organization.
 */
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public static class LockManagerFactory
    {
        public static void SetLockManager(ILockHandler lockManager)
        {
            lock (mSyncLock)
            {
                mLockManager = lockManager;
            }
        }

        internal static ILockHandler GetLockManager()
        {
            lock (mSyncLock)
            {
                return mLockManager;
            }
        }

        internal static void Initialize()
        {
            lock (mSyncLock)
            {
                if (mLockManager != null)
                    return;

                if (ServerConf.Get().IsMultiInstanceServer())
                {
                    mLockManager = new MultiInstanceLockManager(
                        Organizations.GetIfConfigured(), ShareFolder.Get());
                    return;
                }

                LocalLockManager localLockManager =
                    new LocalLockManager();

                // Loading runs while the sync lock is held, so GetLockManager callers wait until
                // the manager is ready and published.
                localLockManager.InitializateLocksCaches();

                mLockManager = localLockManager;
            }
        }

        static ILockHandler mLockManager = null;
        static object mSyncLock = new object();
    }
}

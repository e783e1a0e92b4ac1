/*
 * Holds the process-wide lock rule storage behind one lock. Initialize creates a local storage
 * once, only if none is set. It uses the server config folder when no organization provider is
 * given and the cloud config folder otherwise. SetStorage replaces the current storage
 * unconditionally.
 */
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Lock
{
    public static class StoreLockRulesService
    {
        public static ILockRuleStorage Get()
        {
            lock (mSyncLock)
            {
                return mStorage;
            }
        }

        public static void SetStorage(ILockRuleStorage storage)
        {
            lock (mSyncLock)
            {
                mStorage = storage;
            }
        }

        public static void Initialize(IGetOrganizationId getOrganizationId)
        {
            lock (mSyncLock)
            {
                // A storage already set by SetStorage or an earlier Initialize is kept.
                if (mStorage != null)
                    return;

                string folder = getOrganizationId == null
                    ? ServerPath.GetConfigFolder()
                    : CloudConfigFolder.GetCloudConfigFolder();

                mStorage = new LocalLockRuleStorage(
                    folder,
                    getOrganizationId,
                    LockPerOrganization.Build("lockrules"));
            }
        }

        static object mSyncLock = new object();

        static ILockRuleStorage mStorage;
    }
}

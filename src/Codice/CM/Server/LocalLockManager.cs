/*
 * In-process lock manager that keeps exclusive item locks in LocksCache and persists them through
 * LocksStorage. LockManagerFactory picks it when the server is not multi-instance. One
 * reader/writer lock per instance makes checking for existing locks and saving new ones a single
 * step. Because of that, two callers cannot both lock the same item through this manager. Lock
 * appends entries to the storage file, while UnLock rewrites the file from the cache.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using SecurityManager;

namespace Codice.CM.Server
{
    internal class LocalLockManager : ILockHandler
    {
        public void Lock(LockItem[] locks, string wkName)
        {
            // A timeout of -1 waits indefinitely.
            mRWLock.AcquireWriterLock(-1);

            try
            {
                List<LockInfo> lockInfo = LocksCache.Get().FindLocks(locks);

                // Any item already locked fails the whole request, so none of the requested items
                // get locked.
                if (lockInfo.Count > 0)
                    throw ItemsAlreadyLockedErrorBuilder.Build(
                        lockInfo, SecurityFactory.GetNameFromSeid());

                SaveLocks(locks, wkName);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        public IList<LockInfo> ListLocks()
        {
            mRWLock.AcquireReaderLock(-1);

            try
            {
                return LocksCache.Get().GetLocks();
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public void UnLock(LockItem[] locks)
        {
            mRWLock.AcquireWriterLock(-1);

            try
            {
                LocksCache.Get().RemoveLocks(locks);
                // After removal the cache holds the full remaining set, and that set is written
                // over the storage file.
                LocksStorage.Get().SaveLocks(LocksCache.Get().GetLocks());
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        internal void InitializateLocksCaches()
        {
            // Runs in each organization's context so each organization's cache is created, which
            // loads its locks from that organization's storage file.
            OrganizationContext.ExecuteActionForAllOrganizations(
                new OrganizationContext.OrganizationAction(InitializateLocksCache));
        }

        void SaveLocks(IList<LockItem> lockItems, string wkName)
        {
            List<LockInfo> locksInfo = LockInfoBuilder.BuildLockInfos(lockItems, wkName);

            // The cache is updated before the file; the caller already holds the writer lock.
            LocksCache.Get().AddLocks(locksInfo);
            LocksStorage.Get().AddLocks(locksInfo);
        }

        void InitializateLocksCache(string organization)
        {
            LocksCache.Get();
        }

        ReaderWriterLock mRWLock = new ReaderWriterLock();
    }
}

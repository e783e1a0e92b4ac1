/*
 * Serializes work per transaction id: each id maps to a monitor object that is created on first
 * use and kept in a dictionary while any caller holds it or waits on it. AcquireLock raises a
 * reference count under one global sync lock and then blocks on the per-id monitor outside that
 * lock, so callers on different ids never wait on each other. ReleaseLock exits the monitor and
 * removes the entry once the count drops to zero.
 */
using System;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Server
{
    public class CloudTransactionLock
    {
        public void AcquireLock(Guid trId)
        {
            LockInfo lockInfo;

            lock (mSyncLock)
            {
                // The count is raised here, before Monitor.Enter and while mSyncLock is held, so a
                // concurrent ReleaseLock cannot remove this entry while this thread is still
                // waiting on its monitor.
                if (!mLockObjects.TryGetValue(trId, out lockInfo))
                {
                    lockInfo = new LockInfo();
                    mLockObjects[trId] = lockInfo;
                }

                lockInfo.ReferencesCount += 1;
            }

            // Blocking happens outside mSyncLock, so waiting on one transaction does not stall
            // acquire or release calls for other ids.
            System.Threading.Monitor.Enter(lockInfo.Lock);
        }

        public void ReleaseLock(Guid trId)
        {
            LockInfo lockInfo;

            lock (mSyncLock)
            {
                if (!mLockObjects.TryGetValue(trId, out lockInfo))
                {
                    // An unknown id is ignored: no monitor is exited and no count changes.
                    return;
                }
            }

            // Monitor.Exit throws SynchronizationLockException unless the calling thread holds
            // this monitor, so the release must come from the acquiring thread.
            System.Threading.Monitor.Exit(lockInfo.Lock);

            lock (mSyncLock)
            {
                lockInfo.ReferencesCount -= 1;

                // Example: two threads acquired the same id, so the count is 2. The first release
                // leaves 1 and keeps the entry for the waiter. The second release leaves 0 and
                // removes it.
                if (lockInfo.ReferencesCount > 0)
                {
                    return;
                }

                mLockObjects.Remove(trId);
            }
        }

        public List<Guid> GetTransactionsWithLocksForTesting()
        {
            lock (mSyncLock)
            {
                return new List<Guid>(mLockObjects.Keys);
            }
        }

        class LockInfo
        {
            internal int ReferencesCount = 0;
            internal readonly object Lock = new object();
        }

        readonly Dictionary<Guid, LockInfo> mLockObjects = new Dictionary<Guid, LockInfo>();
        readonly object mSyncLock = new object();
    }
}

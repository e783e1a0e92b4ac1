/*
 * Keeps every transaction's locks in memory for one repository, keyed by transaction id and
 * guarded by a Monitor. Callers wrap each read or write between LockStorage and UnlockStorage, as
 * LockManager does. Nothing is shared between processes.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    internal class LocalRepositoryLockCache : IRepositoryLockStorage
    {
        public void LockStorage()
        {
            // Monitor is reentrant for the same thread, and Exit must run on the thread that
            // entered.
            System.Threading.Monitor.Enter(mSyncLock);
        }

        public void UnlockStorage()
        {
            System.Threading.Monitor.Exit(mSyncLock);
        }

        public void UnlockObjects(TransactionId trId)
        {
            mLocks.Remove(trId);
        }

        public RepLocks GetLockedObjects(TransactionId trId)
        {
            RepLocks result = new RepLocks();
            // The asking transaction's entry goes to TrLocks, which stays null if it has none.
            // Every other entry goes to OtherLocks.
            foreach (KeyValuePair<TransactionId, TransactionLocks> iter in mLocks)
            {
                //You shouldn't compare the locks if the lock is done in the same transaction
                if (iter.Key.Equals(trId))
                {
                    result.TrLocks = iter.Value;
                    continue;
                }

                result.OtherLocks.Add(iter.Value);
            }

            return result;
        }

        public void LockObjects(TransactionId trId, TransactionLocks transactionLocks)
        {
            // Replaces the transaction's whole entry rather than merging into it.
            mLocks[trId] = transactionLocks;
        }

        object mSyncLock = new object();

        Dictionary<TransactionId, TransactionLocks> mLocks =
            new Dictionary<TransactionId, TransactionLocks>();
    }
}

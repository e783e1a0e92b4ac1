/*
 * Grants shared and exclusive locks on string ids per transaction, in one storage for each
 * organization and repository pair. Lock resolves the organization, gets or lazily builds that
 * pair's storage, and checks and merges the request under the storage's own lock. It then records
 * the storage against the transaction so FreeLocks knows where to release. Two levels of locking
 * are used. mSyncLock guards the two dictionaries. Each storage's LockStorage/UnlockStorage guards
 * its contents. The storage type comes from the builder set through SetRepositoryCacheBuilder, or
 * from the local in-memory builder if none was set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    /// <summary>
    /// The locks managed by this class have the following behavior:
    /// (*) No locks (shared or exclusive) can be achieved if there is an
    /// exclusive lock for the same object id, unless the exclusive lock
    /// was made by the same transaction.
    /// (*) If a transaction has an exclusive lock on an object id, a shared
    /// lock isn't needed so it won't be performed.
    /// (*) A transaction might have both an exclusive lock for an object id and
    /// a shared lock for other object ids, those locks are processed
    /// together.
    /// </summary>
    internal class LockManager
    {
        /// <summary>
        /// Throws CmException "OBJECT_LOCKED" when another transaction holds a conflicting lock,
        /// and leaves the storage untouched in that case.
        /// </summary>
        internal void Lock(
            Guid transactionId,
            RepId repId,
            string[] datas,
            bool bExclusive)
        {
            TransactionId trId = new TransactionId(transactionId);

            // The organization comes from the current configuration, so the same repository id in
            // two organizations maps to separate storages.
            uint orgId = Organizations.GetOrganizationId(Organizations.GetIfConfigured());

            IRepositoryLockStorage repLockCache = GetRepositoryLockCache(orgId, repId);

            // False means every requested id was already held by this transaction, so nothing new
            // needs recording.
            if (!Lock(trId, datas, bExclusive, repLockCache))
                return;

            AddRepLockCacheToTransaction(trId, repLockCache);
        }

        /// <summary>
        /// The transaction's storage list is detached under mSyncLock first. Each storage is then
        /// unlocked under its own lock, so the manager-wide lock is never held while a storage is
        /// locked. An unknown transaction returns quietly.
        /// </summary>
        internal void FreeLocks(Guid transactionId)
        {
            TransactionId trId = new TransactionId(transactionId);

            IList<IRepositoryLockStorage> repLockCaches = FreeTransaction(trId);

            if (repLockCaches == null)
                return;

            foreach (IRepositoryLockStorage iter in repLockCaches)
            {
                iter.LockStorage();
                try
                {
                    iter.UnlockObjects(trId);
                }
                finally
                {
                    iter.UnlockStorage();
                }
            }
        }

        /// <summary>
        /// Groups the known transactions by storage, so each storage is locked once and all its
        /// transactions are released inside that one lock.
        /// </summary>
        internal void FreeLocks()
        {
            Dictionary<IRepositoryLockStorage, IList<TransactionId>> cacheTrs = FreeTransactions();

            foreach (KeyValuePair<IRepositoryLockStorage, IList<TransactionId>> iter in cacheTrs)
            {
                iter.Key.LockStorage();

                try
                {
                    foreach (TransactionId trId in iter.Value)
                    {
                        iter.Key.UnlockObjects(trId);
                    }
                }
                finally
                {
                    iter.Key.UnlockStorage();
                }
            }
        }

        /// <summary>
        /// Only storages built after this call use the new builder; storages already cached keep
        /// their type.
        /// </summary>
        internal void SetRepositoryCacheBuilder(IRepositoryLockStorageBuilder repCacheBuilder)
        {
            mRepCacheBuilder = repCacheBuilder;
        }

        /// <summary>
        /// The conflict check and the update run under the same storage lock, so two transactions
        /// cannot both pass the check for the same id.
        /// </summary>
        static bool Lock(
            TransactionId trId,
            string[] datas,
            bool bExclusive,
            IRepositoryLockStorage repLockCache)
        {
            Dictionary<string, object> datasToLock = BuildDatasToLockCache(datas);

            repLockCache.LockStorage();
            try
            {
                RepLocks repLocks = repLockCache.GetLockedObjects(trId);

                // Conflicts are checked before this transaction's own set is touched, so a throw
                // leaves the storage as it was.
                CheckAlreadyLocked(datasToLock, bExclusive, repLocks.OtherLocks);

                // First lock by this transaction in this storage.
                if (repLocks.TrLocks == null)
                    repLocks.TrLocks = new TransactionLocks();

                if (!UpdateTransactionLocks(datasToLock, bExclusive, repLocks.TrLocks))
                    return false;

                // Writes the merged set back, because a storage may keep a serialized copy rather
                // than the live object.
                repLockCache.LockObjects(trId, repLocks.TrLocks);
                return true;
            }
            finally
            {
                repLockCache.UnlockStorage();
            }
        }

        static void CheckAlreadyLocked(
            Dictionary<string, object> datasToLock,
            bool bExclusive,
            IList<TransactionLocks> existingLocks)
        {
            foreach (TransactionLocks iter in existingLocks)
            {
                CheckAlreadyLocked(datasToLock, bExclusive, iter);
            }
        }

        /// <summary>
        /// Other transactions' exclusive locks block any request, while their shared locks block
        /// only exclusive requests. For example, if T1 holds shared "a", a shared request for "a"
        /// by T2 passes, but an exclusive request for "a" by T2 throws OBJECT_LOCKED with "a".
        /// </summary>
        static void CheckAlreadyLocked(
            Dictionary<string, object> datasToLock,
            bool bExclusive,
            TransactionLocks trLocks)
        {
            CheckAlreadyLocked(datasToLock, trLocks.ExclusiveLocks);

            // Shared locks only are a problem coming before exclusive ones
            if (!bExclusive)
                return;

            CheckAlreadyLocked(datasToLock, trLocks.SharedLocks);
        }

        static void CheckAlreadyLocked(
            Dictionary<string, object> datasToLock,
            IList<string> lockedData)
        {
            foreach (string iter in lockedData)
            {
                if (datasToLock.ContainsKey(iter))
                    throw new CmException("OBJECT_LOCKED", iter);
            }
        }

        /// <summary>
        /// Trims datasToLock to the ids that are new for this transaction and merges them into
        /// trLocks, changing both. Example: shared [a,b], exclusive [c], exclusive request {a,c,d}.
        /// The loop drops "a" from shared, leaving [b]. The second loop drops c from the request.
        /// Exclusive becomes [c,a,d] and the method returns true. A shared request {b,c} on the
        /// same state empties the request and returns false.
        /// </summary>
        static bool UpdateTransactionLocks(
            Dictionary<string, object> datasToLock,
            bool bExclusive,
            TransactionLocks trLocks)
        {
            // Runs backwards because RemoveAt shifts the later elements down.
            for (int i = trLocks.SharedLocks.Count - 1; i >= 0; i--)
            {
                string iter = trLocks.SharedLocks[i];

                if (!datasToLock.ContainsKey(iter))
                    continue;

                // The target lock was already shared before, no need to add it again
                if (!bExclusive)
                {
                    datasToLock.Remove(iter);
                    continue;
                }

                // From this moment forward, for the same data cannot be shared locks and an
                // exclusive lock for the target transaction at the same time and
                // therefore this shared lock should be removed
                trLocks.SharedLocks.RemoveAt(i);
            }

            // The target lock was already exclusive before, no need to lock it again
            // (in case of a shared lock, it was already removed) - No need to check existing locks
            // due they are always checked when performing the new locks.
            foreach (string iter in trLocks.ExclusiveLocks)
            {
                if (datasToLock.ContainsKey(iter))
                    datasToLock.Remove(iter);
            }

            // False tells the caller there is nothing to write back.
            if (datasToLock.Count == 0)
                return false;

            if (bExclusive)
            {
                trLocks.ExclusiveLocks.AddRange(datasToLock.Keys);
                return true;
            }

            trLocks.SharedLocks.AddRange(datasToLock.Keys);
            return true;
        }

        /// <summary>
        /// Lookup and creation share mSyncLock, so concurrent callers for the same pair get the
        /// same storage instance.
        /// </summary>
        IRepositoryLockStorage GetRepositoryLockCache(
            uint orgId, RepId repId)
        {
            OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mSyncLock)
            {
                IRepositoryLockStorage result;
                if (!mRepositoriesLockCaches.TryGetValue(cacheKey, out result))
                {
                    result = BuildRepositoryLockCache(repId);
                    mRepositoriesLockCaches[cacheKey] = result;
                }

                return result;
            }
        }

        /// <summary>
        /// Runs only from GetRepositoryLockCache, inside mSyncLock, so the lazy default builder is
        /// set once.
        /// </summary>
        IRepositoryLockStorage BuildRepositoryLockCache(RepId repId)
        {
            if (mRepCacheBuilder == null)
                mRepCacheBuilder = new LocalRepositoryLockCacheBuilder();

            return mRepCacheBuilder.Build(repId);
        }

        void AddRepLockCacheToTransaction(
            TransactionId trId,
            IRepositoryLockStorage repLockCache)
        {
            lock (mSyncLock)
            {
                IList<IRepositoryLockStorage> trCaches;
                if (!mTransactionRepLockCaches.TryGetValue(trId, out trCaches))
                {
                    trCaches = new List<IRepositoryLockStorage>();
                    mTransactionRepLockCaches[trId] = trCaches;
                }

                // A transaction that locks several times in one repository keeps a single entry
                // for that storage.
                if (trCaches.Contains(repLockCache))
                    return;

                trCaches.Add(repLockCache);
            }
        }

        /// <summary>
        /// Removes and returns the transaction's storages. Returns null when the transaction never
        /// recorded one.
        /// </summary>
        IList<IRepositoryLockStorage> FreeTransaction(TransactionId trId)
        {
            lock (mSyncLock)
            {
                IList<IRepositoryLockStorage> result;
                if (!mTransactionRepLockCaches.TryGetValue(trId, out result))
                    return null;

                mTransactionRepLockCaches.Remove(trId);

                return result;
            }
        }

        /// <summary>
        /// Inverts transaction to storages into storage to transactions. Example: T1 in {S1,S2} and
        /// T2 in {S1} gives S1 [T1,T2] and S2 [T1].
        /// </summary>
        Dictionary<IRepositoryLockStorage, IList<TransactionId>> FreeTransactions()
        {
            lock (mSyncLock)
            {
                Dictionary<IRepositoryLockStorage, IList<TransactionId>> cacheTrs =
                    new Dictionary<IRepositoryLockStorage, IList<TransactionId>>();

                foreach (var iter in mTransactionRepLockCaches)
                {
                    foreach (IRepositoryLockStorage cache in iter.Value)
                    {
                        IList<TransactionId> cachedTrs;
                        if (!cacheTrs.TryGetValue(cache, out cachedTrs))
                        {
                            cachedTrs = new List<TransactionId>();
                            cacheTrs[cache] = cachedTrs;
                        }
                        cachedTrs.Add(iter.Key);
                    }
                }

                return cacheTrs;
            }
        }

        /// <summary>
        /// The dictionary serves as a set of keys; values are unused. Dictionary.Add throws
        /// ArgumentException on a duplicate id and ArgumentNullException on a null one.
        /// </summary>
        static Dictionary<string, object> BuildDatasToLockCache(string[] datas)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(datas.Length);

            foreach (string iter in datas)
            {
                result.Add(iter, null);
            }

            return result;
        }

        /// <summary>
        /// One storage per organization and repository pair, compared by the custom key comparer.
        /// </summary>
        Dictionary<OrgIdAndRepIdCacheKey, IRepositoryLockStorage> mRepositoriesLockCaches =
            new Dictionary<OrgIdAndRepIdCacheKey, IRepositoryLockStorage>(
                new OrgIdAndRepIdCacheKeyEqualityComparer());

        /// <summary>
        /// Storages that each transaction has written to; read by FreeLocks.
        /// </summary>
        Dictionary<TransactionId, IList<IRepositoryLockStorage>> mTransactionRepLockCaches =
            new Dictionary<TransactionId, IList<IRepositoryLockStorage>>();

        object mSyncLock = new object();

        IRepositoryLockStorageBuilder mRepCacheBuilder;
    }
}

/*
 * Tracks explicit transactions in memory by id, so that callers can ask which ones are running,
 * which repository one belongs to, and which ACLs it has added. Ids that TransactionManager
 * reports as implicit are never registered, and lookups for them return false. A transaction moves
 * from InUse to PendingToFinish to Finished, and once Finished it stays Finished. A finished entry
 * stays in the dictionary, so any later use of its id throws instead of looking like an unknown
 * id. A scheduled activity removes finished entries older than one day. All access to the
 * dictionary and to the Transaction objects goes through mLock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Transactions
{
    internal class ExplicitTransactions : IScheduledActivity
    {
        internal TransactionFiles Files { get { return mTransactionFiles; } }

        /// <summary>
        /// Transaction files are stored under storagePath. FinishTransaction clears them, and
        /// GetIncompleteTransactions scans them.
        /// </summary>
        internal ExplicitTransactions(string storagePath)
        {
            mTransactionFiles = new TransactionFiles(storagePath);
        }

        TransactionFiles mTransactionFiles;

        internal List<Guid> GetRunningTransactions()
        {
            List<Guid> result = new List<Guid>();
            lock (mLock)
            {
                foreach (Transaction transaction in mExplicitTransactions.Values)
                {
                    // Both InUse and PendingToFinish count as running; only Finished is skipped.
                    if (transaction.Status == TransactionStatus.Finished)
                        continue;

                    result.Add(transaction.Id);
                }
            }

            return result;
        }

        internal List<Guid> GetRunningTransactionsForRepository(
            uint orgId, RepId repId)
        {
            List<Guid> result = new List<Guid>();
            lock (mLock)
            {
                foreach(Transaction transaction in mExplicitTransactions.Values)
                {
                    if (transaction.Status == TransactionStatus.Finished)
                        continue;

                    if (transaction.OrgId != orgId)
                        continue;

                    if (!transaction.RepId.Equals(repId))
                        continue;

                    result.Add(transaction.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the transactions that were marked PendingToFinish and have stayed in that state
        /// longer than their own timeout. InUse transactions are never reported, however old they
        /// are. For example, with a timeout of 30000 ms and a status change 45 s ago, elapsed is
        /// 45000, which is more than 30000, so the id is returned.
        /// </summary>
        internal List<Guid> FindAbandonedTransactions()
        {
            List<Guid> ret = new List<Guid>();
            DateTime now = DateTime.UtcNow;
            lock (mLock)
            {
                foreach (var transaction in mExplicitTransactions.Values)
                {
                    if (transaction.Status != TransactionStatus.PendingToFinish)
                        continue;

                    TimeSpan elapsed = now - transaction.StatusTime;

                    // Uses <=, so a transaction whose elapsed time exactly equals its timeout is
                    // not yet abandoned.
                    if (elapsed.TotalMilliseconds <= transaction.TimeOut)
                        continue;

                    mLog.DebugFormat("Abandoned transaction {0}. Elapsed time {1} > timeout {2} ",
                        transaction.Id, elapsed.TotalMilliseconds, transaction.TimeOut);

                    ret.Add(transaction.Id);
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the transaction id stored in the current call context.
        /// </summary>
        internal bool IsExplicitTransactionOnRep(RepId repId)
        {
            return IsExplicitTransactionOnRep(
                    GetCurrentTransaction(),
                    repId);
        }

        internal bool IsExplicitTransactionOnRep(Guid trId, RepId repId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return false;

            Transaction transaction;

            lock (mLock)
            {
                // An unregistered id counts as not being on the repository, with no error.
                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return false;

                if (transaction.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                return repId.Equals(transaction.RepId);
            }
        }

        internal bool IsExplicitTransactionRegistered(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return false;

            Transaction transaction;

            lock (mLock)
            {
                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return false;

                if (transaction.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                return true;
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the id is already present. This includes a
        /// finished entry that the cleaner has not yet removed.
        /// </summary>
        internal void RegisterTransaction(Guid trId, uint orgId, RepId repId, int timeoutInMs)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mLock)
            {
                mExplicitTransactions.Add(trId, new Transaction(trId, orgId, repId, timeoutInMs));
            }
        }

        /// <summary>
        /// Unlike the other lookups, this does not check for implicit ids first. An id that is not
        /// in the dictionary gives RepId.Invalid.
        /// </summary>
        internal RepId GetTransactionRepId(Guid trId)
        {
            Transaction transaction;

            lock (mLock)
            {
                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return RepId.Invalid;

                if (transaction.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                return transaction.RepId;
            }
        }

        internal static Guid GetCurrentTransaction()
        {
            return CmCallContext.Current.GetCurrentTransaction();
        }

        /// <summary>
        /// Does nothing for an unknown id or a finished transaction. The status change restarts
        /// StatusTime, and FindAbandonedTransactions measures the timeout from that moment.
        /// </summary>
        internal void SetTransactionAsPendingToFinish(Guid trId)
        {
            Transaction transaction;

            lock (mLock)
            {
                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return;

                if (transaction.Status == TransactionStatus.Finished)
                    return;

                transaction.UpdateStatus(TransactionStatus.PendingToFinish);
            }
        }

        internal void FinishTransaction(Guid trId)
        {
            lock (mLock)
            {
                // The files are cleared before the lookup, so they are cleared even when the id
                // was never registered, for example an implicit transaction.
                mTransactionFiles.ClearFiles(trId);

                Transaction transaction;

                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return;

                transaction.UpdateStatus(TransactionStatus.Finished);
            }
        }

        /// <summary>
        /// ACLs are recorded for the transaction in the current call context. If that transaction
        /// is not registered, the ACL is dropped without an error.
        /// </summary>
        internal void AddTransactedAcl(Acl acl)
        {
            Guid trId = GetCurrentTransaction();

            Transaction transaction;

            lock (mLock)
            {
                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return;

                if (transaction.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                transaction.TransactedAcls.Add(acl);
            }
        }

        internal List<Acl> GetTransactedAcls(Guid trId)
        {
            Transaction transaction;

            lock (mLock)
            {
                if (!mExplicitTransactions.TryGetValue(trId, out transaction))
                    return null;

                if (transaction.Status == TransactionStatus.Finished)
                    throw BuildTryingToUseAFinishedTransactionError(trId);

                // Returns the transaction's own list rather than a new one, so callers see later
                // additions made under the lock.
                return transaction.TransactedAcls;
            }
        }

        /// <summary>
        /// Returns the ids that have transaction files on disk but no entry in the dictionary,
        /// whatever that entry's status. For example, files {A, B, C} with A registered give {B,
        /// C}.
        /// </summary>
        internal List<Guid> GetIncompleteTransactions()
        {
            List<Guid> files = mTransactionFiles.GetExistingTransactions();
            if (files.Count == 0)
                return files;

            lock (mLock)
            {
                if (mExplicitTransactions.Count == 0)
                    return files;

                // The loop walks backwards so that RemoveAt does not shift indices that have not
                // been visited yet.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    if (!mExplicitTransactions.ContainsKey(files[i]))
                        continue;

                    files.RemoveAt(i);
                }
                return files;
            }
        }

        internal void InitializeOldFinishedCleaner()
        {
            // The interval is in milliseconds: 6*60*60*1000 = 21,600,000, which is six hours
            // between cleanups.
            ActivityScheduler.Get().RegisterActivity(this, 6 * 60 * 60 * 1000, "jet ExplicitTransactions");
        }

        static Exception BuildTryingToUseAFinishedTransactionError(Guid trId)
        {
            Exception ex = new Exception(
                string.Format("Trying to use a previously finished transaction {0}. Aborting operation",
                    trId));

            return ex;
        }

        void IScheduledActivity.Execute()
        {
            CleanOldFinishedTransactions();
        }

        /// <summary>
        /// Deletes only Finished entries whose status changed more than one day ago. Recently
        /// finished ids stay, so a late reuse still hits the finished-transaction error.
        /// </summary>
        void CleanOldFinishedTransactions()
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan deleteDistance = TimeSpan.FromDays(1);

            lock (mLock)
            {
                // Ids are gathered first and removed afterwards, because a Dictionary cannot be
                // changed while its Values are being enumerated.
                IList<Guid> pendingToRemove = new List<Guid>();
                foreach (Transaction tr in mExplicitTransactions.Values)
                {
                    if (tr.Status != TransactionStatus.Finished)
                        continue;

                    TimeSpan dif = now - tr.StatusTime;
                    if (dif <= deleteDistance)
                        continue;

                    pendingToRemove.Add(tr.Id);
                }

                foreach (Guid id in pendingToRemove)
                    mExplicitTransactions.Remove(id);
            }
        }

        readonly Dictionary<Guid, Transaction> mExplicitTransactions = new Dictionary<Guid, Transaction>();

        object mLock = new object();

        class Transaction
        {
            internal Transaction(Guid id, uint orgId, RepId repId, int timeout)
            {
                mId = id;
                mOrgId = orgId;
                mRepId = repId;
                mTimeOut = timeout;
            }

            internal Guid Id { get { return mId; } }
            internal RepId RepId { get { return mRepId; } }
            internal uint OrgId { get { return mOrgId; } }
            internal List<Acl> TransactedAcls { get { return mTransactedAcls; } }
            internal TransactionStatus Status { get { return mStatus; } }
            internal DateTime StatusTime { get { return mStatusTime; } }
            internal int TimeOut { get { return mTimeOut; } }

            /// <summary>
            /// Finished is terminal: once it is reached, later calls neither change the status nor
            /// move StatusTime.
            /// </summary>
            internal void UpdateStatus(TransactionStatus status)
            {
                if(mStatus == TransactionStatus.Finished)
                    return;

                mStatus = status;
                mStatusTime = DateTime.UtcNow;
            }

            /// <summary>
            /// The default value of the enum is InUse (0), so a new transaction starts as InUse.
            /// </summary>
            TransactionStatus mStatus;

            readonly Guid mId;
            readonly RepId mRepId;
            readonly uint mOrgId;
            readonly int mTimeOut;
            /// <summary>
            /// Set at construction, so time is measured from registration until the first status
            /// change.
            /// </summary>
            DateTime mStatusTime = DateTime.UtcNow;
            readonly List<Acl> mTransactedAcls = new List<Acl>();
        }

        enum TransactionStatus : byte
        {
            InUse              = 0x00,
            PendingToFinish    = 0x01,
            Finished           = 0x03,
        }

        static readonly ILog mLog = LogManager.GetLogger("Transaction");
    }
}

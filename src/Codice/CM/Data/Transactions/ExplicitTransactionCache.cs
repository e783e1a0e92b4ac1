/*
 * Keeps the server's explicit transactions in a Guid-keyed dictionary guarded by mSyncLock.
 * Lookups, creation and removal hold the lock only around dictionary access. Scans first copy the
 * values through GetAllTransactions and then query each transaction, which takes its own lock.
 * Registered as a scheduled activity, it removes every six hours the transactions that have been
 * finished for at least a day.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

using Codice.LogWrapper;

namespace Codice.CM.Data.Transactions
{
    class ExplicitTransactionCache : IScheduledActivity
    {
        internal IList<ExplicitTransaction> GetAllRunningTransactions()
        {
            IList<ExplicitTransaction> runningTransactions = new List<ExplicitTransaction>();

            foreach (ExplicitTransaction transaction in GetAllTransactions())
            {
                if (transaction.IsAlreadyFinished())
                    continue;

                runningTransactions.Add(transaction);
            }

            return runningTransactions;
        }

        /// <summary>
        /// Asserts that the id is not Constants.NO_TRANSACTION. When the id is missing,
        /// notFoundAction decides the outcome: None returns null, Fail logs and throws CmException,
        /// and both Create and CreateEvenIfExpired create a new transaction.
        /// </summary>
        internal ExplicitTransaction GetTransaction(Guid trId, TransactionNotFoundAction notFoundAction)
        {
            CmAssert.AssertFalse(trId.Equals(Constants.NO_TRANSACTION),
                "Explicit transaction expected, but found no transaction");

            lock (mSyncLock)
            {
                ExplicitTransaction transaction;
                if (mTransactions.TryGetValue(trId, out transaction))
                    return transaction;
            }

            switch (notFoundAction)
            {
                case TransactionNotFoundAction.None:
                    return null;

                case TransactionNotFoundAction.Fail:
                    mLog.InfoFormat("ORPHAN TRANSACTION FOUND!!!!!! ID = {0}", trId);
                    throw new CmException("ORPHAN_TRANSACTION");

                case TransactionNotFoundAction.Create:
                case TransactionNotFoundAction.CreateEvenIfExpired:
                    return CreateExplicitTransaction(trId);

                default:
                    throw new NotSupportedException(
                        string.Format("Transaction not found action '{0}' is not supported", notFoundAction));
            }
        }

        /// <summary>
        /// The lookup is repeated under the lock because GetTransaction releases the lock before
        /// creating, so two callers racing on the same id get the same instance.
        /// </summary>
        internal ExplicitTransaction CreateExplicitTransaction(Guid trId)
        {
            lock (mSyncLock)
            {
                ExplicitTransaction transaction;
                if (mTransactions.TryGetValue(trId, out transaction))
                {
                    mLog.DebugFormat("CreateExplicitTransaction -- Returned a transaction already created {0}", trId);
                    return transaction;
                }

                transaction = new ExplicitTransaction(trId);
                mTransactions.Add(trId, transaction);
                return transaction;
            }
        }

        /// <summary>
        /// CheckIsAbandoned changes state, so this scan also marks timed-out transactions as
        /// Abandoned. Ids that are already Abandoned are returned again on each call.
        /// </summary>
        internal List<Guid> FindAbandonedTransactions()
        {
            List<Guid> abandonedTransactions = new List<Guid>();

            foreach (ExplicitTransaction transaction in GetAllTransactions())
            {
                if (!transaction.CheckIsAbandoned())
                    continue;

                abandonedTransactions.Add(transaction.Id);
            }

            return abandonedTransactions;
        }

        /// <summary>
        /// An unknown id gives false, the same answer as for a running transaction.
        /// </summary>
        internal bool IsAlreadyFinishedTransaction(Guid trId)
        {
            ExplicitTransaction transaction;

            lock (mSyncLock)
            {
                if (!mTransactions.TryGetValue(trId, out transaction))
                    return false;
            }

            return transaction.IsAlreadyFinished();
        }

        /// <summary>
        /// Must be called for the cleaner to run; the interval is 21600000 ms, which is six hours.
        /// </summary>
        internal void InitializeOldFinishedCleaner()
        {
            ActivityScheduler.Get().RegisterActivity(this, 
                SIX_HOURS_IN_MILLISECONDS, 
                "SQL ExplicitTransactions");
        }

        void IScheduledActivity.Execute()
        {
            CleanOldFinishedTransactions();
        }

        /// <summary>
        /// GetFinishElapsedTime returns -1 unless the transaction is Finished, so only finished
        /// transactions are removed. Example: one finished 86400000 ms ago is removed, while one
        /// finished 86399999 ms ago stays until a later run. Ids are gathered first and then
        /// removed under a single lock.
        /// </summary>
        void CleanOldFinishedTransactions()
        {
            List<Guid> toClean = new List<Guid>();

            foreach (ExplicitTransaction transaction in GetAllTransactions())
            {
                int elapsed = transaction.GetFinishElapsedTime();
                if (elapsed >= FINISHED_TIME_OUT)
                {
                    toClean.Add(transaction.Id);

                    mLog.DebugFormat("ETM -- Finished To Clean. Elapsed time since finish {0} > {1} , Id = {2}",
                        elapsed, FINISHED_TIME_OUT, transaction.Id);
                }
            }

            if (toClean.Count == 0)
                return;

            lock (mSyncLock)
            {
                foreach (Guid id in toClean)
                {
                    mTransactions.Remove(id);
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate and call into transactions without holding the
        /// cache lock while the dictionary changes.
        /// </summary>
        List<ExplicitTransaction> GetAllTransactions()
        {
            lock (mSyncLock)
            {
                return new List<ExplicitTransaction>(mTransactions.Values);
            }
        }

        readonly Dictionary<Guid, ExplicitTransaction> mTransactions =
            new Dictionary<Guid, ExplicitTransaction>();

        readonly object mSyncLock = new object();

        const int FINISHED_TIME_OUT = 86400000;
        const int SIX_HOURS_IN_MILLISECONDS = 21600000;

        static readonly ILog mLog = LogManager.GetLogger("Transaction");
    }
}

/*
 * Tracks the state and timing of one explicit transaction identified by a Guid. Status changes
 * happen under mSyncLock. UpdateAccess refreshes the last-access tick only while the transaction
 * is Available. CheckIsAbandoned turns the transaction Abandoned once it has gone unused longer
 * than its time limit. SetAsFinished marks it Finished and stamps the finish time that
 * GetFinishElapsedTime later measures. All times are Environment.TickCount milliseconds compared
 * by int subtraction.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using Codice.LogWrapper;

namespace Codice.CM.Data.Transactions
{
    internal class ExplicitTransaction
    {
        internal TransactionStatus Status { get { return mStatus; } }

        internal ExplicitTransaction(Guid trId)
        {
            Id = trId;
        }

        /// <summary>
        /// Counts as an access, so fetching the area keeps an available transaction from being
        /// judged abandoned.
        /// </summary>
        internal TransactionArea GetTransactionArea()
        {
            UpdateAccess();
            return mData;
        }

        internal int GetTotalTransactionTime()
        {
            int ticksNow = Environment.TickCount;

            return ticksNow - mTranstionStart;
        }

        internal void UpdateAccess()
        {
            lock (mSyncLock)
            {
                if (mStatus != TransactionStatus.Available)
                    return;

                mLastAccess = Environment.TickCount;
            }
        }

        internal bool IsAvalilable()
        {
            lock (mSyncLock)
            {
                return (mStatus == TransactionStatus.Available);
            }
        }

        internal bool IsAlreadyFinished()
        {
            lock (mSyncLock)
            {
                return (mStatus == TransactionStatus.Finished);
            }
        }

        /// <summary>
        /// Finished is checked first, so a finished transaction is never reported abandoned, and
        /// once Abandoned the result stays true without measuring again. Example: with a limit of
        /// 60000 ms, a last access 60000 ms ago gives false, while 60001 ms gives true and changes
        /// the status.
        /// </summary>
        internal bool CheckIsAbandoned()
        {
            lock (mSyncLock)
            {
                if (mStatus == TransactionStatus.Finished)
                    return false;

                if (mStatus == TransactionStatus.Abandoned)
                    return true;

                int currentTicks = Environment.TickCount;
                int elapsed = currentTicks - mLastAccess;
                if (elapsed <= mTimeLimit)
                    return false;

                mStatus = TransactionStatus.Abandoned;
                mLog.DebugFormat(
                    "Find abandoned transaction {0}. Timeout {1}ms. Not used for {2}ms",
                    Id, mTimeLimit, elapsed);

                return true;
            }
        }

        internal void SetAsFinished()
        {
            lock (mSyncLock)
            {
                mLastAccess = Environment.TickCount;
                mStatus = TransactionStatus.Finished;
            }
        }

        internal int GetTimeLimit()
        {
            lock (mSyncLock)
            {
                if (mStatus != TransactionStatus.Available)
                    return -1;

                return mTimeLimit;
            }
        }

        /// <summary>
        /// Returns the previous limit, or -1 without changing anything when the transaction is not
        /// Available. The new limit is measured from the last access in CheckIsAbandoned.
        /// </summary>
        internal int UpdateTimeLimit(int limit)
        {
            int prevLimit;

            lock (mSyncLock)
            {
                if (mStatus != TransactionStatus.Available)
                    return -1;

                prevLimit = mTimeLimit;
                mTimeLimit = limit;
            }

            mLog.DebugFormat("New transaction time limit {1} for transaction [{0}]", Id, limit);

            return prevLimit;
        }

        /// <summary>
        /// Milliseconds since SetAsFinished, or -1 while the transaction is not Finished. The
        /// cache's cleaner uses this value to drop old finished transactions.
        /// </summary>
        internal int GetFinishElapsedTime()
        {
            lock (mSyncLock)
            {
                if (mStatus != TransactionStatus.Finished)
                    return -1;

                int elapsed = Environment.TickCount - mLastAccess;

                return elapsed;
            }
        }

        readonly int mTranstionStart = Environment.TickCount;
        readonly TransactionArea mData = new TransactionArea();
        readonly object mSyncLock = new object();

        /// <summary>
        /// Read from server configuration when the transaction is constructed, so each transaction
        /// starts with the timeout in effect at its creation.
        /// </summary>
        int mTimeLimit = ServerConf.Get().GetTransactionTimeout();
        int mLastAccess = Environment.TickCount;

        TransactionStatus mStatus;

        internal readonly Guid Id;

        static readonly ILog mLog = LogManager.GetLogger("Transaction");
    }
}

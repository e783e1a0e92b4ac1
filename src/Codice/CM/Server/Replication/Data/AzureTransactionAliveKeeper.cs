/*
 * Throttles remote keep-alive calls for one replication transaction, so frequent callers, possibly
 * on several threads, reach the remote handler at most once per interval. The interval is
 * recomputed from each reply as a quarter of the returned value, and a failed call rolls back the
 * timestamp.
 */
using System;

using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication.Data
{
    internal class AzureTransactionAliveKeeper
    {
        internal AzureTransactionAliveKeeper(
            Guid trId, RemoteCallContext remoteCallContext, IReplicationHandler replicationHandler)
        {
            mTrId = trId;
            mRemoteCallContext = remoteCallContext;
            mReplicationHandler = replicationHandler;
        }

        internal void KeepTransactionAlive()
        {
            int currentTime = Environment.TickCount;

            int previousLastTime;
            lock (mSyncLock)
            {
                // Example: with the 10000 ms interval, a call 4000 ms after the last update
                // returns here. The timestamp is advanced inside the lock before the remote call,
                // so concurrent callers skip while the call runs outside the lock.
                if (currentTime - mLastUpdateTime < mUpdateFrequency)
                    return;

                previousLastTime = mLastUpdateTime;
                mLastUpdateTime = currentTime;
            }

            int sleepTime = KeepAlive();

            lock (mSyncLock)
            {
                if (sleepTime == -1)
                {
                    // Restore previous transaction time
                    mLastUpdateTime = previousLastTime;
                }

                // Example: a reply of 20000 gives a 5000 ms interval. After a failure, Floor(-1 /
                // 4.0) is -1, so the restored timestamp lets the next call retry at once.
                mUpdateFrequency = (int)Math.Floor(sleepTime / 4.0);
            }
        }

        private int KeepAlive()
        {
            // The remote call runs under the transaction id, and any exception is logged and
            // turned into -1 instead of being thrown.
            mRemoteCallContext.Set(mTrId);
            try
            {
                return mReplicationHandler.KeepTransactionAlive();
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "Keep alive transaction {0} fails. Error: {1}.", mTrId, e.Message);

                return -1;
            }
        }

        object mSyncLock = new object();

        int mUpdateFrequency = 10000;
        /// <summary>
        /// This starts at construction time, so no keep-alive is sent until the initial 10000 ms
        /// interval has passed.
        /// </summary>
        int mLastUpdateTime = Environment.TickCount;

        readonly Guid mTrId;
        readonly RemoteCallContext mRemoteCallContext;
        readonly IReplicationHandler mReplicationHandler;

        static readonly ILog mLog = LogManager.GetLogger("Azure");
    }
}

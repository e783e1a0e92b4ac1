/*
 * Pools client connections for one URL, guarding all pool state with mSyncLock and using Monitor
 * wait and pulse to block and wake callers. GetConnection reuses the most recently released
 * connection that is still alive and closes dead ones it meets. Otherwise it creates a new
 * connection once the active count is below ClientConnectionPool.MaxOpenConnections, and waits
 * while at that cap. ReleaseConnection returns a connection with a fresh control time,
 * PurgeConnections closes idle ones past the keep-alive, and each close lowers the count and wakes
 * waiters. Static test switches can make releases close connections instead of pooling them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;


namespace PlasticPipe.Client
{
    public class HostConnectionPool
    {
        public HostConnectionPool(string url)
        {
            mUrl = url;
        }

        /// <summary>
        /// With a frequency of 1, n % 1 is always 0, so every release closes its connection.
        /// </summary>
        public static void CloseConnectionsAfterRequestsForTesting()
        {
            SetCloseConnectionAfterRequestFrequencyForTesting(1);
        }

        /// <summary>
        /// The fields are static, so this affects every pool. With frequency 3, releases number 3,
        /// 6, 9 and so on close their connection and the others are pooled.
        /// </summary>
        public static void SetCloseConnectionAfterRequestFrequencyForTesting(int frequency)
        {
            mbReuseConnections = false;
            mCloseConnectionAfterReleaseFrequency = frequency;
            mLog.DebugFormat("Close connection after {0} requests.", frequency);
        }

        internal IClientConnection GetConnection(
            PlasticServer plasticServer,
            IConnectionCreator connectionCreator,
            int connTimeoutMillisec)
        {
            IClientConnection connection = null;

            lock(mSyncLock)
            {
                // LOOP: We're looping because the connection we get might be expired
                while (true)
                {
                    if (mStandardConnectionPool.Count > 0)
                    {
                        // Taking from the end makes the pool last-in first-out.
                        connection = mStandardConnectionPool[mStandardConnectionPool.Count - 1];
                        mStandardConnectionPool.RemoveAt(mStandardConnectionPool.Count - 1);

                        if (connection.IsAlive())
                            return connection;

                        // Closing lowers the active count; the loop then tries the next pooled
                        // connection.
                        DoCancelConnection(connection);
                        continue;
                    }


                    // The count includes pooled idle connections as well as lent ones. An empty
                    // pool at the cap therefore means every connection is lent out, so the caller
                    // waits for a release or a cancel to pulse the lock.
                    if (mActiveConnections < ClientConnectionPool.MaxOpenConnections)
                        break;

                    mLog.DebugFormat("waiting for a connection to be freed <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
                    Monitor.Wait(mSyncLock);
                }
            }

            // The connection is created outside the lock so a slow connect doesn't block other
            // callers. The count rises only after creation succeeds, so a throwing creator leaves
            // it unchanged.
            connection = connectionCreator.CreateConnection(plasticServer, this, connTimeoutMillisec);

            lock (mSyncLock)
            {
                mActiveConnections++;
            }

            return connection;
        }

        internal void ReleaseConnection(IClientConnection conn)
        {
            mReleasedConnectionsForTesting++;
            if (!mbReuseConnections)
            {
                if(mReleasedConnectionsForTesting % mCloseConnectionAfterReleaseFrequency == 0)
                {
                    CancelConnection(conn);
                    return;
                }
            }

            lock (mSyncLock)
            {
                // The control time marks when the connection went idle, and PurgeConnections
                // measures keep-alive from it.
                conn.SetControlTime(DateTime.Now);

                mStandardConnectionPool.Add(conn);
                Monitor.PulseAll(mSyncLock);
            }
        }

        internal void CancelConnection(IClientConnection conn)
        {
            lock (mSyncLock)
            {
                DoCancelConnection(conn);
            }
        }

        internal void PurgeConnections()
        {
            lock (mSyncLock)
            {
                // After a removal, i-- makes the loop check the item that shifted into slot i. In
                // testing mode every pooled connection is closed, whatever its age.
                for (int i = 0; i<mStandardConnectionPool.Count; i++)
                {
                    IClientConnection conn = mStandardConnectionPool[i];

                    if (!ClientConnectionPoolSetting.IsInTesting &&
                        IsStandardConnectionAlive(conn))
                        continue;

                    DoCancelConnection(conn);
                    mStandardConnectionPool.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Must be called with mSyncLock held, because Monitor.PulseAll throws otherwise. The count
        /// is lowered and waiters are woken before Close, so a failing Close (only logged) still
        /// frees the slot.
        /// </summary>
        void DoCancelConnection(IClientConnection conn)
        {
            try
            {
                mActiveConnections--;
                Monitor.PulseAll(mSyncLock);

                conn.Close();
                mLog.DebugFormat("Purging connection to {0}", mUrl);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to cancel connection to {0}. {1}",
                    mUrl, ex.Message);
            }
        }

        bool IsStandardConnectionAlive(IClientConnection conn)
        {
            return IsConnectionAlive(conn, ClientConnectionPool.KeepAliveSeconds);
        }

        bool IsConnectionAlive(IClientConnection conn, int keepAliveSeconds)
        {
            // A connection released at 10:00:00 with a 60-second keep-alive counts as alive
            // through 10:01:00.
            return (DateTime.Now - conn.GetControlTime()).TotalSeconds <= keepAliveSeconds;
        }

        static volatile int mReleasedConnectionsForTesting = 0;
        static volatile bool mbReuseConnections = true;
        static volatile int mCloseConnectionAfterReleaseFrequency = 0;

        string mUrl;

        int mActiveConnections;
        readonly object mSyncLock = new object();

        List<IClientConnection> mStandardConnectionPool =
            new List<IClientConnection>();

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}

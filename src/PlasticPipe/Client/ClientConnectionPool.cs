/*
 * Keeps one connection pool per server URL and can run a background thread that purges every pool
 * about every three seconds. GetConnection finds or lazily creates the pool for the server's
 * original URL in a table locked on itself. StartConnectionCollector starts the thread that
 * Shutdown later stops: Shutdown wakes it through the shared collector lock and then joins it. A
 * testing flag keeps the collector from starting or purging.
 */
using System;
using System.Collections;
using System.Threading;

namespace PlasticPipe.Client
{
        public static class ClientConnectionPool
        {
            public static void StartConnectionCollector()
            {
                // With the testing flag on, no thread is created, so mPoolThread stays null and a
                // later Shutdown does nothing.
                if (ClientConnectionPoolSetting.IsInTesting)
                    return;

                // Set before Start so the collector loop's first check sees true and does not exit
                // at once.
                mbRunCollectorThread = true;

                mPoolThread = new Thread(ConnectionCollector);

                mPoolThread.IsBackground = true;

                mPoolThread.Start();
            }

            public static void Shutdown()
            {
                if (mPoolThread != null)
                {
                    // Clearing the flag and pulsing under the lock the collector waits on means
                    // the collector either sees false before waiting or is woken early. It does
                    // not sleep out its timeout.
                    lock (mCollectorLock)
                    {
                        mbRunCollectorThread = false;
                        Monitor.PulseAll(mCollectorLock);
                    }

                    mPoolThread.Join();
                }
            }

            public static int MaxOpenConnections { get { return mMaxOpenConnections; } }
            public static int KeepAliveSeconds{ get {return mKeepAliveSeconds;}}

            public static IClientConnection GetConnection(
                PlasticServer plasticServer,
                IConnectionCreator connectionCreator,
                int connTimeoutMillisec)
            {
                return GetHostConnectionPool(plasticServer.OriginalUrl).GetConnection(
                    plasticServer, connectionCreator, connTimeoutMillisec);
            }

            public static void PurgeConnections()
            {
                lock (mPools)
                {
                    ICollection colectedPools = mPools.Values;

                    foreach (HostConnectionPool pool in colectedPools)
                        pool.PurgeConnections();
                }
            }

            static HostConnectionPool GetHostConnectionPool(string url)
            {
                lock (mPools)
                {
                    // Hashtable's indexer gives null for a missing key, which triggers creation.
                    // Check and insert share one lock, so two threads asking for a new URL get the
                    // same pool.
                    HostConnectionPool pool = (HostConnectionPool)mPools[url];

                    if (pool == null)
                    {
                        pool = new HostConnectionPool(url);
                        mPools[url] = pool;
                    }
                    return pool;
                }
            }

            static void ConnectionCollector()
            {
                // Held for the thread's whole life except inside Monitor.Wait, which releases it,
                // so purges run with this lock held.
                lock (mCollectorLock)
                {
                    LogInit.InitLogForConnectionCollectorThread();

                    if (ClientConnectionPoolSetting.IsInTesting)
                        return;

                    int lastConnectionCollectorRun = Environment.TickCount;

                    while (mbRunCollectorThread)
                    {
                        Monitor.Wait(mCollectorLock, ConnectionCollectorTimeout);

                        // Stops an early wake from purging. A pulse 1000 ms after the last run
                        // gives 1000 < 3000, so there is no purge, and the loop then exits on the
                        // cleared flag.
                        if (Environment.TickCount - lastConnectionCollectorRun >=
                            ConnectionCollectorTimeout)
                        {
                            if (ClientConnectionPoolSetting.IsInTesting)
                                return;

                            PurgeConnections();
                            lastConnectionCollectorRun = Environment.TickCount;
                        }
                    }
                }
            }

            const int MAX_CONNECTIONS = int.MaxValue;
            const int KEEP_ALIVE_SECONDS = 30;
            const int ConnectionCollectorTimeout = 3000;

            static DnsResolveNameToIp mDnsNameToIp = new DnsResolveNameToIp();
            static Hashtable mPools = new Hashtable();

            static object mCollectorLock = new object();

            static int mMaxOpenConnections = MAX_CONNECTIONS;
            static int mKeepAliveSeconds = KEEP_ALIVE_SECONDS;
            static bool mbRunCollectorThread = false;
            static Thread mPoolThread = null;
    }
}

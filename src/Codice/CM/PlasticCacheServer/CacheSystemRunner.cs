/*
 * Starts and stops the cache daemon. Init creates the CacheHandler and registers it as the
 * "CacheHandler" service on protocol servers configured from the remoting and network files. It
 * then starts background work on the shared LRU: a stats print every 30 seconds, an asynchronous
 * load of proxy-lru.dat, a disk refresh every 8 hours, a save every 3 minutes and a cache cleaner
 * bounded by the maximum cache size. CleanUp stops the servers and network and disposes those
 * workers, so it relies on Init having run first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Reflection;
using PlasticPipe.Client;
using PlasticPipe.Server;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Certificates;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.PlasticCacheServer
{
    internal class CacheSystemRunner : ISystemRunner
    {
        /// <summary>
        /// Only stores the settings; nothing starts until Init.
        /// </summary>
        internal CacheSystemRunner(
            string remotingFile,
            string networkFile,
            string dataPath,
            ProxyLeastRecentlyUsed lru,
            UInt64 maxCacheSizeInBytes)
        {
            mRemotingFile = remotingFile;
            mNetworkFile = networkFile;
            mDataPath = dataPath;
            mLru = lru;
            mMaxCacheSizeInBytes = maxCacheSizeInBytes;
        }

        public void Init(
            bool bInitInSeparateThread,
            Action stopMainLoop,
            ProcessChannel watchdogChannel)
        {
            int before = Environment.TickCount;

            ClientConnectionPool.StartConnectionCollector();
            WorkerThreadPool.Get().DontAbortThreadIfSocketCloses();

            mCacheHandler = new PlasticCacheServer.CacheHandler(mDataPath, mLru);

            StubList stubs = new StubList();
            stubs.RegisterHandler(CACHEHANDLER_SERVICE_NAME, mCacheHandler);

            mSocketBasedServers = StartPlasticProtocolServer.Start(
                stubs, mRemotingFile, mNetworkFile,
                ServerConf.Get().Port, ServerConf.Get().SslPort);

            AuthPerCall.DisableAuthPerCall();

            ConnectionFromClientList.StartCollector();

            // Startup time is measured in milliseconds from the start of Init using
            // Environment.TickCount.
            string message = string.Format(
                "plasticcached daemon up. " +
                "{0} {1} ms startup time. Data path: {2}",
                Assembly.GetExecutingAssembly().GetName().Version,
                (Environment.TickCount - before),
                mDataPath);

            mLog.Info(message);
            Console.WriteLine(message);

            ServerStatsActivity statsActivity = new ServerStatsActivity();

            // The callback catches its own exceptions, so a failed stats print only logs an error
            // instead of escaping on the timer thread; the first print happens immediately.
            mPrintServerStatusTimer = new Timer(
                e => {
                    try
                    {
                        ((IScheduledActivity)statsActivity).Execute();
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "Error printing stats: {0}",
                            ex.Message);
                    }
                },
                null,
                TimeSpan.Zero,
                TimeSpan.FromSeconds(30));

            // The LRU file sits directly under the data path and is shared by the loader, the
            // saver and the cleaner.
            string lruFile = Path.Combine(mDataPath, LRU_FILE);

            // Loading runs in a background task, so Init continues before the LRU is filled from
            // disk.
            LoadLruCacheFromDisk.Run(lruFile, mLru);

            mAutoRefreshLru = AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                mDataPath,
                mLru,
                TimeSpan.Zero,
                TimeSpan.FromHours(8));

            mAutoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                lruFile,
                mLru,
                TimeSpan.FromMinutes(3),
                new Codice.CM.Server.StandardMemoryLock(), null);

            mAutoCleanCache = AutoCleanCacheContent.StartNew(
                mDataPath,
                mMaxCacheSizeInBytes,
                lruFile,
                mLru,
                TimeSpan.FromMinutes(10),
                TimeSpan.FromMinutes(10), null, null);
        }

        /// <summary>
        /// Listening sockets stop first so no new calls arrive, then the connection collector, the
        /// remoting service and the network, and finally the LRU workers and the stats timer. Those
        /// workers are created only in Init, so CleanUp must follow Init.
        /// </summary>
        void ISystemRunner.CleanUp()
        {
            foreach (RunningSocketBasedServer socketServer in mSocketBasedServers)
            {
                socketServer.Server.Stop();
            }

            ConnectionFromClientList.StopCollector();

            ShutdownNetwork(mCacheHandler);

            mAutoSaveLru.Dispose();
            mAutoCleanCache.Dispose();
            mAutoRefreshLru.Dispose();
            mPrintServerStatusTimer.Dispose();
        }

        /// <summary>
        /// Disconnects the service object from remoting before stopping the network and
        /// unregistering channels.
        /// </summary>
        static void ShutdownNetwork(MarshalByRefObject cacheService)
        {
            RemotingServerControl.DisconnectService(cacheService);

            mLog.Info("Going to stop network");
            NetworkControl.StopNetwork();

            //Note. "Kill" or aborting this thread does not dispose remoting channels.
            //Needed to call this in some situations although the daemon is probably being closed
            //to avoid an exception in WorkerThreadPool when trying to exit application.
            RemotingServerControl.UnregisterChannels();
        }

        /// <summary>
        /// Builds a TCP remoting server with the same stub registration as Init, backed by the
        /// shared flexible buffer pool.
        /// </summary>
        static ServerBasedOnTcpSocket InitPlasticProtocolServer(
            PlasticCacheServer.CacheHandler cacheHandler)
        {
            mLog.Debug("Starting plasticprotocolo server");

            StubList stubs = new StubList();
            stubs.RegisterHandler(CACHEHANDLER_SERVICE_NAME, cacheHandler);

            return ServerBasedOnTcpSocket.ForRemoting(stubs, Codice.Utils.Buffers.FlexibleBufferPool.Shared);
        }

        string mRemotingFile;
        string mNetworkFile;
        string mDataPath;
        UInt64 mMaxCacheSizeInBytes;
        ProxyLeastRecentlyUsed mLru;

        PlasticCacheServer.CacheHandler mCacheHandler;

        Timer mPrintServerStatusTimer;
        AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;
        AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
        AutoCleanCacheContent mAutoCleanCache;
        object mCacheService;

        /// <summary>
        /// Name of the LRU persistence file inside the data path.
        /// </summary>
        const string LRU_FILE = "proxy-lru.dat";

        List<RunningSocketBasedServer> mSocketBasedServers =
            new List<RunningSocketBasedServer>();

        static readonly ILog mLog = LogManager.GetLogger("Daemon");

        /// <summary>
        /// Service name under which clients reach the CacheHandler.
        /// </summary>
        static string CACHEHANDLER_SERVICE_NAME = "CacheHandler";
    }
}

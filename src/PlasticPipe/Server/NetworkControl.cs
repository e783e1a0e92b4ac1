/*
 * Acts as a central switch for the server's network side. Listeners register an INetworkControl,
 * and the static methods pause, resume or stop accepting on every registered one. PauseNetwork
 * also closes all client connections. StopNetwork additionally empties the registry and shuts down
 * the worker thread pool, the network thread and the client connection pool. The list is guarded
 * by locking on the list itself.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using PlasticPipe.Client;

namespace PlasticPipe.Server
{
    public static class NetworkControl
    {
        /// <summary>
        /// Accepting is paused first, so no new connections arrive. Existing client connections are
        /// then closed outside the lock.
        /// </summary>
        public static void PauseNetwork()
        {
            lock(mNetworkControllers)
            {
                foreach (INetworkControl networkPause in mNetworkControllers)
                {
                    networkPause.PauseAccept();
                }
            }

            ConnectionFromClientList.CloseAll();
        }

        public static void PauseAccept()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkPause in mNetworkControllers)
                {
                    networkPause.PauseAccept();
                }
            }
        }

        public static void RestartNetwork()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkPause in mNetworkControllers)
                {
                    networkPause.RestartAccept();
                }
            }
        }

        /// <summary>
        /// After each controller is stopped the list is cleared, so later Register calls start from
        /// an empty list. Each shutdown step runs in its own try block, so a failure is logged and
        /// the next step still runs, in the order worker pool, network thread, client connection
        /// pool.
        /// </summary>
        public static void StopNetwork()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkPause in mNetworkControllers)
                {
                    networkPause.Stop();
                }

                mNetworkControllers.Clear();
            }

            try
            {
                WorkerThreadPool.Stop();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to stop thread pool. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }

            try
            {
                NetworkThread.Stop();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to stop network thread. {0}", ex.Message);
            }

            try
            {
                ClientConnectionPool.Shutdown();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to stop client connection pool. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds without checking for duplicates, so a controller registered twice receives every
        /// pause, restart and stop twice.
        /// </summary>
        internal static void Register(INetworkControl networkPause)
        {
            lock (mNetworkControllers)
            {
                mNetworkControllers.Add(networkPause);
            }
        }

        static List<INetworkControl> mNetworkControllers = new List<INetworkControl>();

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}

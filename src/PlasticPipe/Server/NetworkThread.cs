/*
 * A single background thread pulls client connections from a queue and calls ReceiveAsync on each
 * in turn. Enqueue adds a connection and pulses the queue's monitor to wake the thread. Stop sets
 * the exit flag, pulses and clears the singleton, so the next Enqueue creates a new instance with
 * a new thread. The queue object serves as both the lock and the wait handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class NetworkThread
    {
        internal interface IConnectionFromClient
        {
            void ReceiveAsync();
        }

        /// <summary>
        /// If the fetched instance has already been told to exit, the loop releases the lock and
        /// fetches again. Because Stop also clears mInstance, Get then builds a fresh instance with
        /// its own thread.
        /// </summary>
        internal static void Enqueue(IConnectionFromClient conn)
        {
            while (true)
            {
                NetworkThread instance = Get();
                lock(instance.mConns)
                {
                    if (instance.mbExit)
                        continue;

                    instance.mConns.Enqueue(conn);
                    Monitor.Pulse(instance.mConns);
                    return;
                }
            }
        }

        public static void Stop()
        {
            lock (Get().mConns)
            {
                Get().mbExit = true;
                Monitor.Pulse(Get().mConns);
                mInstance = null;
            }
        }

        /// <summary>
        /// Waits on the queue only when it is empty. The exit flag is checked after waking and
        /// again outside the lock. An exception from ReceiveAsync is logged at info level and the
        /// loop continues with the next connection.
        /// </summary>
        void Run()
        {
            LogInit.InitLogForNetworkThread();

            while (!mbExit)
            {
                IConnectionFromClient conn;
                lock(mConns)
                {
                    if (mConns.Count == 0)
                        Monitor.Wait(mConns);

                    if (mbExit)
                        return;

                    conn = mConns.Dequeue();
                }

                if (mbExit)
                    return;

                try
                {
                    conn.ReceiveAsync();
                }
                catch(Exception ex)
                {
                    mLog.InfoFormat("NetworkThread.Run: ReceiveAsync failed. {0} {1}", ex.GetType(), ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }

            //stopped!
            mInstance = null;
        }

        /// <summary>
        /// Double-checked creation under mLock; constructing the instance also starts its thread.
        /// </summary>
        static NetworkThread Get()
        {
            if (mInstance == null)
            {
                lock(mLock)
                {
                    if (mInstance == null)
                        mInstance = new NetworkThread();
                }
            }

            return mInstance;
        }

        NetworkThread()
        {
            Thread thread = new Thread(Run);
            // Marked as background so the thread does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        bool mbExit;

        Queue<IConnectionFromClient> mConns = new Queue<IConnectionFromClient>();

        readonly static ILog mLog = LogManager.GetLogger("Channel");

        static NetworkThread mInstance = null;
        static object mLock = new object();
    }
}

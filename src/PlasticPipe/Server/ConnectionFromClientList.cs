/*
 * Keeps a process-wide registry of client connections and runs a background collector thread that
 * closes stale ones. Connections are registered with Add and taken out with Remove, and every
 * access to the shared list happens under one static lock. The bulk operations copy or swap the
 * list first, so FinishConn runs outside that lock. The collector wakes every 60 seconds, takes a
 * snapshot of the list and applies three timeout rules until StopCollector pulses it.
 * TimeInBeginReceive gives a connection a thread-safe measure of how long it has sat idle in a
 * receive wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace PlasticPipe.Server
{
    public static class ConnectionFromClientList
    {
        /// <summary>
        /// Lifecycle stage a connection reports; the collector treats SslAuth specially and allows
        /// at most 10 seconds in it.
        /// </summary>
        [ObfuscationAttribute(Exclude=true)]
        public enum Status
        {
            Waiting,
            SslAuth,
            Active
        }

        /// <summary>
        /// Contract the list and the collector rely on: FinishConn closes the connection, and the
        /// getters feed the collector's timeout checks.
        /// </summary>
        public interface IConnection
        {
            void FinishConn();
            /// <summary>
            /// Milliseconds spent idle in a receive wait; the collector closes the connection once
            /// this exceeds 60000.
            /// </summary>
            int GetMsecWaitingInBeginReceive();
            long GetId();
            Status GetCurrentStatus();
            DateTime GetDateCreated();
            DateTime GetDateEnteredCurrentStatus();
            string GetClientAddress();
            string GetLocalEndPoint();
            long GetRequestAttendedCount();
        }

        /// <summary>
        /// Measures idle time inside a receive wait, pausing while a method is processed. Example:
        /// Enter at tick 1000 makes GetMsecs return 3000 at tick 4000; after EnterMethod it returns
        /// 0; LeaveMethod at tick 5000 restarts the clock, so tick 6000 gives 1000.
        /// </summary>
        internal class TimeInBeginReceive
        {
            internal void Enter()
            {
                lock (mLock)
                {
                    mbInside = true;
                    mStartTime = Environment.TickCount;
                }
            }

            internal void Leave()
            {
                lock (mLock)
                {
                    mbInside = false;
                }
            }

            internal void EnterMethod()
            {
                lock (mLock)
                {
                    mbProcessingMethod = true;
                }
            }

            internal void LeaveMethod()
            {
                lock (mLock)
                {
                    mbProcessingMethod = false;
                    // Restarting the clock here makes idle time count from the end of the last
                    // method, not from when the receive wait began.
                    mStartTime = Environment.TickCount;
                }
            }

            /// <summary>
            /// Returns 0 outside a receive wait or while a method runs, so only real idle time can
            /// reach the collector's limit.
            /// </summary>
            internal int GetMsecs()
            {
                lock (mLock)
                {
                    if (!mbInside)
                        return 0;

                    if (mbProcessingMethod)
                        return 0;

                    return Environment.TickCount - mStartTime;
                }
            }

            object mLock = new object();

            bool mbInside = false;
            bool mbProcessingMethod = false;
            int mStartTime;
        }

        /// <summary>
        /// Guards mList, and the collector also takes it when it copies the list.
        /// </summary>
        static object mLock = new object();
        static List<IConnection> mList = new List<IConnection>();
        static Collector mCollector;

        /// <summary>
        /// Creates a new collector on each call and starts its thread; StopCollector acts only on
        /// the most recent one.
        /// </summary>
        public static void StartCollector()
        {
            mCollector = new Collector();
            mCollector.Run();
        }

        /// <summary>
        /// Does nothing if StartCollector was never called.
        /// </summary>
        public static void StopCollector()
        {
            if (mCollector != null)
                mCollector.Stop();
        }

        public static int GetCount()
        {
            lock (mLock)
            {
                return mList.Count;
            }
        }

        public static void Add(IConnection conn)
        {
            lock (mLock)
            {
                mList.Add(conn);
            }
        }

        /// <summary>
        /// Swaps in an empty list under the lock and then finishes the detached connections outside
        /// it, so the registry is empty when the method returns whatever FinishConn does.
        /// </summary>
        public static void ResetForTesting()
        {
            List<IConnection> cloneList;

            lock (mLock)
            {
                cloneList = mList;
                mList = new List<IConnection>();
            }

            foreach (IConnection conn in cloneList)
            {
                conn.FinishConn();
            }
        }

        /// <summary>
        /// Unlike ResetForTesting, this leaves the list in place and only finishes a copy of it.
        /// </summary>
        public static void CloseAll()
        {
            List<IConnection> cloneList;

            lock (mLock)
            {
                cloneList = new List<IConnection>(mList);
            }

            foreach (IConnection conn in cloneList)
            {
                conn.FinishConn();
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate over it while connections are added or removed.
        /// </summary>
        public static List<IConnection> GetConnections()
        {
            lock(mLock)
            {
                return new List<IConnection>(mList);
            }
        }

        internal static void Remove(IConnection conn)
        {
            lock (mLock)
            {
                mList.Remove(conn);
            }
        }

        /// <summary>
        /// Background sweeper; its own lock and mbFinish coordinate shutdown with Stop.
        /// </summary>
        class Collector
        {
            Object mLock = new Object();
            bool mbFinish = false;
            Thread mThread;

            internal void Run()
            {
                mThread = new Thread(ThreadProc);
                mThread.Start();
            }

            /// <summary>
            /// Setting the flag and pulsing under the same lock means the thread either sees
            /// mbFinish before it waits or is woken from the wait; Join then blocks until the
            /// thread exits.
            /// </summary>
            internal void Stop()
            {
                int iStart = Environment.TickCount;

                lock(mLock)
                {
                    mbFinish = true;
                    Monitor.Pulse(mLock);
                }

                mThread.Join();

                mLog.DebugFormat("Connection collector finished in {0} ms",
                    Environment.TickCount - iStart);
            }

            void ThreadProc()
            {
                while (true)
                {
                    try
                    {
                        lock (mLock)
                        {
                            if (mbFinish)
                                break;

                            // Wait returns true only when pulsed, which means Stop was called;
                            // after a 60-second timeout it returns false and a sweep runs.
                            if (Monitor.Wait(mLock, 60000))
                            {
                                mLog.Info("Thread finishing");
                                break;
                            }
                        }

                        List<IConnection> clonedList;
                        // Copies the list under the outer class's lock, so the per-connection
                        // checks and FinishConn calls don't hold that lock.
                        lock (ConnectionFromClientList.mLock)
                        {
                            clonedList = new List<IConnection>(
                                    ConnectionFromClientList.mList);
                        }

                        mLog.InfoFormat("{0} connections in the list", clonedList.Count);

                        foreach (IConnection conn in clonedList)
                        {
                            // Idle rule: more than 60000 ms in a receive wait with no method
                            // running.
                            if (conn.GetMsecWaitingInBeginReceive() > 60000)
                            {
                                mLog.InfoFormat("Connection [{0}] has been waiting for more than 60 secs doing nothing... closing",
                                    conn.GetId());
                                conn.FinishConn();
                            }

                            if(conn.GetCurrentStatus() == Status.SslAuth)
                            {
                                // SslAuth rule: more than 10 seconds since the connection entered
                                // its current status, measured with DateTime.Now.
                                if ((DateTime.Now - conn.GetDateEnteredCurrentStatus()).TotalSeconds > 10)
                                {
                                    mLog.InfoFormat("Connection [{0}] has been waiting for more than 10 secs in SSL Auth. Closing",
                                        conn.GetId());
                                    conn.FinishConn();
                                }
                            }

                            // Zero-request rule: a connection that has attended no request 10
                            // seconds after creation is closed, whatever its status.
                            if(conn.GetRequestAttendedCount() == 0)
                            {
                                if ((DateTime.Now - conn.GetDateCreated()).TotalSeconds > 10)
                                {
                                    mLog.InfoFormat("Connection [{0}] has been waiting for more than 10 seconds and didn't process a single request. Closing.",
                                        conn.GetId());
                                    conn.FinishConn();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception is only logged by message, and the loop goes back to
                        // waiting, so one failing connection doesn't end the collector.
                        mLog.ErrorFormat("Error happened in connection collector thread: {0}",
                            ex.Message);
                        continue;
                    }
                }
            }

            static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger(
                "ConnectionFromClientList.Collector");
        }
    }
}

/*
 * Runs queued requests for client connections on a process-wide pool of background threads.
 * EnqueueWork queues a work item and either pulses a free thread or starts new ones; each
 * WorkerThread loops on GetWork and runs the item's method, recorded in ThreadsAttendingMethod
 * meanwhile, which yields busy times and the thread serving a connection. Idle threads wait up to
 * 60 s, then leave if more than MinThreads remain. Locks are taken as mGlobalLock, then the queue,
 * then the attending list. Free sets the stopped flag, empties the queue and wakes every waiter.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class WorkerThreadPool
    {
        /// <summary>
        /// -1 means unset; the private constructor replaces both with values derived from the
        /// processor count.
        /// </summary>
        int MaxThreads = -1;
        int MinThreads = -1;

        /// <summary>
        /// Milliseconds an idle thread waits for a pulse before it considers leaving.
        /// </summary>
        const int ThreadWaitTime = 60000;

        /// <summary>
        /// Read only by TryToAbortThreadForConnection, which returns at once when this is false.
        /// </summary>
        bool mbAbortThreadIfSocketCloses = true;
        ThreadsAttendingMethod mThreadsAttendingMethod =
            new ThreadsAttendingMethod();

        /// <summary>
        /// The queue is also the lock and Monitor object guarding the queue, mThreadsCreated,
        /// mFreeThreads and mbStopped.
        /// </summary>
        Queue<WorkItem> mEnqueuedWorkItems = new Queue<WorkItem>();
        /// <summary>
        /// Threads counted against MaxThreads and MinThreads; a thread is added before it starts
        /// and removed when it leaves or is given up for a closed connection.
        /// </summary>
        List<Thread> mThreadsCreated = new List<Thread>();

        /// <summary>
        /// Number of threads currently inside GetWork, counted on entry and uncounted in its
        /// finally; EnqueueWork compares the queue length against it.
        /// </summary>
        long mFreeThreads = 0;

        bool mbStopped = false;

        static readonly ILog mLog = LogManager.GetLogger("WorkerThreadPool");
        static readonly ILog mChannelLog = LogManager.GetLogger("Channel");

        static WorkerThreadPool mSharedPool;
        static object mGlobalLock = new object();

        public static WorkerThreadPool Get()
        {
            // Creates the pool on first use, and again after Free has cleared it.
            lock (mGlobalLock)
            {
                if (mSharedPool == null)
                    mSharedPool = new WorkerThreadPool();
            }

            return mSharedPool;
        }

        public static void Stop()
        {
            lock (mGlobalLock)
            {
                if (mSharedPool == null)
                    return;

                // Free clears mSharedPool, so a later Get builds a new pool.
                mSharedPool.Free();
            }
        }

        public string GetStatus()
        {
            lock (mEnqueuedWorkItems)
            {
                // e.g. "3 requests enqueued. 32 worker threads (0 free)".
                return string.Format("{0} requests enqueued. {1} worker threads ({2} free)",
                    mEnqueuedWorkItems.Count, mThreadsCreated.Count, mFreeThreads);
            }
        }

        public void GetStatus(
            out int enqueuedWorkItemsCount, out int runningThreadsCount, out long freeThreads)
        {
            lock (mEnqueuedWorkItems)
            {
                enqueuedWorkItemsCount = mEnqueuedWorkItems.Count;
                runningThreadsCount = mThreadsCreated.Count;
                freeThreads = mFreeThreads;
            }
        }

        internal void Free()
        {
            lock (mGlobalLock)
            {
                List<Thread> threads;

                lock (mEnqueuedWorkItems)
                {
                    // Set before the pulse so that every waiter woken by PulseAll sees it and
                    // GetWork returns null.
                    mbStopped = true;
                    mEnqueuedWorkItems.Clear();

                    // Copied so the joins below run after the queue lock is released; woken
                    // threads need that lock to return from their wait, so joining while holding
                    // it would make each Join wait out its full timeout.
                    threads = new List<Thread>(mThreadsCreated);

                    Monitor.PulseAll(mEnqueuedWorkItems);
                    mThreadsCreated.Clear();
                }

                mLog.DebugFormat("WorkerThreadPool finishing. Finishing {0} threads", threads.Count);

                foreach (Thread t in threads)
                {
                    // Threads still running a request after 100 ms are left to end it: they are
                    // background threads, and this runtime cannot abort a thread.
                    t.Join(100);
                }

                mLog.DebugFormat("WorkerThreadPool. {0} threads finished", threads.Count);

                // Only the shared instance is cleared; mGlobalLock stays held through the joins,
                // so Get blocks until they finish.
                if (this == mSharedPool)
                    mSharedPool = null;
            }
        }

        internal void EnqueueWork(
            IConnectionFromClient conn, ThreadStart threadStart)
        {
            lock (mEnqueuedWorkItems)
            {
                // After Free, every new request is refused with an exception.
                if (mbStopped)
                    throw new Exception("Server channel stopped");

                WorkItem workItem = new WorkItem();
                workItem.Method = threadStart;
                workItem.Conn = conn;

                mEnqueuedWorkItems.Enqueue(workItem);
                mLog.DebugFormat("Enqueued new work. Enqueued: {0} Worker threads: {1} ({2} free). conn {3,4}",
                            mEnqueuedWorkItems.Count, mThreadsCreated.Count, mFreeThreads, conn.GetConnId());

                // Enough free threads to cover the queue: e.g. 2 free and the queue now at 2 means
                // one Pulse wakes a waiter and no thread is started; at 3 a thread would be
                // started.
                if (mEnqueuedWorkItems.Count <= mFreeThreads)
                {
                    // Drop pulse if enqueued requests <= freeThreads
                    mLog.DebugFormat("There are {0} free threads - not starting a new one. Enqueued: {1}. conn {2,4}",
                        mFreeThreads, mEnqueuedWorkItems.Count, conn.GetConnId());

                    Monitor.Pulse(mEnqueuedWorkItems);
                    return;
                }

                // start a new thread
                if (StartPoolThread())
                    return;

                // When no thread can be started, the item stays queued and is taken by the next
                // thread that reaches GetWork.
                mLog.DebugFormat("Max threads have been reached. No new thread is created. Waiting for a free thread. conn {0,4}", conn.GetConnId());
            }
        }

        public int GetMaxThreads()
        {
            return MaxThreads;
        }

        public void SetMaxThreads(int val)
        {
            MaxThreads = val;
            mLog.InfoFormat("ThreadPool MaxThreads = {0}", val);
        }

        public void SetMinThreads(int val)
        {
            MinThreads = val;
            mLog.InfoFormat("ThreadPool MinThreads = {0}", val);
        }

        //Method abort is long time ago depreciated and therefore method DontAbortThreadIfSocketCloses 
        //is kept for compatibility reasons only. 
        //See https://docs.microsoft.com/en-us/dotnet/api/system.threading.thread.abort
        public void DontAbortThreadIfSocketCloses()
        {
            mbAbortThreadIfSocketCloses = false;
        }

        public void AbortThreadIfSocketCloses()
        {
            mbAbortThreadIfSocketCloses = true;
        }

        public bool AllThreadsBusyMoreThanTheseSeconds(int sec)
        {
            // Below MaxThreads the pool can still grow, so it never counts as saturated.
            if (mThreadsCreated.Count < MaxThreads)
                return false;

            // True only when at least as many methods are running as there are threads and each of
            // them has run for at least sec seconds.
            return mThreadsAttendingMethod.AllBusyMoreThanTheseSeconds(sec, mThreadsCreated.Count);
        }

        public int NumOfThreadsBusyMoreThanTheseSeconds(int sec)
        {
            // Counts the methods that have been running for strictly longer than sec seconds.
            return mThreadsAttendingMethod.NumOfThreadsBusyMoreThanTheseSeconds(sec);
        }

        internal void TryToAbortThreadForConnection(IConnectionFromClient conn)
        {
            // With the flag off, the thread serving the connection is left alone and stays in the
            // count.
            if (!mbAbortThreadIfSocketCloses)
                return;

            ThreadsAttendingMethod.ThreadAttendingMethod runningThread = null;

            lock (mEnqueuedWorkItems)
            {
                // Problem visible in Windows, not in Linux, cli.
                // with ObjectRetrievalTestRunner 31:
                // ApplyToImage() does a CopyObjects(input) and the transfer takes
                // more than the PingTimeout+PingWaitTimeout, so a client side socket is closed.
                // On Windows, the socket abort does seem to take down the client as well,
                // whereas in Unix only the server thread dies... for reasons.
                // I found no proper way to avoid the thread from being killed, so here I am,
                // occasionally we'll kill the walrus
                // Plus don't leave a thread there, it's requested socket will start crashing
                // later on

                runningThread = mThreadsAttendingMethod.FindByConn(conn);
                // No running method belongs to this connection, because its request is still
                // queued or already finished, so there is no thread to give up.
                if (runningThread == null)
                    return;

                // Removed from the count, so a replacement starts if work is waiting while this
                // thread is busy with the closed connection.
                mThreadsCreated.Remove(runningThread.RunningThread);
                mLog.DebugFormat("Thread {0} aborted. {1} still running",
                    runningThread.RunningThread.ManagedThreadId, mThreadsCreated.Count);

                // A replacement is started only when requests are waiting; otherwise the counted
                // pool just shrinks by one.
                if (mEnqueuedWorkItems.Count > 0)
                {
                    if (StartPoolThread())
                    {
                        mLog.DebugFormat("New thread created during abort to attend queued requests. {0}",
                            GetStatus());
                    }
                }
            }

            CallLog.SetAborted(runningThread.RunningThread);
            int initTime = Environment.TickCount;
            int threadId = runningThread.RunningThread.ManagedThreadId;
            // since we don't want to touch the socket, pass by the threadpool's locking.
            // This runtime cannot abort a thread (Thread.Abort throws), so the thread ends the
            // request by itself on the closed socket and then goes back to wait for work.
            try
            {
                mLog.WarnFormat("Thread {0} left to end its request in {1} ms. conn {2,4}", threadId, Environment.TickCount - initTime, conn.GetConnId());
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("There was a problem trying to abort thread id {0}. conn {1,4}. {2}",
                    threadId, conn.GetConnId(), e.Message);
                mLog.Debug(e.StackTrace);
            }
        }

        internal interface IConnectionFromClient
        {
            /// <summary>
            /// Checked when an item is dequeued; a dead connection's request is dropped rather than
            /// run.
            /// </summary>
            bool IsAlive();
            /// <summary>
            /// Used only in log lines here.
            /// </summary>
            long GetConnId();
        }

        WorkItem GetWork()
        {
            lock (mEnqueuedWorkItems)
            {
                // The thread counts as free while waiting or dequeuing; the finally below uncounts
                // it on every exit path.
                mFreeThreads++;

                try
                {
                    while (true)
                    {
                        WorkItem workItem = null;

                        if (mEnqueuedWorkItems.Count > 0)
                            workItem = DequeueWork();

                        if (workItem != null)
                            return workItem;

                        // Wait releases the queue lock while blocked and returns true on a pulse,
                        // false after 60 s; a pulse whose item another thread already took simply
                        // loops back to the check above.
                        if (Monitor.Wait(mEnqueuedWorkItems, ThreadWaitTime))
                        {
                            if (mbStopped)
                            {
                                mLog.DebugFormat("Thread pool stopped. Thread leaving");
                                return null;
                            }

                            continue;
                        }

                        // Timed out: the thread leaves only if the pool is stopped or above
                        // MinThreads; otherwise it waits again.
                        if (ReleaseThread(Thread.CurrentThread))
                            break;
                    }

                    return null;
                }
                finally
                {
                    mFreeThreads--;
                }
            }
        }

        bool StartPoolThread()
        {
            // Must be called with the queue lock held, as both callers do, because it reads and
            // adds to mThreadsCreated.
            int numOfThreadsToCreate = GetThreadsToCreate(
                mThreadsCreated.Count, MaxThreads, mThreadsAttendingMethod, mEnqueuedWorkItems.Count);

            if (numOfThreadsToCreate == 0)
                return false;

            for (int i = 0; i < numOfThreadsToCreate; i++)
            {
                WorkerThread workerThread = new WorkerThread(
                    this, mThreadsAttendingMethod);

                Thread t = new Thread(new ThreadStart(workerThread.Run));

                // Added before Start so the counts already include it; background threads do not
                // keep the process alive.
                mThreadsCreated.Add(t);
                t.IsBackground = true;

                mLog.DebugFormat("Creating a new thread. Count: {0}. ThId: {1}",
                    mThreadsCreated.Count, t.ManagedThreadId);

                t.Start();
            }

            return true;
        }

        static int GetThreadsToCreate(
            int runningThreadsCount,
            int maxThreadsAllowed,
            ThreadsAttendingMethod activeThreads,
            int enqueuedRequests)
        {
            // Under the limit the pool grows one thread at a time.
            if (runningThreadsCount < maxThreadsAllowed)
                return 1;

            // At or over the limit, extra threads are created only when every thread has been on
            // its method for at least 5 s: e.g. max 32, 32 all busy and 40 queued give min(40, 32)
            // = 32 new threads, taking the pool to 64.
            if (activeThreads.AllBusyMoreThanTheseSeconds(5, runningThreadsCount))
            {
                int numOfThreads = enqueuedRequests;

                if (numOfThreads > maxThreadsAllowed)
                    numOfThreads = maxThreadsAllowed;

                mLog.WarnFormat("All threads are busy attending methods. Spawning {0} new. Something must be going wrong.",
                    numOfThreads);

                return numOfThreads;
            }

            // Saturated but not stalled: no thread is created and the request waits.
            return 0;
        }

        WorkItem DequeueWork()
        {
            WorkItem workItem;
            do
            {
                // Called only when the queue is non-empty, because GetWork checks Count first.
                workItem = mEnqueuedWorkItems.Dequeue();

                //IsAlive makes several calls to socket.Available and socket.Poll() to determine the connection state.
                if (!workItem.Conn.IsAlive())
                {
                    // Conn must also implement ConnectionFromClientList.IConnection; the request
                    // is discarded, FinishConn is called on its connection, and the loop tries the
                    // next item.
                    mChannelLog.DebugFormat("Request dequed in {0} but conn was closed, cancelling. Queued {1}. conn {2,4}",
                        DateTime.Now - workItem.EnqueueTime, mEnqueuedWorkItems.Count,
                        workItem.Conn.GetConnId());

                    (workItem.Conn as ConnectionFromClientList.IConnection).FinishConn();

                    workItem = null;
                }

            } while (workItem == null && mEnqueuedWorkItems.Count > 0);

            // Reached with a null item only when every item taken off in this call belonged to a
            // closed connection and the queue is now empty.
            if (workItem == null && mEnqueuedWorkItems.Count == 0)
            {
                mLog.Debug("Request queue is empty");
                return null;
            }

            mLog.DebugFormat("Request dequeued. It was waiting for {0}. Queued requests: {1}. ThId: {2}. conn {3,4}",
                DateTime.Now - workItem.EnqueueTime, mEnqueuedWorkItems.Count,
                Thread.CurrentThread.ManagedThreadId,
                workItem.Conn.GetConnId());

            return workItem;
        }

        bool ReleaseThread(Thread t)
        {
            // e.g. with MinThreads 8, a thread leaves when there are 9 and stays when there are 8;
            // once the pool is stopped, every timed-out thread leaves.
            if (!mbStopped && mThreadsCreated.Count <= MinThreads)
                return false;

            // Remove is by reference; a thread already taken out by TryToAbortThreadForConnection
            // is not in the list, and the method still returns true.
            mThreadsCreated.Remove(t);

            mLog.DebugFormat("Thread leaving. {0} still running",
                mThreadsCreated.Count);

            return true;
        }

        class WorkItem
        {
            internal ThreadStart Method;
            internal IConnectionFromClient Conn;
            /// <summary>
            /// Set when the item is created, i.e. at enqueue time, for the wait times logged on
            /// dequeue.
            /// </summary>
            internal DateTime EnqueueTime = DateTime.Now;
        }

        /// <summary>
        /// Tracks the threads running a method right now and when each started; it has its own lock
        /// on mList, taken after the queue lock wherever both are held.
        /// </summary>
        class ThreadsAttendingMethod
        {
            internal class ThreadAttendingMethod
            {
                internal WorkItem Work;
                internal Thread RunningThread;
                /// <summary>
                /// Set when the entry is made, just before the method runs.
                /// </summary>
                internal readonly DateTime Started = DateTime.Now;
            }

            List<ThreadAttendingMethod> mList =
                new List<ThreadAttendingMethod>();

            internal void Add(WorkItem workItem)
            {
                lock (mList)
                {
                    ThreadAttendingMethod threadAttendingMethod = new ThreadAttendingMethod();

                    threadAttendingMethod.Work = workItem;
                    threadAttendingMethod.RunningThread = Thread.CurrentThread;

                    mList.Add(threadAttendingMethod);
                }
            }

            internal void Remove()
            {
                int currentThreadId = Thread.CurrentThread.ManagedThreadId;
                lock (mList)
                {
                    // Scans from the end and removes only the first entry found for the current
                    // thread.
                    for (int i = mList.Count - 1; i >= 0; i--)
                    {
                        if (mList[i].RunningThread.ManagedThreadId == currentThreadId)
                        {
                            mList.RemoveAt(i);
                            return;
                        }
                    }
                }
            }

            internal bool AllBusyMoreThanTheseSeconds(int seconds, int allThreadsCount)
            {
                lock (mList)
                {
                    // Fewer running methods than threads means some thread is idle, so not all are
                    // busy; with zero threads and an empty list the result is true.
                    if (mList.Count < allThreadsCount)
                        return false;

                    DateTime now = DateTime.Now;

                    foreach (ThreadAttendingMethod thread in mList)
                    {
                        TimeSpan elapsedThread = now - thread.Started;

                        if (elapsedThread.TotalSeconds < seconds)
                            return false;
                    }
                }

                return true;
            }

            internal int NumOfThreadsBusyMoreThanTheseSeconds(int seconds)
            {
                lock (mList)
                {
                    if (mList.Count == 0)
                        return 0;

                    DateTime now = DateTime.Now;
                    int numOfThreads = 0;

                    foreach (ThreadAttendingMethod thread in mList)
                    {
                        TimeSpan elapsedThread = now - thread.Started;

                        if (elapsedThread.TotalSeconds > seconds)
                            numOfThreads++;
                    }

                    return numOfThreads;
                }
            }

            internal ThreadAttendingMethod FindByConn(IConnectionFromClient conn)
            {
                lock (mList)
                {
                    foreach (ThreadAttendingMethod thread in mList)
                    {
                        // Reference comparison; the first entry for the connection is returned.
                        if (thread.Work.Conn == conn)
                            return thread;
                    }

                    return null;
                }
            }
        }

        class WorkerThread
        {
            /// <summary>
            /// Tick count at construction, logged as the thread's start-up delay.
            /// </summary>
            int mIni;

            WorkerThreadPool mPool;
            ThreadsAttendingMethod mThreadsAttendingMethod;

            static readonly ILog mLog = LogManager.GetLogger("WorkerThread");

            internal WorkerThread(WorkerThreadPool pool,
                ThreadsAttendingMethod threadsAttendingMethod)
            {
                mPool = pool;
                mThreadsAttendingMethod = threadsAttendingMethod;
                mIni = Environment.TickCount;
            }

            internal void Run()
            {
                LogInit.InitLogForWorkerThread();

                mLog.DebugFormat("WorkerThread.Run: Started. Took {0} ms. ThId: {1}",
                    (Environment.TickCount - mIni), Thread.CurrentThread.ManagedThreadId);

                while (true)
                {
                    //InfoThread was detaching the thread in version 6.0.16.1424.
                    LogInit.InitLogForWorkerThread();

                    mLog.DebugFormat("WorkerThread.Run: Going to GetWork. ThId: {0}",
                        Thread.CurrentThread.ManagedThreadId);

                    int ini = Environment.TickCount;
                    WorkItem workItem = mPool.GetWork();

                    // Null means the pool stopped or this thread was released after idling, so the
                    // thread ends.
                    if (workItem == null)
                        return;

                    mLog.DebugFormat("WorkerThread.Run: Work retrieved. ThId: {0}. {1} ms. conn {2,4}",
                        Thread.CurrentThread.ManagedThreadId, (Environment.TickCount - ini),
                        workItem.Conn.GetConnId());

                    // Added only after GetWork returns, so a thread waiting for work never counts
                    // as busy.
                    mThreadsAttendingMethod.Add(workItem);

                    try
                    {
                        workItem.Method();
                    }
                    catch (Exception e)
                    {
                        // Exceptions from the method are logged and swallowed, so the thread goes
                        // on to the next item.
                        mLog.ErrorFormat("WorkerThread.Run: {0} {1}", e.GetType(), e.Message);
                        mLog.Debug(e.StackTrace);

                    }
                    finally
                    {
                        // In finally so the entry is removed even when the method throws; a stale
                        // entry would keep counting the thread as busy.
                        mThreadsAttendingMethod.Remove();
                    }
                }
            }
        }

        /// <summary>
        /// Private: instances are created only through Get.
        /// </summary>
        WorkerThreadPool()
        {
            InitThreadRange();
        }

        void InitThreadRange()
        {
            // e.g. 8 processors give MaxThreads 32 and MinThreads 8.
            if (MaxThreads == -1)
                SetMaxThreads(Environment.ProcessorCount * 4);

            if (MinThreads == -1)
                SetMinThreads(Environment.ProcessorCount);
        }
    }
}

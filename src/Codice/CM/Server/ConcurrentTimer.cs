using System;
using System.Collections;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Measures wall time while at least one call is active, and summed per-call time, across
    /// overlapping calls.
    /// </summary>
    public class ConcurrentTimer
    {
        private int mLogInterval = 1;
        private string mName = string.Empty;

        public ConcurrentTimer(string name, ILog log, int logInterval) :
            this(name, log)
        {
            mLogInterval = logInterval;
        }

        public ConcurrentTimer(string name, ILog log) : this()
        {
            mName = name;
            mLog = log;
        }

        public ConcurrentTimer()
        {
            mLock = new object();

            mTimersCache = new Hashtable();
            mThreadCount = 0;
            mThreadMax = 0;
            mTimeTotal = 0;
            mSequenceIndex = 0;
            mThreadTotalCount = 0;
        }

        /// <summary>
        /// Returns an id that must be passed to Exit; the parallel window starts when the first
        /// concurrent call enters.
        /// </summary>
        public int Enter()
        {
            int id;
            int timestamp;

            lock (mLock)
            {
                timestamp = Environment.TickCount;

                if (mThreadCount == 0)
                {
                    mInitialTimestamp = timestamp;
                }

                mThreadCount++;

                if (mThreadMax < mThreadCount)
                {
                    mThreadMax = mThreadCount;
                }

                id = mSequenceIndex++;

                mTimersCache[id] = timestamp;
            }

            return id;
        }

        public void Exit(int id)
        {
            lock (mLock)
            {
                int timestamp = Environment.TickCount;
                mThreadCount--;

                if (mTimersCache.Contains(id))
                {
                    // Summed time per call: two overlapping 100 ms calls add 200 ms here but about
                    // 100 ms to the parallel total.
                    mTimeLinealTotal += (timestamp - (int)mTimersCache[id]);
                    mTimersCache.Remove(id);
                }

                // When the last active call leaves, the busy window is added to the total and the
                // peak concurrency is accumulated.
                if (mThreadCount == 0)
                {
                    mTimeCurrent = timestamp - mInitialTimestamp;
                    mTimeTotal += mTimeCurrent;
                    mThreadTotalCount += mThreadMax;

                    LogResult();

                    mThreadMax = 0;
                    mInitialTimestamp = 0;
                }
            }
        }

        void LogResult()
        {
            if (mLog == null)
            {
                return;
            }

            // Logs only when the total call count is a multiple of the interval, and only at
            // moments when no call is active.
            if (mSequenceIndex % mLogInterval != 0)
            {
                return;
            }

            mLog.InfoFormat("{0};Total Parallel Time: " +
                "{1} ms;Total Lineal Time: {2} ms;Total Threads: {3};Calls Count: {4};Memory: {5}MB",
                    mName, mTimeTotal, mTimeLinealTotal, mThreadTotalCount,
                    mSequenceIndex, GetCurrentMemory());
        }

        public static int GetCurrentMemory()
        {
            // Whole megabytes, rounded down; 1048576 is 1024 * 1024.
            return (int)(GC.GetTotalMemory(false) / 1048576);
        }

        object mLock;

        int mThreadCount;
        int mThreadMax;
        int mThreadTotalCount;

        int mInitialTimestamp;
        int mTimeTotal;
        int mTimeLinealTotal;
        int mTimeCurrent;
        int mSequenceIndex;

        ILog mLog;
        Hashtable mTimersCache;
    }
}

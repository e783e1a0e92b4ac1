/*
 * Runs EventSender on a background thread at a fixed interval until End is called, and
 * SchedulerInterval picks that interval. The loop and End share mIsFinished under mLock; End sets
 * it, wakes a waiting loop and then performs one last send on the caller's thread.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public class EventSenderScheduler
    {
        public EventSenderScheduler(
            EventSender.IRestApi restApi, 
            EventSender eventsSender, 
            string eventStoragePath,
            int interval)
        {
            mEventSenderRestApi = restApi;
            mEventSender = eventsSender;
            mEventStoragePath = eventStoragePath;
            mInterval = interval;
        }

        public void Launch()
        {
            Thread thread = new Thread(() => TaskLoopThread());
            // A background thread does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Start();
        }

        public void End()
        {
            SetAsFinished();
            mEventSender.Run(mEventSenderRestApi, mEventStoragePath);
        }

        void TaskLoopThread()
        {
            while (true)
            {
                try
                {
                    mLog.Debug("Going to send events");

                    mEventSender.Run(mEventSenderRestApi, mEventStoragePath);

                    // The flag is checked after the send and again after the wait, so an End call
                    // is noticed whether it arrives during either step.
                    if (IsFinished())
                        break;

                    SleepUntilNextWorkload();

                    if (IsFinished())
                        break;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error running the tasks loop : {0}", ex.Message);
                    mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
                }
            }
        }

        void SleepUntilNextWorkload()
        {
            lock (mLock)
            {
                // Wait returns after mInterval milliseconds, or earlier when SetAsFinished pulses
                // the lock.
                Monitor.Wait(mLock, mInterval);
            }
        }

        void SetAsFinished()
        {
            lock (mLock)
            {
                mIsFinished = true;
                Monitor.Pulse(mLock);
            }
        }

        bool IsFinished()
        {
            lock (mLock)
            {
                return mIsFinished;
            }
        }

        bool mIsFinished = false;
        object mLock = new object();

        int mInterval;
        string mEventStoragePath;

        EventSender mEventSender;
        EventSender.IRestApi mEventSenderRestApi;

        static ILog mLog = LogManager.GetLogger("EventSenderScheduler");
    }

    public static class SchedulerInterval
    {
        public static int Get(bool existsLogin)
        {
            // With a login the interval is 15 * 60 * 1000 = 900000 ms, fifteen minutes; without
            // one it is 30 * 1000 = 30000 ms.
            if (existsLogin)
                return 15 * TIME_TO_MILLISECONDS_MULTIPLIER * TIME_TO_MILLISECONDS;

            return 30 * TIME_TO_MILLISECONDS;
        }

        const int TIME_TO_MILLISECONDS = 1000;
        const int TIME_TO_MILLISECONDS_MULTIPLIER = 60;
    }
}

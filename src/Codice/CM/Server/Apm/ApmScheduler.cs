/*
 * Runs a background loop that records periodic events and uploads queued APM data, backing off
 * while uploads fail. Start must come before Stop. Start stores the collaborators, queues a
 * startup event and launches the thread. Stop queues a stop event, cancels the token and pulses
 * the monitor so a sleeping loop wakes at once, then waits a bounded time for the thread to end.
 * After a failed send the loop turns request capture off and turns it back on only once
 * DisabledTimeOutMillis has passed, checked at each wake-up. When the loop exits it makes one
 * final send, so the stop event can still go out.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Server.Apm
{
    public class ApmScheduler
    {
        /// <summary>
        /// All values are in milliseconds. DEFAULTS waits 1 s for the thread to stop, wakes every
        /// 60 s, records frequent events every 5 min and stays disabled 60 s after a failed send.
        /// </summary>
        public class TimeoutSettings
        {
            public int JoinThreadStopMillis;
            public int WaitForNextWorkLoadMillis;
            public int RegisterEventsFrequencyMillis;
            public int DisabledTimeOutMillis;

            /// <summary>
            /// This is a single static instance, so a field changed on it is seen by every later
            /// user of DEFAULTS.
            /// </summary>
            public static TimeoutSettings DEFAULTS = new TimeoutSettings
            {
                JoinThreadStopMillis = 1000,
                WaitForNextWorkLoadMillis = 60000,
                RegisterEventsFrequencyMillis = 300000,
                DisabledTimeOutMillis = 60000
            };
        }

        public void Start(RegisterApmRequests requestRegister, RegisterApmEvents eventRegister, SendApmData sender, TimeoutSettings timeoutSettings)
        {
            mRequestRegister = requestRegister;
            mEventRegister = eventRegister;
            mSender = sender;
            mTimeoutSettings = timeoutSettings;

            // The startup event is queued before the thread exists, so the first send includes it.
            mEventRegister.StartupEvent();

            LaunchThread();
        }

        public void Stop()
        {
            // A Stop without a prior Start does nothing and queues no stop event.
            if (mThread == null)
                return;

            mEventRegister.StopEvent();
            CancelThread();
        }

        private void LaunchThread()
        {
            mCancelTokenSource = new CancellationTokenSource();
            mThread = new Thread(() => TaskLoopThread(mCancelTokenSource.Token));
            // A background thread does not keep the process alive on its own.
            mThread.IsBackground = true;
            mThread.Start();
        }

        private void CancelThread()
        {
            mCancelTokenSource.Cancel();
            // Without the pulse, the loop could sleep a full WaitForNextWorkLoadMillis before it
            // saw the cancellation. A pulse only wakes a thread that is already waiting; a loop
            // that is busy sees the token at the top of its next pass.
            WakeSleepingThread();
            // The join has a timeout, so if the final send runs longer, Stop returns while the
            // thread is still running.
            mThread.Join(mTimeoutSettings.JoinThreadStopMillis);
        }

        private void TaskLoopThread(CancellationToken cancelToken)
        {
            mLog.Info("Apm: scheduler thread started");

            bool disabled = false;
            int disabledTime = -1;
            // Starting at -1 makes the first check compare TickCount + 1 with the frequency. The
            // first pass therefore records events once the system has been up longer than
            // RegisterEventsFrequencyMillis.
            int frequentEventsLastTime = -1;
            while (true)
            {
                try
                {
                    if (cancelToken.IsCancellationRequested)
                        break;

                    // While disabled, nothing is sent and requests are not captured. Events still
                    // queue up and go out after re-enabling.
                    if (disabled)
                    {
                        if (!IsLimitTimeReached(disabledTime, mTimeoutSettings.DisabledTimeOutMillis))
                        {
                            SleepUntilNextWorkload(mTimeoutSettings.WaitForNextWorkLoadMillis);
                            continue;
                        }

                        mLog.Info("Apm: enabling register/send data");
                        disabled = false;
                        mRequestRegister.Enable();
                    }

                    if (IsLimitTimeReached(frequentEventsLastTime, mTimeoutSettings.RegisterEventsFrequencyMillis))
                    {
                        mLog.Info("Apm: registering frequent events");
                        frequentEventsLastTime = Environment.TickCount;
                        mEventRegister.FrequentEvents();
                    }

                    if (!mSender.SendEnqueuedData())
                    {
                        mLog.Info("Apm: disabling register/send data");
                        disabledTime = Environment.TickCount;
                        disabled = true;
                        mRequestRegister.Disable();
                        // This skips the sleep; the next pass enters the disabled branch, which
                        // does the waiting.
                        continue;
                    }

                    SleepUntilNextWorkload(mTimeoutSettings.WaitForNextWorkLoadMillis);
                }
                catch (Exception ex)
                {
                    // The loop survives any exception, and the next pass starts at once without
                    // sleeping.
                    mLog.ErrorFormat("Error running the tasks loop : {0}", ex.Message);
                    mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
                }
            }

            // send events before to finish
            mSender.SendEnqueuedData();

            mLog.Info("Apm: scheduler thread finished");
        }

        private void WakeSleepingThread()
        {
            lock (mLock)
            {
                Monitor.Pulse(mLock);
            }
        }

        private void SleepUntilNextWorkload(int waitForNextWorkLoadMillisSetting)
        {
            lock (mLock)
            {
                // Wait releases mLock while blocked and returns on a Pulse or when the timeout
                // elapses.
                Monitor.Wait(mLock, waitForNextWorkLoadMillisSetting);
            }
        }

        private static bool IsLimitTimeReached(int iniTime, int limitMillisSetting)
        {
            // This is a strict greater-than. For example, with iniTime 1,000, now 301,500 and a
            // limit of 300,000, the elapsed 300,500 returns true. The int subtraction is
            // unchecked, so it stays correct across a TickCount wrap for intervals under about
            // 24.8 days.
            return (Environment.TickCount - iniTime) > limitMillisSetting;
        }

        private CancellationTokenSource mCancelTokenSource;
        private Thread mThread;
        private SendApmData mSender;
        private RegisterApmEvents mEventRegister;
        private RegisterApmRequests mRequestRegister;
        private TimeoutSettings mTimeoutSettings;

        private object mLock = new object();

        private static readonly ILog mLog =
            LogManager.GetLogger("Apm");
    }
}

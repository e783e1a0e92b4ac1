/*
 * Starts the operation on a PlasticThread, then blocks the caller until it ends. Meanwhile it
 * drives progress ticks either through a timer from the builder or, without one, directly from the
 * waiting loop. The operation's exception is copied into Exception rather than thrown, and Cancel
 * only decides whether the after-operation delegate runs.
 */
using System;

namespace Codice.Client.Common.Threading
{
    /// <summary>
    /// Runs the operation on a PlasticThread and waits for it, calling the timer tick delegate
    /// every interval meanwhile; then runs the after-operation delegate unless it was cancelled.
    /// </summary>
    public class PlasticThreadWaiter : IThreadWaiter
    {
        public PlasticThreadWaiter(IPlasticTimerBuilder timerBuilder, bool bModalMode)
            : this(timerBuilder, bModalMode, DEFAULT_TIMER_INTERVAL)
        {
        }

        public PlasticThreadWaiter(
            IPlasticTimerBuilder timerBuilder, bool bModalMode, int timerIntervalMilliseconds)
        {
            mTimerBuilder = timerBuilder;
            mbModalMode = bModalMode;
            mTimerInterval = timerIntervalMilliseconds;
        }

        public Exception Exception { get { return mException; } }

        public void Execute(
            PlasticThread.Operation threadOperationDelegate,
            PlasticThread.Operation afterOperationDelegate)
        {
            Execute(threadOperationDelegate, afterOperationDelegate, null);
        }

        public void Execute(
            PlasticThread.Operation threadOperationDelegate,
            PlasticThread.Operation afterOperationDelegate,
            PlasticThread.Operation timerTickDelegate)
        {
            PlasticThread thread = new PlasticThread(threadOperationDelegate);
            thread.Start();

            IPlasticTimer timer = null;
            // A timer is built only when both a builder and a tick delegate exist.
            if (mTimerBuilder != null && timerTickDelegate != null)
            {
                timer = mTimerBuilder.Get(mbModalMode, mTimerInterval,
                    () => timerTickDelegate());
                timer.Start();
            }

            // Join returns false after each interval; with no timer the tick runs here, so a 350
            // ms operation at 100 ms gets three ticks on the calling thread.
            while (!thread.Join(mTimerInterval))
            {
                if (timer == null && timerTickDelegate != null)
                    timerTickDelegate();
            }

            if (timer != null)
                timer.Stop();

            mException = thread.Exception;

            // Cancel does not stop the operation, which has already finished by this point; it
            // only skips the after-operation delegate.
            if (mbCancelled || afterOperationDelegate == null)
                return;

            afterOperationDelegate();
        }

        public void Cancel()
        {
            mbCancelled = true;
        }

        readonly IPlasticTimerBuilder mTimerBuilder;
        readonly bool mbModalMode;
        readonly int mTimerInterval;

        Exception mException;
        volatile bool mbCancelled;

        const int DEFAULT_TIMER_INTERVAL = 100;
    }
}

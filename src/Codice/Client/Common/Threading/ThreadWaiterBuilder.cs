/*
 * Default waiter builder: it creates modal or non-modal PlasticThreadWaiter instances, with or
 * without a timer interval, plus timers. All of them draw on one static IPlasticTimerBuilder that
 * has no default and must be set through Initialize before use.
 */
using Codice.Client.Common.Threading;

namespace Codice.Client.Common.Threading
{
    public class ThreadWaiterBuilder : IThreadWaiterBuilder
    {
        public static void Initialize(IPlasticTimerBuilder timerBuilder)
        {
            mPlasticTimerBuilder = timerBuilder;
        }

        IThreadWaiter IThreadWaiterBuilder.GetWaiter()
        {
            // The boolean tells the waiter whether it is modal: false here, true in the modal
            // getters.
            return new PlasticThreadWaiter(mPlasticTimerBuilder, false);
        }

        IThreadWaiter IThreadWaiterBuilder.GetWaiter(int timerIntervalMilliseconds)
        {
            return new PlasticThreadWaiter(mPlasticTimerBuilder, false,
                timerIntervalMilliseconds);
        }

        IThreadWaiter IThreadWaiterBuilder.GetModalWaiter()
        {
            return new PlasticThreadWaiter(mPlasticTimerBuilder, true);
        }

        IThreadWaiter IThreadWaiterBuilder.GetModalWaiter(int timerIntervalMilliseconds)
        {
            return new PlasticThreadWaiter(mPlasticTimerBuilder, true,
                timerIntervalMilliseconds);
        }

        IPlasticTimer IThreadWaiterBuilder.GetTimer(
            int timerIntervalMilliseconds,
            ThreadWaiter.TimerTick timerTickDelegate)
        {
            return mPlasticTimerBuilder.Get(
                false, timerIntervalMilliseconds, timerTickDelegate);
        }

        /// <summary>
        /// Static, so it is shared by every builder instance, including the new one that
        /// ThreadWaiter.Reset creates.
        /// </summary>
        static IPlasticTimerBuilder mPlasticTimerBuilder;
    }
}

/*
 * Static access point that forwards every waiter and timer request to a replaceable
 * IThreadWaiterBuilder. Initialize swaps in another builder, and Reset puts back a new default
 * ThreadWaiterBuilder.
 */
namespace Codice.Client.Common.Threading
{
    public static class ThreadWaiter
    {
        public delegate void TimerTick();

        public static void Initialize(IThreadWaiterBuilder threadWaiterBuilder)
        {
            mThreadWaiterBuilder = threadWaiterBuilder;
        }

        public static IThreadWaiter GetWaiter()
        {
            // Modal and non-modal getters differ only in which builder method they call; the timer
            // interval is passed through unchanged.
            return mThreadWaiterBuilder.GetWaiter();
        }

        public static IThreadWaiter GetWaiter(int timerIntervalMilliseconds)
        {
            return mThreadWaiterBuilder.GetWaiter(timerIntervalMilliseconds);
        }

        public static IThreadWaiter GetModalWaiter()
        {
            return mThreadWaiterBuilder.GetModalWaiter();
        }

        public static IThreadWaiter GetModalWaiter(int timerIntervalMilliseconds)
        {
            return mThreadWaiterBuilder.GetModalWaiter(timerIntervalMilliseconds);
        }

        public static IPlasticTimer GetTimer(int timerIntervalMilliseconds, TimerTick timerTickDelegate)
        {
            return mThreadWaiterBuilder.GetTimer(timerIntervalMilliseconds, timerTickDelegate);
        }

        /// <summary>
        /// Drops any builder set through Initialize.
        /// </summary>
        public static void Reset()
        {
            mThreadWaiterBuilder = new ThreadWaiterBuilder();
        }

        /// <summary>
        /// A default builder is present from the start, so getters work before Initialize is
        /// called.
        /// </summary>
        static IThreadWaiterBuilder mThreadWaiterBuilder = new ThreadWaiterBuilder();
    }
}

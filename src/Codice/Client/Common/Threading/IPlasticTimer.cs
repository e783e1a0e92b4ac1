/*
 * Builds timers from a tick delegate and a modal flag, with an optional interval in milliseconds.
 * Each timer is then controlled through Start and Stop.
 */
namespace Codice.Client.Common.Threading
{
    public interface IPlasticTimerBuilder
    {
        IPlasticTimer Get(
            bool bModalMode,
            ThreadWaiter.TimerTick timerTickDelegate);

        IPlasticTimer Get(
            bool bModalMode,
            int timerIntervalMilliseconds,
            ThreadWaiter.TimerTick timerTickDelegate);
    }

    public interface IPlasticTimer
    {
        void Start();

        void Stop();
    }
}

/*
 * Declares waiters that run an operation delegate followed by an after-operation delegate,
 * optionally with a timer tick delegate. Waiters can be cancelled and expose any captured
 * Exception. The builder creates modal or non-modal waiters, with optional intervals in
 * milliseconds, and timers.
 */
using System;

namespace Codice.Client.Common.Threading
{
    public interface IThreadWaiterBuilder
    {
        IThreadWaiter GetWaiter();

        IThreadWaiter GetWaiter(int timerIntervalMilliseconds);

        IThreadWaiter GetModalWaiter();

        IThreadWaiter GetModalWaiter(int timerIntervalMilliseconds);

        IPlasticTimer GetTimer(
            int timerIntervalMilliseconds, ThreadWaiter.TimerTick timerTickDelegate);
    }

    public interface IThreadWaiter
    {
        Exception Exception { get; }

        void Execute(
            PlasticThread.Operation threadOperationDelegate,
            PlasticThread.Operation afterOperationDelegate);

        void Execute(
            PlasticThread.Operation threadOperationDelegate,
            PlasticThread.Operation afterOperationDelegate,
            PlasticThread.Operation timerTickDelegate);

        void Cancel();
    }
}

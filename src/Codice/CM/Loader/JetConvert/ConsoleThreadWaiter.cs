/*
 * Runs an action on a background thread while the calling thread ticks every 200 ms until that
 * thread ends, then runs a follow-up on the calling thread. An exception from the action is stored
 * in Exception instead of being thrown.
 */
using System;
using System.Threading;

namespace Codice.CM.Loader.JetConvert
{
    internal class ConsoleThreadWaiter
    {
        internal Exception Exception { get { return mException; } }

        internal void Execute(
            Action threadOperationDelegate,
            Action afterOperationDelegate, Action tickDelegate)
        {
            Thread executionThread = new Thread(() => ThreadWork(threadOperationDelegate));
            executionThread.IsBackground = true;
            executionThread.Start();

            while (executionThread.IsAlive)
            {
                // Join returns true once the thread ends, so no extra tick runs after completion.
                if (executionThread.Join(mWaitTime))
                    break;

                tickDelegate();
            }

            afterOperationDelegate();
        }

        void ThreadWork(Action threadOperationDelegate)
        {
            try
            {
                threadOperationDelegate();
            }
            catch (Exception ex)
            {
                mException = ex;
            }
        }

        Exception mException;

        const int mWaitTime = 200;
    }
}

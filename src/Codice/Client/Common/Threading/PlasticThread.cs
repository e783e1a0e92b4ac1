/*
 * Runs one delegate on a background thread and records the exception it ended with instead of
 * letting it escape. Start must come before Join, since Join uses the thread that Start creates.
 */
using System;
using System.Threading;

namespace Codice.Client.Common.Threading
{
    /// <summary>
    /// Runs an operation on a background thread and keeps the exception it ended with.
    /// </summary>
    public class PlasticThread
    {
        public delegate void Operation();

        public PlasticThread(Operation operation)
        {
            mOperation = operation;
        }

        public Exception Exception { get { return mException; } }

        public void Start()
        {
            mThread = new Thread(Run);
            // A background thread does not keep the process alive if the operation is still
            // running at exit.
            mThread.IsBackground = true;
            mThread.Start();
        }

        public bool Join(int milliseconds)
        {
            return mThread.Join(milliseconds);
        }

        void Run()
        {
            try
            {
                mOperation();
            }
            catch (Exception ex)
            {
                mException = ex;
            }
        }

        readonly Operation mOperation;
        Thread mThread;
        volatile Exception mException;
    }
}

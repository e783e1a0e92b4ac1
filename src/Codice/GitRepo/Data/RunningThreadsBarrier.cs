/*
 * Lets one thread block until a fixed number of other threads report completion. Workers call
 * AddFinishedThread once each, and WaitForThreadsFinish waits on the shared lock until the count
 * reaches the constructor's number. Reset zeroes the count so the barrier can be reused.
 */
namespace Codice.GitRepo.Data
{
    internal class RunningThreadsBarrier
    {
        internal RunningThreadsBarrier(int numThreads)
        {
            mNumThreads = numThreads;
        }

        internal void AddFinishedThread()
        {
            lock (mSyncLock)
            {
                mFinishedThreads += 1;
                System.Threading.Monitor.Pulse(mSyncLock);
            }
        }

        internal void WaitForThreadsFinish()
        {
            lock (mSyncLock)
            {
                while (mFinishedThreads < mNumThreads)
                {
                    System.Threading.Monitor.Wait(mSyncLock);
                }
            }
        }

        internal void Reset()
        {
            lock (mSyncLock)
            {
                mFinishedThreads = 0;
            }
        }

        int mFinishedThreads;
        readonly int mNumThreads;
        readonly object mSyncLock = new object();
    }
}

/*
 * Implements ILock with a single in-process Monitor. Acquire waits without limit, TryAcquire
 * returns false when the timeout passes, and Release must run on the acquiring thread, as
 * Monitor.Exit requires.
 */
using System.Threading;

namespace Codice.CM.Server
{
    public class StandardMemoryLock : ILock
    {
        void ILock.Acquire()
        {
            TryAcquire(INFINITE_TIMEOUT);
        }

        bool ILock.TryAcquire(int millisecondsTimeout)
        {
            return TryAcquire(millisecondsTimeout);
        }

        void ILock.Release()
        {
            Monitor.Exit(mSyncLock);
        }

        private bool TryAcquire(int millisecondsTimeout)
        {
            return Monitor.TryEnter(mSyncLock, millisecondsTimeout);
        }

        const int INFINITE_TIMEOUT = -1;

        readonly object mSyncLock = new object();
    }
}

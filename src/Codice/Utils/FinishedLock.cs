/*
 * A one-way flag that many threads can read while one sets it. It is guarded by a ReaderWriterLock
 * with infinite waits. Nothing resets it, so once SetFinished runs, IsFinished stays true.
 */
using System.Threading;

namespace Codice.Utils
{
    internal class FinishedLock
    {
        internal FinishedLock()
        {
            mLock = new ReaderWriterLock();
            mbFinish = false;
        }

        internal bool IsFinished()
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // The value is copied while the reader lock is held; the finally block releases
                // the lock after the return value is taken.
                return mbFinish;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal void SetFinished()
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mbFinish = true;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        ReaderWriterLock mLock;
        bool mbFinish;
    }
}

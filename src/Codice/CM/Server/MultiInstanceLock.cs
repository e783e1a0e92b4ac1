/*
 * Combines an in-process Monitor with a FileMutex so that threads in this process and other
 * processes sharing the lock file take turns. The Monitor is entered first. Only the outermost
 * acquire on a thread takes the file lock, counted in mNumLocks, and only the matching outermost
 * release drops it.
 */
using System;
using System.Threading;

namespace Codice.CM.Server
{
    public class MultiInstanceLock : ILock
    {
        public MultiInstanceLock(string fileLockPath)
        {
            mFileLock = new FileMutex(fileLockPath);
        }

        void ILock.Acquire()
        {
            TryAcquire(INFINITE_TIMEOUT);
        }

        bool ILock.TryAcquire(int timeoutMilliseconds)
        {
            return TryAcquire(timeoutMilliseconds);
        }

        void ILock.Release()
        {
            try
            {
                // Every Release exits the Monitor once, matching the enter made by its TryAcquire,
                // even when nested acquires keep the file lock held.
                mNumLocks--;

                if (mNumLocks > 0)
                    return;

                mFileLock.Release();
            }
            finally
            {
                Monitor.Exit(mMemLock);
            }
        }

        bool TryAcquire(int timeoutMilliseconds)
        {
            int millisecondsBefore = Environment.TickCount;

            if (!Monitor.TryEnter(mMemLock, timeoutMilliseconds))
                return false;

            try
            {
                mNumLocks++;

                if (mNumLocks > 1)
                    return true;

                if (timeoutMilliseconds != INFINITE_TIMEOUT)
                {
                    // Time spent waiting for the Monitor is taken from the file wait: a 1000 ms
                    // timeout after 300 ms of waiting leaves 700 ms, and waiting past the timeout
                    // leaves 0.
                    int millisecondsSpent = Environment.TickCount - millisecondsBefore;

                    timeoutMilliseconds = (millisecondsSpent > timeoutMilliseconds) ?
                        0 : timeoutMilliseconds - millisecondsSpent;
                }

                if (mFileLock.TryWaitOne(timeoutMilliseconds))
                    return true;

                // The count and the Monitor are undone on failure, so a false result or an
                // exception leaves the caller holding nothing.
                mNumLocks--;
                Monitor.Exit(mMemLock);
                return false;
            }
            catch
            {
                mNumLocks--;
                Monitor.Exit(mMemLock);

                throw;
            }
        }  

        const int INFINITE_TIMEOUT = -1;

        readonly FileMutex mFileLock;
        readonly object mMemLock = new object();

        volatile int mNumLocks;
    }
}

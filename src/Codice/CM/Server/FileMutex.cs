/*
 * Acts as a mutex across processes by locking the first byte of a lock file. TryWaitOne opens the
 * file and retries FileStream.Lock until it succeeds or the timeout runs out. A non-null mStream
 * marks the mutex as held, and Release unlocks, closes and clears it so the same instance can be
 * acquired again.
 */
using System;
using System.IO;
using System.Threading;

namespace Codice.CM.Server
{
    // Tries to acquire a lock on a file to be used as a mutex.
    public class FileMutex
    {
        // NOTE: The file must be the same accross program executions
        // because it's used as the lock.
        public FileMutex(string file)
        {
            mLockFilePath = file;
        }

        public void WaitOne()
        {
            // A held instance must be released before waiting again; TryWaitOne reports the same
            // case by returning false instead of throwing.
            if (mStream != null)
                throw new Exception("The FileMutex is already acquired.");

            TryWaitOne(INFINITE_TIMEOUT);
        }

        public bool TryWaitOne(int timeoutMilliseconds)
        {
            if (mStream != null)
                return false;

            // FileShare.ReadWrite in BuildStream lets every process open the file at the same
            // time, so exclusion comes only from the byte lock taken next.
            mStream = BuildStream(
                mLockFilePath);

            if (TryLock(mStream, timeoutMilliseconds))
                return true;

            mStream.Close();
            mStream = null;
            return false;
        }

        public void Release()
        {
            UnLock(mStream);
            mStream.Close();
            mStream = null;
        }

        public static void Lock(FileStream stream)
        {
            TryLock(stream, INFINITE_TIMEOUT);
        }

        public static void UnLock(FileStream stream)
        {
            stream.Unlock(0, 1);
        }

        /// <summary>
        /// Lock throws IOException while another process holds the byte, so each failure sleeps 15
        /// ms and retries. Only the sleeps count as elapsed time: with a 100 ms timeout, attempts
        /// happen at counted 0, 15, ... 90 ms, seven in all.
        /// </summary>
        static bool TryLock(FileStream stream, int timeoutMilliseconds)
        {
            int elapsedMilliseconds = 0;
            while (timeoutMilliseconds == INFINITE_TIMEOUT ||
                   elapsedMilliseconds < timeoutMilliseconds)
            {
                try
                {
                    stream.Lock(0, 1);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(WAIT_TIME);
                    elapsedMilliseconds += WAIT_TIME;
                }
            }

            return false;
        }

        static FileStream BuildStream(string path)
        {
            return new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        const int INFINITE_TIMEOUT = -1;
        const int WAIT_TIME = 15;

        readonly string mLockFilePath;

        volatile FileStream mStream;
    }
}

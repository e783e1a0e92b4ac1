/*
 * Keeps data slots per thread in one shared instance. A hashtable maps the caller's managed thread
 * id to a ThreadStorageData that holds one unnamed value and any number of named values. Each
 * public call looks up the current thread's entry under a reader-writer lock and then reads or
 * writes that entry. The writer lock is taken only when a thread's entry is added, replaced or
 * nulled out.
 */
using System;
using System.Threading;
using System.Collections;

namespace Codice.CM.Server
{
    public class ThreadStorage
    {
        public ThreadStorage()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static ThreadStorage Get()
        {
            if (mInstance == null)
            {
                mInstance = new ThreadStorage();
            }

            return mInstance;
        }

        public void SetDataSlot(Object data)
        {
            SetDataSlot(null, data);
        }

        /// <summary>
        /// Returns null when the thread has no key, and also when CleanDataSlot() left null under
        /// its key.
        /// </summary>
        private ThreadStorageData GetThreadData(long thId)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return ((ThreadStorageData)(mThreads[thId]));
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }

        }

        /// <summary>
        /// Example: SetDataSlot("a", x) on a fresh thread creates an entry holding only "a". A
        /// later SetDataSlot(null, y) adds the unnamed value to that same entry.
        /// </summary>
        public void SetDataSlot(string name, Object data)
        {
            long threadId = ThreadInfo.GetCurrentThreadId();

            ThreadStorageData threadData = GetThreadData(threadId);

            if (threadData == null)
            {
                threadData = new ThreadStorageData(name, data);

                mLock.AcquireWriterLock(Timeout.Infinite);
                try
                {
                    // The key is checked again because CleanDataSlot() leaves the key in place
                    // with a null value, and Hashtable.Add would throw on it.
                    if (mThreads.Contains(threadId))
                    {
                        mThreads[threadId] = threadData;
                    }
                    else
                    {
                        mThreads.Add(threadId, threadData);
                    }
                }
                finally
                {
                    mLock.ReleaseWriterLock();
                }

                return;
            }

            // The table itself is unchanged here, so no writer lock is taken.
            threadData.SetData(name, data);
        }

        public Object GetDataSlot()
        {
            return GetDataSlot(null);
        }

        public Object GetDataSlot(string name)
        {
            long threadId = ThreadInfo.GetCurrentThreadId();

            ThreadStorageData threadData = GetThreadData(threadId);

            if (threadData == null)
            {
                return null;
            }

            return threadData.GetData(name);
        }

        /// <summary>
        /// Drops all of the calling thread's slots at once by storing null under its id, without
        /// removing the key.
        /// </summary>
        public void CleanDataSlot()
        {
            long threadId = ThreadInfo.GetCurrentThreadId();

            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!mThreads.Contains(threadId))
                {
                    return;
                }

                mThreads[threadId] = null;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Clears one named slot, or the unnamed slot for null. The table is only read, so the
        /// reader lock is used.
        /// </summary>
        public void CleanDataSlot(string name)
        {
            long threadId = ThreadInfo.GetCurrentThreadId();

            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                if (!mThreads.Contains(threadId))
                {
                    return;
                }

                ThreadStorageData threadData = (mThreads[threadId] as ThreadStorageData);

                if (threadData == null)
                {
                    return;
                }

                threadData.Clean(name);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Keys are boxed long thread ids. Values are ThreadStorageData, or null after
        /// CleanDataSlot().
        /// </summary>
        private Hashtable mThreads = new Hashtable();
        private ReaderWriterLock mLock = new ReaderWriterLock();

        static ThreadStorage mInstance;
    }
}

/*
 * Blocking queue shared between producer and consumer threads. Dequeue waits until an item arrives
 * or the queue is finished. After SetFinished, queued items are still drained before default is
 * returned as the end signal, while Cancel drops pending items so consumers get default at once.
 * Items enqueued after either call are discarded.
 */
using System.Collections.Generic;

namespace Codice.GitRepo.Data.Upload
{
    internal class UploaderQueue<T>
    {
        internal void Enqueue(T data)
        {
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                mQueue.Enqueue(data);
                System.Threading.Monitor.Pulse(mSyncLock);
            }
        }

        internal T Dequeue()
        {
            lock (mSyncLock)
            {
                while (true)
                {
                    if (mQueue.Count > 0)
                        return mQueue.Dequeue();

                    if (mbIsFinished)
                        return default;

                    System.Threading.Monitor.Wait(mSyncLock);
                }
            }
        }

        internal void Cancel()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                mQueue.Clear();
                System.Threading.Monitor.PulseAll(mSyncLock);
            }
        }

        internal void SetFinished()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                System.Threading.Monitor.PulseAll(mSyncLock);
            }
        }

        Queue<T> mQueue = new Queue<T>();
        object mSyncLock = new object();
        bool mbIsFinished;
    }
}

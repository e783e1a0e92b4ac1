/*
 * Runs a fixed set of long-running writer tasks that take blobs from a bounded queue, write each
 * one through the blob handler and then call the optional post-write action on the same task. The
 * caller gets a handle from StartParallelWrite, feeds it with EnqueueDataToWrite and must end with
 * WaitForFinish, which closes the queue, waits for every writer and rethrows the first failure. A
 * failure, or a call to Cancel, trips a shared cancellation token that stops every writer and
 * unblocks a producer waiting to enqueue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace Codice.CM.Common.Blobs
{
    /// <summary>
    /// Uploads blobs with up to a given number of writers at once. Each write is followed by
    /// the executor's post-write action; the first failure stops the remaining writes.
    /// </summary>
    public class ParallelBlobsWriter
    {
        public interface IPostWriteActionExecutor
        {
            void PostWriteAction(BlobData data);
        }

        public interface IWriterAsyncResult
        {
            /// <summary>
            /// Queues a blob; blocks while all writers are busy. Returns false once the write
            /// failed or was cancelled.
            /// </summary>
            bool EnqueueDataToWrite(BlobData data);
            void Cancel();
            /// <summary>
            /// Waits for the queued writes and throws the first error.
            /// </summary>
            void WaitForFinish();
        }

        public ParallelBlobsWriter(
            int maxWriters,
            BlobHandler blobHandler,
            IPostWriteActionExecutor postWriteActionExecutor,
            CloudTransferStats stats)
        {
            // A count below 1 becomes 1, so there is always at least one writer and a queue
            // capacity of at least one.
            mMaxWriters = Math.Max(1, maxWriters);
            mBlobHandler = blobHandler;
            mPostWriteActionExecutor = postWriteActionExecutor;
            mStats = stats;
        }

        public IWriterAsyncResult StartParallelWrite()
        {
            return new WriterAsyncResult(
                mMaxWriters, mBlobHandler, mPostWriteActionExecutor, mStats);
        }

        class WriterAsyncResult : IWriterAsyncResult
        {
            internal WriterAsyncResult(
                int maxWriters,
                BlobHandler blobHandler,
                IPostWriteActionExecutor postWriteActionExecutor,
                CloudTransferStats stats)
            {
                mBlobHandler = blobHandler;
                mPostWriteActionExecutor = postWriteActionExecutor;
                mStats = stats;
                // The capacity equals the writer count, so at most that many blobs wait unwritten,
                // and Add blocks the producer beyond that.
                mQueue = new BlockingCollection<BlobData>(maxWriters);

                mWriters = new Task[maxWriters];
                for (int i = 0; i < maxWriters; i++)
                    mWriters[i] = Task.Factory.StartNew(
                        WriteLoop, TaskCreationOptions.LongRunning);
            }

            public bool EnqueueDataToWrite(BlobData data)
            {
                // This is checked first so that a producer stops feeding as soon as a writer
                // fails. Add also wakes with OperationCanceledException when the token is
                // cancelled while it waits for room.
                if (mError != null || mCancel.IsCancellationRequested)
                    return false;

                try
                {
                    mQueue.Add(data, mCancel.Token);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            public void Cancel()
            {
                mCancel.Cancel();
            }

            public void WaitForFinish()
            {
                // Without CompleteAdding the consuming loops would wait forever for more blobs.
                // After it, a call to EnqueueDataToWrite makes Add throw
                // InvalidOperationException, which is not caught.
                mQueue.CompleteAdding();
                Task.WaitAll(mWriters);

                if (mError != null)
                    throw mError;
            }

            void WriteLoop()
            {
                try
                {
                    // Ends when the queue is completed and drained, or when the token is
                    // cancelled; in the second case, blobs still queued are never written.
                    foreach (BlobData data in mQueue.GetConsumingEnumerable(mCancel.Token))
                    {
                        mBlobHandler.Write(data, mStats);

                        if (mPostWriteActionExecutor != null)
                            mPostWriteActionExecutor.PostWriteAction(data);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat("Blob write failed: {0}", ex.Message);
                    // Only the first error is kept, and the other writers usually see the
                    // cancellation and exit quietly through the empty catch.
                    Interlocked.CompareExchange(ref mError, ex, null);
                    mCancel.Cancel();
                }
            }

            readonly BlobHandler mBlobHandler;
            readonly IPostWriteActionExecutor mPostWriteActionExecutor;
            readonly CloudTransferStats mStats;
            readonly BlockingCollection<BlobData> mQueue;
            readonly CancellationTokenSource mCancel = new CancellationTokenSource();
            readonly Task[] mWriters;
            Exception mError;
        }

        readonly int mMaxWriters;
        readonly BlobHandler mBlobHandler;
        readonly IPostWriteActionExecutor mPostWriteActionExecutor;
        readonly CloudTransferStats mStats;

        static readonly ILog mLog = LogManager.GetLogger("ParallelBlobsWriter");
    }
}

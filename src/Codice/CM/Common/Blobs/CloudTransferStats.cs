using System.Diagnostics;
using System.Threading;

namespace Codice.CM.Common.Blobs
{
    /// <summary>
    /// Counters of the blob transfers of one operation. Several threads transfer blobs at once,
    /// so every counter is updated atomically. The time is the wall time from the first
    /// transfer start to the last transfer end.
    /// </summary>
    public class CloudTransferStats
    {
        public class Stats
        {
            public long TotalBlobs;
            public long TotalBlobsSizeInBytes;
            public long TotalTimeInMs;
            public long TotalRetries;
            public long TotalTransmittedSizeInBytes;
            public long MissingBlobs;
            public long FailedBlobs;
        }

        public void StartBlobTransfer()
        {
            lock (mWatch)
            {
                if (!mWatch.IsRunning)
                    mWatch.Start();
            }
        }

        /// <summary>
        /// Called once per blob, failed or not; size is the blob size (0 when it failed).
        /// </summary>
        public void EndBlobTransfer(long size)
        {
            Interlocked.Increment(ref mTotalBlobs);
            Interlocked.Add(ref mTotalBlobsSize, size);
            Interlocked.Exchange(ref mLastEndMs, mWatch.ElapsedMilliseconds);
        }

        public void AddRetry()
        {
            Interlocked.Increment(ref mRetries);
        }

        public void AddMissingBlob()
        {
            Interlocked.Increment(ref mMissingBlobs);
        }

        public void AddFailedBlob()
        {
            Interlocked.Increment(ref mFailedBlobs);
        }

        /// <summary>
        /// Bytes sent or received on the wire, retries included.
        /// </summary>
        public void AddTransmittedSize(long size)
        {
            Interlocked.Add(ref mTransmittedSize, size);
        }

        public long GetTotalTransmittedSizeInBytes()
        {
            return Interlocked.Read(ref mTransmittedSize);
        }

        public Stats GetStats()
        {
            Stats result = new Stats();
            result.TotalBlobs = Interlocked.Read(ref mTotalBlobs);
            result.TotalBlobsSizeInBytes = Interlocked.Read(ref mTotalBlobsSize);
            result.TotalTimeInMs = Interlocked.Read(ref mLastEndMs);
            result.TotalRetries = Interlocked.Read(ref mRetries);
            result.TotalTransmittedSizeInBytes = Interlocked.Read(ref mTransmittedSize);
            result.MissingBlobs = Interlocked.Read(ref mMissingBlobs);
            result.FailedBlobs = Interlocked.Read(ref mFailedBlobs);
            return result;
        }

        readonly Stopwatch mWatch = new Stopwatch();

        long mTotalBlobs;
        long mTotalBlobsSize;
        long mLastEndMs;
        long mRetries;
        long mTransmittedSize;
        long mMissingBlobs;
        long mFailedBlobs;
    }
}

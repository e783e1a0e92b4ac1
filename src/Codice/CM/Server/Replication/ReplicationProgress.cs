/*
 * Progress counter for a replication operation. Every read and write of the total and the current
 * count happens under one lock, so workers can increment while another thread polls the
 * percentage.
 */
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal class ReplicationProgress : IOperationProgress
    {
        public void SetTotal(long total)
        {
            lock (mLock)
            {
                mTotal = total;
                // Setting a new total also restarts the count, unlike UpdateTotal, which keeps the
                // current value.
                mCurrent = 0;
            }
        }

        public void Increment()
        {
            lock (mLock)
            {
                mCurrent++;
            }
        }

        public void Increment(long amount)
        {
            lock (mLock)
            {
                mCurrent += amount;
            }
        }

        public void SetProgress(long current)
        {
            lock (mLock)
            {
                mCurrent = current;
            }
        }

        public long GetProgress()
        {
            lock (mLock)
            {
                // A zero total reports completion instead of dividing by zero. Otherwise, 30 of
                // 120 for example gives 25.
                if (mTotal == 0)
                    return 100;

                return (int)((mCurrent * 100) / mTotal);
            }
        }

        public long GetCurrentRawValue()
        {
            lock (mLock)
            {
                return mCurrent;
            }
        }

        internal void UpdateTotal(long total)
        {
            lock (mLock)
            {
                mTotal = total;
            }
        }

        long mTotal;
        long mCurrent;
        object mLock = new object();
    }
}

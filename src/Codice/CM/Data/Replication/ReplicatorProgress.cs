/*
 * Thread-safe 64-bit counter for replication progress. Every increment, set and read goes through
 * Interlocked, so concurrent callers lose no increments and never see a torn value.
 */
using System.Threading;
namespace Codice.CM.Data.Replication
{
    public class ReplicatorProgress
    {
        public void Increment()
        {
            Interlocked.Increment(ref mProgress);
        }

        public void Reset()
        {
            Set(0);
        }

        public void Set(long value)
        {
            Interlocked.Exchange(ref mProgress, value);
        }

        public long GetValue()
        {
            return Interlocked.Read(ref mProgress);
        }

        long mProgress;
    }
}

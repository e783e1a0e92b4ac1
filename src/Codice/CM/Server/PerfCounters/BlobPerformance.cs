/*
 * Accumulates total milliseconds spent in five blob operations (index building, get/set object
 * data, data object read/write) and reports them in seconds. Callers capture Environment.TickCount
 * before the work and pass it to the matching Log method, which adds the elapsed time to one long
 * total with Interlocked, so concurrent threads can log without a lock. Totals are shared through
 * the static Counter instance, which registers itself with PerformanceCounters; Clean zeroes them,
 * while Print and GetValues read them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace Codice.CM.Server.PerfCounters
{
    public class BlobPerformance : IPerformanceCounter
    {
        /// <summary>
        /// Shared instance; building it runs the constructor, so it is registered as soon as the
        /// class is first used.
        /// </summary>
        public static readonly BlobPerformance Counter = new BlobPerformance();

        long mIndexBuildingTime;
        long mGetObjectDataTime;
        long mDataObjectReadTime;

        long mSetObjectDataTime;
        long mDataObjectWriteTime;

        /// <summary>
        /// Each instance, not only Counter, registers itself under the same name "BlobPerformance".
        /// </summary>
        public BlobPerformance()
        {
            PerformanceCounters.Get().Register(
                "BlobPerformance", this);
        }

        /// <summary>
        /// Elapsed time is now minus start in milliseconds; e.g. start 1000 and current TickCount
        /// 3500 adds 2500.
        /// </summary>
        public void LogWriteTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mDataObjectWriteTime);
        }

        public void LogReadTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mDataObjectReadTime);
        }

        public void LogIndexBuildingTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mIndexBuildingTime);
        }

        public void LogSetObjectDataTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mSetObjectDataTime);
        }

        public void LogGetObjectDataTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mGetObjectDataTime);
        }

        /// <summary>
        /// Each total is zeroed by its own exchange, so a Log call running at the same time can
        /// land between two resets and survive in one total.
        /// </summary>
        void IPerformanceCounter.Clean()
        {
            Interlocked.Exchange(ref mIndexBuildingTime, 0);
            Interlocked.Exchange(ref mGetObjectDataTime, 0);
            Interlocked.Exchange(ref mDataObjectReadTime, 0);
            Interlocked.Exchange(ref mSetObjectDataTime, 0);
            Interlocked.Exchange(ref mDataObjectWriteTime, 0);
        }

        string IPerformanceCounter.Print()
        {
            StringBuilder result = new StringBuilder();

            // Name is left-aligned in 24 characters, value right-aligned in 8 with one decimal;
            // 2500 ms prints as "     2.5 s".
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "IndexBuildingTime", Interlocked.Read(ref mIndexBuildingTime) / 1000.0f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "GetObjectDataTime", Interlocked.Read(ref mGetObjectDataTime) / 1000.0f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "DataObjectReadTime", Interlocked.Read(ref mDataObjectReadTime) / 1000.0f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "SetObjectDataTime", Interlocked.Read(ref mSetObjectDataTime) / 1000.0f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "DataObjectWriteTime", Interlocked.Read(ref mDataObjectWriteTime) / 1000.0f));

            return result.ToString();
        }

        /// <summary>
        /// Same totals as Print, keyed by name, with each value as a formatted seconds string
        /// instead of a number.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> IPerformanceCounter.GetValues()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("IndexBuildingTime", GetTimeString(Interlocked.Read(ref mIndexBuildingTime)));
            result.Add("GetObjectDataTime", GetTimeString(Interlocked.Read(ref mGetObjectDataTime)));
            result.Add("DataObjectReadTime", GetTimeString(Interlocked.Read(ref mDataObjectReadTime)));
            result.Add("SetObjectDataTime", GetTimeString(Interlocked.Read(ref mSetObjectDataTime)));
            result.Add("DataObjectWriteTime", GetTimeString(Interlocked.Read(ref mDataObjectWriteTime)));

            return result;
        }

        static string GetTimeString(long time)
        {
            return string.Format("{0,8:0.0} s", time / 1000.0f);
        }

        /// <summary>
        /// Interlocked.Add makes the read-add-write one atomic step on the referenced field.
        /// </summary>
        static void Increment(int incr, ref long value)
        {
            Interlocked.Add(ref value, incr);
        }
    }
}

/*
 * Collects millisecond timings for the phases of tree reading in shared long counters and reports
 * them through IPerformanceCounter. The constructor registers the instance under "TreeReader".
 * Callers add to a counter by passing one of the internal fields by ref to Increment. Reads go
 * through Interlocked.Read and Clean resets each field with Interlocked.Exchange. GetValues and
 * Print report seconds, plus a TotalLogSum that is computed on each call.
 */
using System.Text;
using System.Threading;
using System.Collections.Generic;

using Codice.CM.Server;

namespace Codice.CM.Data.TreeReader
{
    public class TreeReaderPerformance : IPerformanceCounter
    {
        internal TreeReaderPerformance()
        {
            // Each new instance registers itself under the same PERF_ID.
            PerformanceCounters.Get().Register(PERF_ID, this);
        }

        internal void Increment(long incr, ref long value)
        {
            // Interlocked.Add keeps concurrent additions from being lost. Example:
            // Increment(elapsed, ref perf.mLoadRevisions).
            Interlocked.Add(ref value, incr);
        }

        internal long GetReadTreeTime()
        {
            // Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms.
            return Interlocked.Read(ref mTotalTreeReadOperation);
        }

        void IPerformanceCounter.Clean()
        {
            // The counters are reset one at a time, not in a single atomic step.
            Interlocked.Exchange(ref mLoadTreeStructure, 0);
            Interlocked.Exchange(ref mLoadChildrenBlob, 0);
            Interlocked.Exchange(ref mProcessChildrenBlob, 0);
            Interlocked.Exchange(ref mLoadRevisions, 0);
            Interlocked.Exchange(ref mResolveSeidIds, 0);
            Interlocked.Exchange(ref mTotalTreeReadOperation, 0);
        }

        Dictionary<string, object> IPerformanceCounter.GetValues()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            dic.Add(LOAD_TREE_STRUCTURE, 
                GetTimeString(Interlocked.Read(ref mLoadTreeStructure)));
            dic.Add(LOAD_CHILDREN_BLOB,
                GetTimeString(Interlocked.Read(ref mLoadChildrenBlob)));
            dic.Add(PROCESS_CHILDREN_BLOB,
                GetTimeString(Interlocked.Read(ref mProcessChildrenBlob)));
            dic.Add(LOAD_REVISIONS,
                GetTimeString(Interlocked.Read(ref mLoadRevisions)));
            dic.Add(RESOLVE_SEIDS,
                GetTimeString(Interlocked.Read(ref mResolveSeidIds)));
            dic.Add(READ_TREE_STRUCTURE,
                GetTimeString(Interlocked.Read(ref mTotalTreeReadOperation)));
            // TotalLogSum is derived on each call, not stored.
            dic.Add(TOTAL_LOGGED,
                GetTimeString(GetTotalLogSum()));

            return dic;
        }

        string IPerformanceCounter.Print()
        {
            StringBuilder sb = new StringBuilder();

            // Milliseconds are divided by 1000. Example: 12345 ms prints as "    12.3 s",
            // formatted with one decimal in a field 8 wide.
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", LOAD_TREE_STRUCTURE,
                Interlocked.Read(ref mLoadTreeStructure) / ((float)1000)));

            // The two-space indent plus width 22 keeps the values in the same column as the
            // width-24 lines. The children blob counters are also left out of TotalLogSum.
            sb.Append(string.Format(
                "  {0,-22}\t{1,8:0.0} s\n", LOAD_CHILDREN_BLOB,
                Interlocked.Read(ref mLoadChildrenBlob) / ((float)1000)));

            sb.Append(string.Format(
                "  {0,-22}\t{1,8:0.0} s\n", PROCESS_CHILDREN_BLOB,
                Interlocked.Read(ref mProcessChildrenBlob) / ((float)1000)));

            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", LOAD_REVISIONS,
                Interlocked.Read(ref mLoadRevisions) / ((float)1000)));

            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", RESOLVE_SEIDS,
                Interlocked.Read(ref mResolveSeidIds) / ((float)1000)));

            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", READ_TREE_STRUCTURE,
                Interlocked.Read(ref mTotalTreeReadOperation) / ((float)1000)));

            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", TOTAL_LOGGED,
                GetTotalLogSum() / ((float)1000)));

            return sb.ToString();
        }

        long GetTotalLogSum()
        {
            // don't count total time, it's a copy of total tree readers
            return 
                Interlocked.Read(ref mLoadTreeStructure) +
                Interlocked.Read(ref mLoadRevisions) +
                Interlocked.Read(ref mResolveSeidIds);
        }

        static string GetTimeString(long time)
        {
            // This uses the same number format as Print, without the trailing newline.
            return string.Format("{0,8:0.0} s", (time / ((float)1000)));
        }

        /// <summary>
        /// The fields are internal so callers can pass them by ref to Increment. They hold
        /// milliseconds, since every report divides by 1000 and shows seconds.
        /// </summary>
        internal long mLoadTreeStructure;
        internal long mLoadChildrenBlob;
        internal long mProcessChildrenBlob;
        internal long mLoadRevisions;
        internal long mResolveSeidIds;
        internal long mTotalTreeReadOperation;

        const string PERF_ID = "TreeReader";
        const string LOAD_TREE_STRUCTURE = "ReadTreeStructure";
        const string LOAD_CHILDREN_BLOB = "ReadChildrenBlob";
        const string PROCESS_CHILDREN_BLOB = "ProcessChildrenBlob";
        const string LOAD_REVISIONS = "ReadRevisions";
        const string RESOLVE_SEIDS = "ResolveSeidIds";
        const string READ_TREE_STRUCTURE = "TotalReadTreeOperation";
        const string TOTAL_LOGGED = "TotalLogSum";
    }
}

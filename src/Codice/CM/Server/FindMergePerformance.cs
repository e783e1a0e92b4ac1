/*
 * Accumulates elapsed time for each phase of a merge-finding operation in shared 64-bit counters,
 * and reports those counters to a central performance registry. The constructor registers the
 * instance under "FindMerge". Timing code adds to a chosen counter through Increment. The registry
 * reads the values through GetValues or Print and resets them through Clean. Every read, add and
 * reset goes through Interlocked, so threads can update counters concurrently without torn 64-bit
 * values. Both reports divide each counter by 1000 and label the result in seconds, so stored
 * values are read as milliseconds.
 */
using System.Threading;

namespace Codice.CM.Server
{
    public class FindMergePerformance : IPerformanceCounter
    {
        /// <summary>
        /// These are per-phase accumulators that start at zero. Because they are internal fields,
        /// callers can pass one by ref to Increment.
        /// </summary>
        internal long mDiffTime = 0;

        internal long mFindFileConflictsTime = 0;
        internal long mFindDivergentMoveConflictsTime = 0;
        internal long mFindCycleMoveConflictsTime = 0;
        internal long mFindEvilTwinConflictsTime = 0;
        internal long mFindMovedEvilTwinsConflictsTime = 0;
        internal long mFindAddMoveConflictsTime = 0;
        internal long mFindChangeDeleteConflictsTime = 0;
        internal long mFindLoadedTwiceConflictsTime = 0;
        internal long mCalculateOpsToApplyTime = 0;
        internal long mFilterOperationsToApplyTime = 0;

        /// <summary>
        /// Holds the whole-operation time. It is kept apart from the phase counters and is not part
        /// of the sum from GetTotalLogSum.
        /// </summary>
        internal long mTotalFindMergeOperationTime = 0;

        /// <summary>
        /// Each new instance is handed to the PerformanceCounters singleton as soon as it is built.
        /// </summary>
        internal FindMergePerformance()
        {
            PerformanceCounters.Get().Register(
                "FindMerge", this);
        }

        /// <summary>
        /// Interlocked.Add makes the read-modify-write atomic, so concurrent increments are never
        /// lost. A negative incr subtracts, and overflow wraps around without an exception.
        /// </summary>
        internal void Increment(long incr, ref long value)
        {
            System.Threading.Interlocked.Add(ref value, incr);
        }

        /// <summary>
        /// Interlocked.Read is used because a plain 64-bit read is not guaranteed to be atomic on
        /// 32-bit platforms.
        /// </summary>
        internal long GetTotalFindMergeTime()
        {
            return Interlocked.Read(ref mTotalFindMergeOperationTime);
        }

        /// <summary>
        /// Each counter is zeroed on its own. A concurrent Increment can land between two resets,
        /// so a reader may briefly see some counters cleared and others not.
        /// </summary>
        void IPerformanceCounter.Clean()
        {
            Interlocked.Exchange(ref mDiffTime, 0);

            Interlocked.Exchange(ref mFindFileConflictsTime, 0);
            Interlocked.Exchange(ref mFindDivergentMoveConflictsTime, 0);
            Interlocked.Exchange(ref mFindCycleMoveConflictsTime, 0);
            Interlocked.Exchange(ref mFindEvilTwinConflictsTime, 0);
            Interlocked.Exchange(ref mFindMovedEvilTwinsConflictsTime, 0);
            Interlocked.Exchange(ref mFindAddMoveConflictsTime, 0);
            Interlocked.Exchange(ref mFindChangeDeleteConflictsTime, 0);
            Interlocked.Exchange(ref mFindLoadedTwiceConflictsTime, 0);
            Interlocked.Exchange(ref mCalculateOpsToApplyTime, 0);
            Interlocked.Exchange(ref mFilterOperationsToApplyTime, 0);
            Interlocked.Exchange(ref mTotalFindMergeOperationTime, 0);
        }

        /// <summary>
        /// The keys are distinct literals, so Dictionary.Add does not throw here. Each value is a
        /// formatted string from GetTimeString, not the raw number.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object>
            IPerformanceCounter.GetValues()
        {
            System.Collections.Generic.Dictionary<string, object> values =
                new System.Collections.Generic.Dictionary<string, object>();

            values.Add("Diff", GetTimeString(Interlocked.Read(ref mDiffTime)));

            values.Add("FindFileConflicts", GetTimeString(
                Interlocked.Read(ref mFindFileConflictsTime)));
            values.Add("FindDivergentMoveConflicts", GetTimeString(
                Interlocked.Read(ref mFindDivergentMoveConflictsTime)));
            values.Add("FindCycleMoveConflicts", GetTimeString(
                Interlocked.Read(ref mFindCycleMoveConflictsTime)));
            values.Add("FindEvilTwinConflicts", GetTimeString(
                Interlocked.Read(ref mFindEvilTwinConflictsTime)));
            values.Add("FindMovedEvilTwinsConflicts", GetTimeString(
                Interlocked.Read(ref mFindMovedEvilTwinsConflictsTime)));
            values.Add("FindAddMoveConflicts", GetTimeString(
                Interlocked.Read(ref mFindAddMoveConflictsTime)));
            values.Add("FindChangeDeleteConflicts", GetTimeString(
                Interlocked.Read(ref mFindChangeDeleteConflictsTime)));
            values.Add("FindLoadedTwiceConflicts", GetTimeString(
                Interlocked.Read(ref mFindLoadedTwiceConflictsTime)));
            values.Add("CalculateOpstToApply", GetTimeString(
                Interlocked.Read(ref mCalculateOpsToApplyTime)));
            values.Add("FilterOperationsToApply", GetTimeString(
                Interlocked.Read(ref mFilterOperationsToApplyTime)));
            values.Add("TotalFindMergeOperation", GetTimeString(
                Interlocked.Read(ref mTotalFindMergeOperationTime)));
            // Each of the eleven phase counters is read separately, so the sum is not one snapshot
            // while updates run.
            values.Add("TotalLogSum", GetTimeString(GetTotalLogSum()));

            return values;
        }

        /// <summary>
        /// Emits one line per counter: the name left-aligned in 24 columns, a tab, then the seconds
        /// right-aligned in 8 columns with one decimal. For example, mDiffTime = 2500 prints
        /// "Diff", padding, a tab, then "     2.5 s". Names longer than 24 characters are not cut,
        /// so their value column shifts right.
        /// </summary>
        string IPerformanceCounter.Print()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "Diff",
                Interlocked.Read(ref mDiffTime) / 1000f));

            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindFileConflicts",
                Interlocked.Read(ref mFindFileConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindDivergentMoveConflicts",
                Interlocked.Read(ref mFindDivergentMoveConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindCycleMoveConflicts",
                Interlocked.Read(ref mFindCycleMoveConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindEvilTwinConflicts",
                Interlocked.Read(ref mFindEvilTwinConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindMovedEvilTwinsConflicts",
                Interlocked.Read(ref mFindMovedEvilTwinsConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindAddMoveConflicts",
                Interlocked.Read(ref mFindAddMoveConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindChangeDeleteConflicts",
                Interlocked.Read(ref mFindChangeDeleteConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FindLoadedTwiceConflicts",
                Interlocked.Read(ref mFindLoadedTwiceConflictsTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "CalculateOpstToApply",
                Interlocked.Read(ref mCalculateOpsToApplyTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "FilterOperationsToApply",
                Interlocked.Read(ref mFilterOperationsToApplyTime) / 1000f));

            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "TotalFindMergeOperation",
                Interlocked.Read(ref mTotalFindMergeOperationTime) / 1000f));
            sb.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "TotalLogSum", GetTotalLogSum() / 1000f));

            return sb.ToString();
        }

        /// <summary>
        /// Adds the eleven phase counters and leaves out mTotalFindMergeOperationTime, so the
        /// reports can show the phase sum next to the whole-operation time.
        /// </summary>
        long GetTotalLogSum()
        {
            return Interlocked.Read(ref mDiffTime) +
            Interlocked.Read(ref mFindFileConflictsTime) +
            Interlocked.Read(ref mFindDivergentMoveConflictsTime) +
            Interlocked.Read(ref mFindCycleMoveConflictsTime) +
            Interlocked.Read(ref mFindEvilTwinConflictsTime) +
            Interlocked.Read(ref mFindMovedEvilTwinsConflictsTime) +
            Interlocked.Read(ref mFindAddMoveConflictsTime) +
            Interlocked.Read(ref mFindChangeDeleteConflictsTime) +
            Interlocked.Read(ref mFindLoadedTwiceConflictsTime) +
            Interlocked.Read(ref mCalculateOpsToApplyTime) +
            Interlocked.Read(ref mFilterOperationsToApplyTime);
        }

        /// <summary>
        /// Uses the same number format as Print but has no name column. For example, 1234 becomes
        /// 1.234 and then "     1.2 s", padded to 8 characters before the unit.
        /// </summary>
        static string GetTimeString(long time)
        {
            return string.Format("{0,8:0.0} s", time / 1000f);
        }
    }
}

/*
 * Accumulates elapsed time for each phase of a checkin in sixteen long counters and exposes them
 * through the IPerformanceCounter interface. The constructor registers the instance with the
 * shared PerformanceCounters registry under "CheckinOperation"; callers then add elapsed values
 * with Increment, and the counters are read with GetValues or Print and reset with Clean. Every
 * read and write goes through Interlocked, so concurrent checkins can add to the same counters
 * while a report is built. A report still reads each counter separately, so it is not one
 * consistent snapshot. Values are divided by 1000 and labelled as seconds, so the counters are
 * treated as milliseconds.
 */
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace Codice.CM.Server
{
    public class CheckinPerformance : IPerformanceCounter
    {
        /// <summary>
        /// Registration is a side effect of construction, so each new instance is handed to
        /// PerformanceCounters as soon as it exists.
        /// </summary>
        internal CheckinPerformance()
        {
            PerformanceCounters.Get().Register("CheckinOperation", this);
        }

        void IPerformanceCounter.Clean()
        {
            // Zeroes all sixteen counters, including the total, one field at a time. An Increment
            // running at the same moment may land before or after its own field is reset.
            Interlocked.Exchange(ref mGetServerTreeTime, 0);
            Interlocked.Exchange(ref mProcessChangesTime, 0);
            Interlocked.Exchange(ref mCreateItemsTime, 0);
            Interlocked.Exchange(ref mCreateRevisionsTime, 0);
            Interlocked.Exchange(ref mCreateChildrenItemsTime, 0);
            Interlocked.Exchange(ref mCreateMoveRealizationsTime, 0);
            Interlocked.Exchange(ref mUpdateLastChangesetForBranchTime, 0);
            Interlocked.Exchange(ref mCreateMergeLinksTime, 0);
            Interlocked.Exchange(ref mCreateRevisionMergesTime, 0);
            Interlocked.Exchange(ref mProcessMergeNeededExceptionsTime, 0);
            Interlocked.Exchange(ref mCacheCiTreeResult, 0);
            Interlocked.Exchange(ref mCreateChangeset, 0);
            Interlocked.Exchange(ref mCheckinChangesBoundaryStaff, 0);
            Interlocked.Exchange(ref mBuildResultObject, 0);
            Interlocked.Exchange(ref mBuildCiOpObject, 0);
            Interlocked.Exchange(ref mTotalCiOperation, 0);
        }

        Dictionary<string, object> IPerformanceCounter.GetValues()
        {
            // Builds one entry per counter plus a computed TotalLogSum entry, in the same order
            // Print uses. Each value is an already formatted string such as "     2.5 s", not a
            // number.
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add(BUILD_CI_OP_OBJECT, GetTimeString(
                    Interlocked.Read(ref mBuildCiOpObject)));
            values.Add(GET_SERVER_TREE, GetTimeString(
                    Interlocked.Read(ref mGetServerTreeTime)));
            values.Add(CACHE_CI_TREE, GetTimeString(
                    Interlocked.Read(ref mCacheCiTreeResult)));
            values.Add(CHECKIN_CHANGES_BOUNDARY_STUFF, GetTimeString(
                    Interlocked.Read(ref mCheckinChangesBoundaryStaff)));
            values.Add(PROCESS_CHANGES, GetTimeString(
                    Interlocked.Read(ref mProcessChangesTime)));
            values.Add(CREATE_ITEMS, GetTimeString(
                    Interlocked.Read(ref mCreateItemsTime)));
            values.Add(CREATE_REVISIONS, GetTimeString(
                    Interlocked.Read(ref mCreateRevisionsTime)));
            values.Add(CREATE_CHILDREN_ITEMS, GetTimeString(
                    Interlocked.Read(ref mCreateChildrenItemsTime)));
            values.Add(CREATE_MOVE_REALIZATIONS, GetTimeString(
                    Interlocked.Read(ref mCreateMoveRealizationsTime)));
            values.Add(CREATE_MERGE_LINKS, GetTimeString(
                    Interlocked.Read(ref mCreateMergeLinksTime)));
            // The CREATE_REVISION key is labelled "CreateRevisionMerges" and reports
            // mCreateRevisionMergesTime, which is separate from the CREATE_REVISIONS entry above.
            values.Add(CREATE_REVISION, GetTimeString(
                    Interlocked.Read(ref mCreateRevisionMergesTime)));
            values.Add(CREATE_CHANGESET, GetTimeString(
                    Interlocked.Read(ref mCreateChangeset)));
            values.Add(UPDATE_LAST_CHANGESET_FOR_BRANCH, GetTimeString(
                    Interlocked.Read(ref mUpdateLastChangesetForBranchTime)));
            values.Add(PROCESS_EXCEPTIONS, GetTimeString(
                    Interlocked.Read(ref mProcessMergeNeededExceptionsTime)));
            values.Add(BUILD_RESULT_OBJECT, GetTimeString(
                    Interlocked.Read(ref mBuildResultObject)));
            values.Add(TOTAL_CI_OPERATION, GetTimeString(
                    Interlocked.Read(ref mTotalCiOperation)));
            // TotalLogSum adds up the fifteen phase counters and leaves out TotalCiOperation, so
            // the two entries can differ and their gap is time not covered by any phase counter.
            values.Add(TOTAL_LOGS_SUM, GetTimeString(GetTotalLogSum()));

            return values;
        }

        string IPerformanceCounter.Print()
        {
            // Produces one line per counter using FORMAT_PATTERN: the name left-aligned in 24
            // characters, a tab, then seconds with one decimal right-aligned in 8 characters. For
            // example, 1234 becomes "     1.2 s".
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(FORMAT_PATTERN, BUILD_CI_OP_OBJECT, 
                Interlocked.Read(ref mBuildCiOpObject) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, GET_SERVER_TREE,
                Interlocked.Read(ref mGetServerTreeTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CACHE_CI_TREE,
                Interlocked.Read(ref mCacheCiTreeResult) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CHECKIN_CHANGES_BOUNDARY_STUFF,
                Interlocked.Read(ref mCheckinChangesBoundaryStaff) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, PROCESS_CHANGES,
                Interlocked.Read(ref mProcessChangesTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_ITEMS,
                Interlocked.Read(ref mCreateItemsTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_REVISIONS,
                Interlocked.Read(ref mCreateRevisionsTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_CHILDREN_ITEMS,
                Interlocked.Read(ref mCreateChildrenItemsTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_MOVE_REALIZATIONS,
                Interlocked.Read(ref mCreateMoveRealizationsTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_MERGE_LINKS,
                Interlocked.Read(ref mCreateMergeLinksTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_REVISION,
                Interlocked.Read(ref mCreateRevisionMergesTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, CREATE_CHANGESET,
                Interlocked.Read(ref mCreateChangeset) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, UPDATE_LAST_CHANGESET_FOR_BRANCH,
                Interlocked.Read(ref mUpdateLastChangesetForBranchTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, PROCESS_EXCEPTIONS,
                Interlocked.Read(ref mProcessMergeNeededExceptionsTime) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, BUILD_RESULT_OBJECT,
                Interlocked.Read(ref mBuildResultObject) / CONVERT_TO_SECONDS));
            sb.Append(string.Format(FORMAT_PATTERN, TOTAL_CI_OPERATION,
                Interlocked.Read(ref mTotalCiOperation) / CONVERT_TO_SECONDS));
            // The summed line is computed from fresh reads, so if counters change while the report
            // is built it may not equal the sum of the lines printed above it.
            sb.Append(string.Format(FORMAT_PATTERN, TOTAL_LOGS_SUM,
                GetTotalLogSum() / CONVERT_TO_SECONDS));
            return sb.ToString();
        }

        /// <summary>
        /// Adds atomically to whatever long the caller passes by reference, normally one of the
        /// counter fields below. Passing a reference to a local copy would change only that copy,
        /// never the counter.
        /// </summary>
        internal void Increment(long incr, ref long value)
        {
            Interlocked.Add(ref value, incr);
        }

        /// <summary>
        /// Returns the raw, unconverted TotalCiOperation value rather than the seconds string used
        /// by the reports.
        /// </summary>
        internal long GetTotalCiTime()
        {
            return Interlocked.Read(ref mTotalCiOperation);
        }

        /// <summary>
        /// Each field is read atomically on its own, so the result is a sum of separate reads.
        /// TotalCiOperation is not part of it.
        /// </summary>
        private long GetTotalLogSum()
        {
            return Interlocked.Read(ref mBuildCiOpObject) +
                Interlocked.Read(ref mGetServerTreeTime) +
                Interlocked.Read(ref mCacheCiTreeResult) +
                Interlocked.Read(ref mCheckinChangesBoundaryStaff) +
                Interlocked.Read(ref mProcessChangesTime) +
                Interlocked.Read(ref mCreateItemsTime) +
                Interlocked.Read(ref mCreateRevisionsTime) +
                Interlocked.Read(ref mCreateChildrenItemsTime) +
                Interlocked.Read(ref mCreateMoveRealizationsTime) +
                Interlocked.Read(ref mCreateChangeset) +
                Interlocked.Read(ref mUpdateLastChangesetForBranchTime) +
                Interlocked.Read(ref mProcessMergeNeededExceptionsTime) +
                Interlocked.Read(ref mBuildResultObject) +
                Interlocked.Read(ref mCreateMergeLinksTime) +
                Interlocked.Read(ref mCreateRevisionMergesTime);
        }

        /// <summary>
        /// Divides by a float 1000 and formats with one decimal and an 8-character width, so 2500
        /// becomes "     2.5 s" and 40 becomes "     0.0 s".
        /// </summary>
        private static string GetTimeString(long time)
        {
            return string.Format(FORMAT_MILLIS, time / CONVERT_TO_SECONDS);
        }

        /// <summary>
        /// Kept as fields, not properties, because Increment needs them by ref. Each holds a
        /// running total since construction or the last Clean.
        /// </summary>
        internal long mGetServerTreeTime;
        internal long mProcessChangesTime;
        internal long mCreateItemsTime;
        internal long mCreateRevisionsTime;
        internal long mCreateChildrenItemsTime;
        internal long mCreateMoveRealizationsTime;
        internal long mUpdateLastChangesetForBranchTime;
        internal long mCreateMergeLinksTime;
        internal long mCreateRevisionMergesTime;
        internal long mProcessMergeNeededExceptionsTime;
        internal long mCacheCiTreeResult;
        internal long mCreateChangeset;
        internal long mCheckinChangesBoundaryStaff;
        /// <summary>
        /// These three are public while the rest are internal; Clean, the reports and the sum treat
        /// them like the others.
        /// </summary>
        public long mBuildResultObject;
        public long mBuildCiOpObject;
        public long mTotalCiOperation;

        /// <summary>
        /// string.Format uses the current culture here, so the decimal separator in reports can be
        /// a comma.
        /// </summary>
        const string FORMAT_PATTERN = "{0,-24}\t{1,8:0.0} s\n";
        const string FORMAT_MILLIS = "{0,8:0.0} s";
        /// <summary>
        /// A float divisor makes every division in the reports produce fractional seconds instead
        /// of truncating like long division would.
        /// </summary>
        const float CONVERT_TO_SECONDS = 1000f;

        const string BUILD_CI_OP_OBJECT = "BuildCiOpObject";
        const string GET_SERVER_TREE = "GetServerTree";
        const string CACHE_CI_TREE = "CacheCiTreeResult";
        const string CHECKIN_CHANGES_BOUNDARY_STUFF = "CheckinChangesBoundaryStaff";
        const string PROCESS_CHANGES = "ProcessChanges";
        const string CREATE_ITEMS = "CreateItems";
        const string CREATE_REVISIONS = "CreateRevisions";
        const string CREATE_CHILDREN_ITEMS = "CreateChildrenItems";
        const string CREATE_MOVE_REALIZATIONS = "CreateMoveRealizations";
        const string CREATE_MERGE_LINKS = "CreateMergeLinks";
        const string CREATE_REVISION = "CreateRevisionMerges";
        const string CREATE_CHANGESET = "CreateChangeset";
        const string UPDATE_LAST_CHANGESET_FOR_BRANCH = "UpdateLastChangeset";
        const string PROCESS_EXCEPTIONS = "ProcessExceptions";
        const string BUILD_RESULT_OBJECT = "BuildResultObject";
        const string TOTAL_CI_OPERATION = "TotalCiOperation";
        const string TOTAL_LOGS_SUM = "TotalLogSum";
    }
}

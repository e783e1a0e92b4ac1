/*
 * Fetches revisions by scanning the contiguous id range that covers every requested revision, for
 * when there are too many ids to list one by one. NeedsToReadFullTable compares the request count
 * with the configured limit. Read computes the id bounds, runs one range query through
 * ReadRevisionsFromQuery and logs the elapsed time.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.ReadRevisions
{
    internal static class ReadRevisionFromFullTable
    {
        internal static bool NeedsToReadFullTable(
            ConnectionConfig config,
            Dictionary<long, RevisionInfo> readRevInfos)
        {
            long limitForFullTableRead = config.ConfigParams.
                GetLimitToFullTreeRevisionsLoad();

            // The comparison is strict, so a request of exactly the limit does not use the range
            // scan.
            return readRevInfos.Count > limitForFullTableRead;
        }

        internal static void Read(
            CmConnection conn,
            RepId repId,
            Dictionary<long, RevisionInfo> readRevInfos,
            DataConnection dataConn)
        {
            int queryStart = System.Environment.TickCount;

            CalculateIdsRange(readRevInfos, out long minObjId, out long maxObjId);

            string query = string.Format(
                READ_REVISIONS_RANGE_QUERY,
                minObjId, maxObjId);

            // Rows inside the range that were not requested still come back; the dictionary-backed
            // provider sends them to its scratch object, so only requested entries are updated.
            ReadRevisionsFromQuery.Read(
                conn, repId, query, readRevInfos, dataConn);

            TreeNodeReaderLogger.LogMessage(
                "ReadPendingRevisions-Full", readRevInfos.Count,
                queryStart, repId);
        }

        private static void CalculateIdsRange(
            Dictionary<long, RevisionInfo> readRevInfos,
            out long minObjId,
            out long maxObjId)
        {
            minObjId = long.MaxValue;
            maxObjId = long.MinValue;
            // Example: ids 100, 105 and 250 give the range 100 to 250, one query that may return
            // up to 151 rows. With an empty dictionary the bounds stay at long.MaxValue and
            // long.MinValue, so the query matches nothing.
            foreach (RevisionInfo revInfo in readRevInfos.Values)
            {
                if (revInfo.Id > maxObjId)
                    maxObjId = revInfo.Id;

                if (revInfo.Id < minObjId)
                    minObjId = revInfo.Id;
            }
        }

        const string READ_REVISIONS_RANGE_QUERY = @"SELECT  " +
            "r.iobjid as iobjid, " +
            "r.isize as isize, " +
            "r.fiditem as fiditem, " +
            "r.fidparentrevision as fidparentrevision, " +
            "r.fidbranch as fidbranch, " +
            "r.shash as shash, " +
            "r.itype as itype, " +
            "r.fidchangeset as fidchangeset ,  " +

            "o.dtimestamp as dtimestamp, " +
            "o.fidowner as fidowner,  " +
            "o.fidacl as fidacl " +
        " FROM revision r, object o " +
        " WHERE r.iobjid = o.iobjid" +
        " AND o.iobjid >={0} AND o.iobjid <= {1}";
    }
}

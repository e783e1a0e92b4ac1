/*
 * Fetches the requested revisions with one query that lists their ids in an IN clause, which
 * InClauseBuilder builds from the dictionary keys. UseInClauseForReadRevisions lets the caller
 * decide from the request count and the given limit whether this strategy applies.
 * ReadRevisionsFromQuery parses the rows into the matching dictionary entries, and the elapsed
 * time is logged.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.ReadRevisions
{
    internal static class ReadRevisionFromIn
    {
        internal static bool UseInClauseForReadRevisions(
            int inClauseLimit,
            Dictionary<long, RevisionInfo> readRevInfos)
        {
            return InClauseBuilder.UseInClause(inClauseLimit, readRevInfos.Count);
        }

        internal static void Read(
            CmConnection conn,
            RepId repId,
            Dictionary<long, RevisionInfo> readRevInfos,
            DataConnection dataConn)
        {
            int queryStart = System.Environment.TickCount;

            // The keys, not the RevisionInfo ids, feed the list, since the provider also looks
            // rows up by key.
            string inClause = InClauseBuilder.GetInClause(readRevInfos.Keys);

            string query = string.Format(
                READ_REVISIONS_IN_QUERY, inClause);

            ReadRevisionsFromQuery.Read(
                conn, repId, query, readRevInfos, dataConn);

            TreeNodeReaderLogger.LogMessage(
                "ReadPendingRevisions-In", readRevInfos.Count,
                queryStart, repId);
        }

        const string READ_REVISIONS_IN_QUERY = @"SELECT  " +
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
        " AND r.iobjid in ({0})";
    }
}

/*
 * Fetches revisions by joining the revision and object tables with a temporary table whose name
 * the caller supplies, so the database filters by the ids stored there. That table must already
 * hold the wanted ids in a column named iobjid. ReadRevisionsFromQuery parses the rows into the
 * matching dictionary entries, and the elapsed time is logged under
 * "ReadPendingRevisions-TmpRead".
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.ReadRevisions
{
    internal static class ReadRevisionFromTmpTable
    {
        internal static void Read(
            CmConnection conn,
            RepId repId,
            string tmpTableName,
            Dictionary<long, RevisionInfo> readRevInfos,
            DataConnection dataConn)
        {
            int ini = System.Environment.TickCount;

            string query = string.Format(
                READ_REVISIONS_TMP_TABLE_QUERY, tmpTableName);

            ReadRevisionsFromQuery.Read(
                conn, repId, query, readRevInfos, dataConn);

            TreeNodeReaderLogger.LogMessage(
                "ReadPendingRevisions-TmpRead", readRevInfos.Count,
                ini, repId);
        }

        const string READ_REVISIONS_TMP_TABLE_QUERY = @"SELECT  " +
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
        " FROM revision r, object o, {0} t " +
        " WHERE r.iobjid = o.iobjid " +
        " AND r.iobjid = t.iobjid";
    }
}

/*
 * Fetches requested revisions one at a time with a single parameterized command reused for every
 * id, so there is one database round trip per revision. For each revision it sets the parameter,
 * runs the reader and parses the first row straight into that revision through a provider that
 * always returns the current target. The finally block cleans up the command and logs the timing,
 * so both happen even when a query fails.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.ReadRevisions
{
    internal static class ReadRevisionFromParameters
    {
        internal static void Read(
            CmConnection conn,
            RepId repId,
            Dictionary<long, RevisionInfo> readRevInfos,
            DataConnection dataConn)
        {
            int queryStart = System.Environment.TickCount;

            // The prefix comes from the data connection, so the same name fits both the command
            // text and the parameter on each database backend.
            string paremeterName = dataConn.GetParametersNamePrefix() + "revId";

            string queryStr = string.Format(READ_REVISION_QUERY, paremeterName);

            BasicRevisionInfoObjectProvider revProvider =
                new BasicRevisionInfoObjectProvider();

            CmCommand cmd = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            System.Data.IDbDataParameter paramValue = cmd.CreateParameter();
            paramValue.ParameterName = paremeterName;
            cmd.Parameters.Add(paramValue);

            cmd.CommandText = queryStr;

            try
            {
                foreach (RevisionInfo revInfo in readRevInfos.Values)
                {
                    paramValue.Value = revInfo.Id;

                    CmDataReader dr = dataConn.ExecuteReader(conn, cmd);

                    try
                    {
                        // A revision with no row is skipped and keeps the values it already had.
                        if (!dr.Read())
                            continue;

                        // Pointing the provider at this revision makes ObjectManager write the row
                        // into it, whatever id the row carries.
                        revProvider.RevInfo = revInfo;

                        ObjectManager.GetRevisionInfo(repId, dr, revProvider);
                    }
                    finally
                    {
                        // Each reader is closed before the same command runs again.
                        dr.Close();
                    }
                }
            }
            finally
            {
                cmd.Parameters.Clear();

                dataConn.ReleaseCommand(conn, cmd);

                TreeNodeReaderLogger.LogMessage(
                    "ReadPendingRevisions-Params", readRevInfos.Count,
                    queryStart, repId);
            }
        }

        class BasicRevisionInfoObjectProvider : ObjectManager.IRevisionObjectProvider
        {
            public RevisionInfo GetRevisionInfo(long iobjid)
            {
                return RevInfo;
            }

            public RevisionInfo RevInfo;
        }

        const string READ_REVISION_QUERY = @"SELECT  " +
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
        " AND r.iobjid = {0}";
    }
}

/*
 * Looks up the GUID of each object id in a repository on SQL Server, choosing between an inline IN
 * list and a temporary table by the configured IN-clause limit. GetGuidsFromObjectIds takes one
 * repository connection and reads an id-to-GUID dictionary through either path. It releases the
 * connection in a finally block, and the temporary-table path also drops its table in a finally
 * block. Results come back in the order of the input ids.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerDataQueryRep : DataQueryRep
    {
        /// <summary>
        /// Used only to bulk-load the ids into the temporary table.
        /// </summary>
        protected BulkCopier mBulkCopier;

        private const string GUIDS_IN_QUERY_FORMAT =
            "SELECT o.iobjid as iobjid, " +
            " o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
            "  FROM object o " +
            "WHERE o.iobjid in ({0})";

        private const string GUIDS_TMP_QUERY_FORMAT =
            "SELECT o.iobjid as iobjid, " +
            " o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
            "  FROM object o, {0} tmp " +
            "WHERE o.iobjid=tmp.iobjid";

        internal SqlServerDataQueryRep(
            DataConnection dataConn,
            IDataQuery dataQuery,
            BulkCopier bulkCopier)
            : base(dataConn, dataQuery)
        {
            mBulkCopier = bulkCopier;
        }

        internal override Guid[] GetGuidsFromObjectIds(
            RepId repId, IList<long> ids)
        {
            // GetIdsInClause needs at least one id, so the empty case has to stop here.
            if (ids.Count == 0)
                return new Guid[0];

            int time = Environment.TickCount;

            Dictionary<long, Guid> guidsByIds = ReadGuidsForIds(repId, ids);

            mLog.DebugFormat(
                "Read {0} guids {1}ms", ids.Count, Environment.TickCount - time);

            Guid[] result = new Guid[ids.Count];

            // Output follows input order. An id with no object row yields Guid.Empty, and a
            // repeated id gets the same GUID at each of its positions. For example, ids [7, 99, 7]
            // with only 7 found give [g7, Empty, g7].
            for (int i = 0; i < ids.Count; i++)
            {
                Guid guid;

                if (!guidsByIds.TryGetValue(ids[i], out guid))
                    guid = Guid.Empty;

                result[i] = guid;
            }

            return result;
        }

        Dictionary<long, Guid> ReadGuidsForIds(
            RepId repId, IList<long> ids)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (UseInClauseForIds(ids))
                    return ReadGuidsFromIn(conn, ids);

                return ReadGuidsFromTmpTable(conn, ids);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        bool UseInClauseForIds(IList<long> ids)
        {
            // The comparison is strict: with a limit of 1000, 999 ids use the IN list and 1000 ids
            // use a temporary table.
            return ids.Count < mDataConn.Config.ConfigParams.GetInClauseLimit();
        }

        Dictionary<long, Guid> ReadGuidsFromIn(CmConnection conn, IList<long> ids)
        {
            string query = string.Format(
                GUIDS_IN_QUERY_FORMAT,
                GetIdsInClause(ids));

            return ReadGuidsFromTable(conn, query);
        }

        string GetIdsInClause(ICollection<long> objIds)
        {
            StringBuilder idsInClause = new StringBuilder();

            foreach (long id in objIds)
            {
                idsInClause.Append(id).Append(",");
            }

            // Drops the trailing comma, so ids 5 and 7 become "5,7," and then "5,7".
            idsInClause.Remove(idsInClause.Length - 1, 1);

            return idsInClause.ToString();
        }

        Dictionary<long, Guid> ReadGuidsFromTmpTable(
            CmConnection conn, IList<long> ids)
        {
            // The table name comes from the SqlServerDataConnection. The finally block drops the
            // table whether building it or reading from it throws.
            string tableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();
            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn, ids, tableName, mDataConn, mBulkCopier);

                return ReadGuidsFromTmpTable(conn, tableName);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tableName);
            }
        }

        Dictionary<long, Guid> ReadGuidsFromTmpTable(
            CmConnection conn, string tmpTableName)
        {
            string query = string.Format(
                GUIDS_TMP_QUERY_FORMAT,
                tmpTableName);

            return ReadGuidsFromTable(conn, query);
        }

        Dictionary<long, Guid> ReadGuidsFromTable(
            CmConnection conn, string query)
        {
            Dictionary<long, Guid> result =
                new Dictionary<long, Guid>();

            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (reader.Read())
                {
                    long objId = reader.GetIntId(0);

                    // Columns 1 and 2 hold the high and low halves of the GUID. If the same id
                    // appears in more than one row, the later row overwrites the earlier entry.
                    result[objId] = GuidReader.ReadGuid(
                        reader, 1, 2);
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }

            return result;
        }
    }
}

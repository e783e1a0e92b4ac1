/*
 * Gives the SQL-based replication reader a SQL Server way to load objects by a collection of ids.
 * ReadObjectsFromIds builds the query from the caller's select fields, FROM tables and id column.
 * When InClauseBuilder accepts the id count under the configured limit, the ids go into an IN
 * list. Otherwise they are bulk-copied into a "#tmp" local temporary table, joined on its iobjid
 * column, and the table is dropped afterwards. Both paths pass the query, reader delegate, cancel
 * checker and progress to the base ReadObjectsFromQuery.
 */
using System.Collections.Generic;

using Codice.CM.Data.Replication;
using Codice.CM.Common;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerReplicatorReader : SqlReplicatorReader
    {
        internal SqlServerReplicatorReader(DataConnection dataConn)
            : base(dataConn)
        {
            // One BulkCopier per reader, reused for every temporary table it builds.
            mBulkCopier = new BulkCopier(dataConn);
        }

        /// <summary>
        /// Runs on the caller's connection and neither opens nor releases it.
        /// </summary>
        internal override List<T> ReadObjectsFromIds<T>(CmConnection conn,
            RepId repId,
            string selectFields, string fromTables, string idField,
            ICollection<long> ids, ReaderDelegate<T> dataReader,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            if (InClauseBuilder.UseInClause(
                mDataConn.Config.ConfigParams.GetInClauseLimit(),
                ids.Count))
            {
                return ReadObjectsFromInClause(conn, repId,
                    selectFields, fromTables, idField, ids, dataReader,
                    cancelChecker, replicatorProgress);
            }

            return ReadObjectsFromTmpTable(conn, repId,
                selectFields, fromTables, idField, ids, dataReader,
                cancelChecker, replicatorProgress);
        }

        List<T> ReadObjectsFromInClause<T>(CmConnection conn,
            RepId repId,
            string selectFields, string fromTables, string idField,
            ICollection<long> ids, ReaderDelegate<T> dataReader,
            ICancelableProcess cancelChecker, ReplicatorProgress replicatorProgress)
        {
            // For example, fields "b.iobjid, b.sname", tables "branch b" and id field "b.iobjid"
            // give "SELECT b.iobjid, b.sname FROM branch b WHERE b.iobjid IN (...)".
            string query = string.Format(
                "SELECT {0} FROM {1} WHERE {2} IN ({3})",
                selectFields, fromTables, idField,
                InClauseBuilder.GetInClause(ids));

            return ReadObjectsFromQuery(conn, repId,
                query, dataReader, cancelChecker, replicatorProgress);
        }

        List<T> ReadObjectsFromTmpTable<T>(CmConnection conn,
            RepId repId,
            string selectFields, string fromTables, string idField,
            ICollection<long> ids, ReaderDelegate<T> dataReader,
            ICancelableProcess cancelChecker, ReplicatorProgress replicatorProgress)
        {
            // The cast requires mDataConn to be a SqlServerDataConnection.
            string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn, ids, tmpTableName, mDataConn, mBulkCopier);

                // With the same example the query becomes "SELECT b.iobjid, b.sname FROM branch b
                // INNER JOIN #tmp... tmpIds ON b.iobjid=tmpIds.iobjid"; the id field must be
                // written so it is valid after an INNER JOIN.
                string query = string.Format(
                    "SELECT {0} FROM {1} INNER JOIN {2} tmpIds ON {3}=tmpIds.iobjid",
                    selectFields, fromTables, tmpTableName, idField);

                return ReadObjectsFromQuery(conn, repId,
                    query, dataReader, cancelChecker, replicatorProgress);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
            }
        }

        private BulkCopier mBulkCopier;
    }
}

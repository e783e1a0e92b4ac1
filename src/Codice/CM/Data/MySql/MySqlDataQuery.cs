/*
 * Reads revision data for a set of ids on MySQL, either with an IN-clause query or by joining
 * against a temporary table of the ids. ReadRevisionFromIn.UseInClauseForReadRevisions, given the
 * configured IN-clause limit, picks the path; the temporary table is built, read and dropped on
 * the same connection.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Codice.CM.Common;
using Codice.CM.Data.ReadRevisions;
using Codice.CM.Data.Security;

namespace Codice.CM.Data.MySql
{
	internal class MySqlDataQuery : SqlDataQuery
	{
		internal MySqlDataQuery(
			DataConnection dataConn,
			TriggerReader triggerReader,
			RepositorySeidCache repositorySeidCache)
			: base(dataConn, triggerReader, repositorySeidCache)
		{
		}

        internal override void ReadRevisionInfos(
            RepId repId, Dictionary<long, RevisionInfo> readRevInfos)
        {
            // An empty set needs no connection or query.
            if (readRevInfos.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (ReadRevisionFromIn.UseInClauseForReadRevisions(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(),
                    readRevInfos))
                {
                    ReadRevisionFromIn.Read(conn, repId, readRevInfos, mDataConn);
                    return;
                }

                ReadRevisionInfos(conn, repId, readRevInfos);
            }
            finally
            {
                // Runs on both paths, including the early return after the IN-clause read.
                mDataConn.ReleaseConnection(conn);
            }
        }

        void ReadRevisionInfos(
            CmConnection conn, RepId repId, Dictionary<long, RevisionInfo> readRevInfos)
        {
			// The cast requires this query to run on a MySqlDataConnection, which owns the
			// temporary-table helpers.
			MySqlDataConnection mySqlConnection = (MySqlDataConnection)mDataConn;

			string tmpTableName = mySqlConnection.GetTmpTableName();
			try
			{
				MySqlRevisionsTmpTableBuilder.BuildTmpTable(
					conn, repId, readRevInfos.Keys, tmpTableName, mySqlConnection);

                ReadRevisionFromTmpTable.Read(conn, repId, tmpTableName, readRevInfos, mDataConn);
			}
			finally
			{
				// Dropping in finally removes the table even if building or reading fails; it must
				// use the same conn because the temporary table belongs to that session.
				mySqlConnection.DropTmpTable(conn, tmpTableName);
			}
		}
    }
}

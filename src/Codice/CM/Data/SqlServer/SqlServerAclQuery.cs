/*
 * Looks up the ACL id of each of a set of repository objects in SQL Server and adds it to a
 * caller-supplied dictionary keyed by object id. FillRepObjectsAclIdsFromDB takes one repository
 * connection and picks one of two query shapes: a literal IN list when InClauseBuilder accepts the
 * id count under the configured limit, or a temporary table of ids loaded through the BulkCopier
 * and joined against the object table. Both shapes end in the same reader loop, which keeps only
 * rows whose object type carries an ACL. The temporary table is dropped and the connection
 * released in finally blocks, in that order, on success or failure.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerAclQuery : AclQuery
    {
        /// <summary>
        /// Hands the ids to SqlServerTmpTableBuilder when the temporary-table path is taken.
        /// </summary>
        protected BulkCopier mBulkCopier;

        /// <summary>
        /// Builds its own BulkCopier over the same data connection.
        /// </summary>
        internal SqlServerAclQuery(
            DataConnection dataConn,
            RepositoryQuery repositoryQuery,
            RepositorySeidCache repositorySeidCache,
            RepositoriesAclCache repositoriesAclCache,
            RepositoryAclCache repoAclCache,
            RepositoryAclIdCache repositoryAclIdCache)
            : this(dataConn, repositoryQuery, new BulkCopier(dataConn),
                   repositorySeidCache, repositoriesAclCache,
                   repoAclCache, repositoryAclIdCache)
        {
        }

        protected SqlServerAclQuery(
            DataConnection dataConn,
            RepositoryQuery repositoryQuery,
            BulkCopier bulkCopier,
            RepositorySeidCache repositorySeidCache,
            RepositoriesAclCache repositoriesAclCache,
            RepositoryAclCache repoAclCache,
            RepositoryAclIdCache repositoryAclIdCache)
            : base(dataConn, repositoryQuery, repositorySeidCache,
                   repositoriesAclCache, repoAclCache, repositoryAclIdCache)
        {
            mBulkCopier = bulkCopier;
        }

        protected override void FillRepObjectsAclIdsFromDB(
            RepId repId,
            ICollection<long> pendingObjIds,
            Dictionary<long, long> repObjectsAclIds)
        {
            // With nothing pending, it returns before taking a connection from mDataConn.
            if (pendingObjIds.Count == 0)
            {
                return;
            }

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // The configured IN-clause limit and the id count decide the query shape; any
                // count the builder rejects goes through a temporary table instead.
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(),
                    pendingObjIds.Count))
                {
                    FillRepObjectsAclIdsFromInClause(conn, pendingObjIds, repObjectsAclIds);
                    return;
                }

                FillRepObjectsAclIdsFromTmpTable(conn, pendingObjIds, repObjectsAclIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        private void FillRepObjectsAclIdsFromInClause(
            CmConnection conn, ICollection<long> pendingObjIds,
            Dictionary<long, long> repObjectsAclIds)
        {
            string query = string.Format(
                "SELECT o.iobjid, o.fidacl, o.itype FROM object o WHERE iobjid IN ({0})",
                InClauseBuilder.GetInClause(pendingObjIds));

            FillRepObjectsAclIdsTableFromQuery(conn, query, repObjectsAclIds);
        }

        private void FillRepObjectsAclIdsFromTmpTable(
            CmConnection conn,
            ICollection<long> pendingObjIds,
            Dictionary<long, long> repObjectsAclIds)
        {
            // The cast requires mDataConn to be a SqlServerDataConnection; the name is a fresh
            // "#tmp" local temporary table, visible only to this connection's session.
            string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();
            try
            {
                // The table is filled on the same connection that runs the join, because a local
                // temporary table exists only in that session.
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn, pendingObjIds, tmpTableName, mDataConn, mBulkCopier);

                string query = string.Format(
                    "SELECT o.iobjid, o.fidacl, o.itype " +
                    "  FROM object o INNER JOIN {0} tmpIds ON o.iobjid = tmpIds.iobjid ",
                    tmpTableName);

                FillRepObjectsAclIdsTableFromQuery(conn, query, repObjectsAclIds);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
            }
        }

        private void FillRepObjectsAclIdsTableFromQuery(
            CmConnection conn, string query,
            Dictionary<long, long> repObjectsAclIds)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (reader.Read())
                {
                    // Column 2 is itype; rows for object types without an ACL are skipped and
                    // never reach the dictionary.
                    if (!IsObjectTypeWithAcl((ObjectType)System.Convert.ToInt16(reader.Reader[2])))
                        continue;

                    // Dictionary.Add throws on a duplicate key, so an object id already present in
                    // repObjectsAclIds makes the whole fill fail.
                    repObjectsAclIds.Add(reader.GetIntId(0), reader.GetIntId(1));
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
        }
    }
}

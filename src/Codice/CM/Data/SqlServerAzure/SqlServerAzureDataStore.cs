/*
 * Azure SQL data store built on the SQL Server store. Initialize wires in Azure-specific parts in
 * place of the base ones. Editing directory children throws NotSupportedException, and deleting
 * item data does nothing. Deleting a changeset's revisions records each non-directory revision's
 * id and size through a cloud deleted-revision writer, then marks the changeset tree as deleted.
 */
using System;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.SqlServer;
using Codice.CM.Data.Replication;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using BlockStorer = Codice.CM.Data.BlockStorer;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureDataStore : SqlServerDataStore
    {
        /// <summary>
        /// Assigns the fields directly instead of calling the base Initialize. The order matters:
        /// mBulkCopier must exist before BulkStorer uses it, and mSeidStore before MultiRowStorer.
        /// The as cast hands BlockStorer null if the blob store does not implement
        /// ISaveDirectoryChildren.
        /// </summary>
        internal override void Initialize(
            DataConnection dataConn,
            IDataManager dataManager,
            IRepositoryQuery repositoryQuery,
            SqlDataQuery dataQuery,
            SeidStore seidStore,
            SeidCache repositoriesSeidCache,
            RepositorySeidCache repositorySeidCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            mDataConn = dataConn;
            mDataManager = dataManager;
            mDataQuery = dataQuery;
            mRepositoryQuery = repositoryQuery;

            mBlobStore = new SqlServerAzureBlobStore();
            mBlockStorer = new BlockStorer(mDataConn, mDataQuery, mBlobStore as BlockStorer.ISaveDirectoryChildren, seidStore);
            mBulkCopier = new AzureBulkCopier(mDataConn);

            mSeidStore = seidStore;

            mMultiRowStorer = new MultiRowStorer(mDataConn, mSeidStore);
            mBulkStorer = new BulkStorer(mBulkCopier, mSeidStore, dataManager);

            mRepositoriesSeidCache = repositoriesSeidCache;
            mRepositorySeidCache = repositorySeidCache;
            mRepositoryAclIdCache = repositoryAclIdCache;
        }

        public override void RemoveDirectoryChildrenData(RepId repId, long dirRevId)
        {
            throw new NotSupportedException(
                "RemoveDirectoryChildrenData is not available on the azure server");
        }

        public override void UpdateChildItemsForRevId(
            RepId repId, long revId, System.Collections.Generic.List<ChildItem> childItems)
        {
            throw new NotSupportedException(
                "UpdateChildItemsForRevId is not available on the azure server");
        }

        protected override void DeleteChangesetRevisionsData(
            CmConnection conn, long csId)
        {
            // The writer and the tree mark are both keyed to the current transaction's Guid taken
            // from TransactionManager.
            Guid ts = TransactionManager.Get().GetCurrentTransaction();

            ICloudDeletedRevisionWriter deletedRevisions =
                CloudTreeOperations.GetDeletedRevisionWriter(conn.RepId, ts);

            try
            {
                CmCommand command = mDataConn.CreateCommand(
                    conn, EnumCommandType.cmdNormal);
                try
                {
                    IDbDataParameter param = command.CreateParameter();
                    param.ParameterName =
                        mDataConn.GetParametersNamePrefix().ToString() + "csid";
                    param.Value = csId;

                    // Clears any leftover parameters so that csid is the only one bound.
                    command.Parameters.Clear();
                    command.Parameters.Add(param);

                    // The directory type goes into the SQL text as its numeric short value, while
                    // the changeset id is bound as a parameter.
                    command.CommandText = "SELECT r.iobjid, r.isize " +
                        "  FROM revision r " +
                        " WHERE r.itype<>" + (short)EnumRevisionType.enDirectory +
                        "   AND r.fidchangeset=" + param.ParameterName;
                    CmDataReader reader = mDataConn.ExecuteReader(
                        conn, command);
                    try
                    {
                        while (reader.Read())
                        {
                            // Reads iobjid as a 32-bit int and isize as a 64-bit long, and makes
                            // one write per revision row.
                            deletedRevisions.WriteDeletedRevision(
                                reader.Reader.GetInt32(0),
                                reader.Reader.GetInt64(1));
                        }
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }

                // Runs only after all revision rows are written and the reader and command are
                // released; if the query throws, the tree is not marked, but the writer is still
                // closed.
                CloudTreeOperations.MarkChangesetTreeAsDeleted(
                    conn.RepId, ts, csId);
            }
            finally
            {
                deletedRevisions.Close();
            }
        }

        /// <summary>
        /// Overridden with an empty body, so deleting an item removes no item data entries on this
        /// store.
        /// </summary>
        protected override void DeleteItemDataEntries(CmConnection conn, long itemId) { }
    }
}

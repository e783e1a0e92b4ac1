/*
 * Builds SQL Server temporary tables that other queries join against, and wraps bulk inserts of
 * replicated data in an extended transaction keep-alive. Every Build method runs the same three
 * steps on the caller's connection. It creates a table under the caller's name, bulk-loads the
 * given rows through the BulkCopier, then adds a clustered index on the loaded columns. The caller
 * owns the table name and drops the table afterwards, as SqlServerDataQueryRep does. Each
 * BulkStorer Save method raises the keep-alive, delegates one insert to the BulkCopier, and
 * restores the previous keep-alive even if the insert throws.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Data.SqlServer
{
    internal static class SqlServerTmpTableBuilder
    {
        /// <summary>
        /// {0} is the temporary table name. The single iobjid column is what the GUID lookup in
        /// SqlServerDataQueryRep joins against the object table.
        /// </summary>
        private const string CREATE_TMP_IDS_TABLE_QUERY =
            "CREATE TABLE {0} (iobjid INT)";

        /// <summary>
        /// Index names are the table name plus a suffix, so tables built from the same template
        /// under different names never share an index name.
        /// </summary>
        private const string CREATE_TMP_IDS_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_ID ON {0} (iobjid)";

        /// <summary>
        /// {1} is filled with the collation reported by SqlServerDataManager, so name comparisons
        /// against this column use that collation instead of the default of the temporary database.
        /// </summary>
        private const string CREATE_TMP_SHORT_NAMES_TABLE_QUERY =
            "CREATE TABLE {0} (sname NVARCHAR (100) COLLATE {1})";

        private const string CREATE_TMP_NAMES_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_NAME ON {0} (sname)";

        /// <summary>
        /// A GUID is stored as two BIGINT halves, iguidhigh and iguidlow. These are the same pair
        /// of columns that SqlServerDataQueryRep reads from the object table.
        /// </summary>
        private const string CREATE_TMP_GUID_TABLE_QUERY =
            "CREATE TABLE {0} (iguidhigh BIGINT, iguidlow BIGINT)";

        private const string CREATE_TMP_GUID_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_GUID ON {0} (iguidhigh, iguidlow)";

        /// <summary>
        /// The index covers both columns as a pair, so rows with the same iobjid are ordered by
        /// ichangesetid.
        /// </summary>
        private const string CREATE_TMP_CSET_REFERENCES_TABLE_QUERY =
            "CREATE TABLE {0} (iobjid INT, ichangesetid INT)";

        private const string CREATE_TMP_CSET_REFERENCES_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_ID_CSET ON {0} (iobjid, ichangesetid)";

        private const string CREATE_TMP_LABELED_CSETS_TABLE_QUERY =
            "CREATE TABLE {0} (iobjid INT, fidchangeset INT)";

        private const string CREATE_TMP_LABELED_CSETS_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_ID_CSET ON {0} (iobjid, fidchangeset)";

        /// <summary>
        /// BuildDataRequestsTmpTable, BuildExistingDataTmpTable and BuildDatasCheckerTmpTable all
        /// use this template. Their tables have the same shape and differ only in which BulkCopier
        /// insert fills them.
        /// </summary>
        private const string CREATE_TMP_DATAS_TABLE_QUERY =
            "CREATE TABLE {0} (fidobject INT, isegment INT)";

        private const string CREATE_TMP_DATAS_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_ID ON {0} (fidobject, isegment)";

        /// <summary>
        /// Pairs each branch name with its parent id. The index below covers the pair, with the
        /// name taking the same collation as the short-names table.
        /// </summary>
        private const string CREATE_TMP_BR_NAMES_TABLE_QUERY =
            "CREATE TABLE {0} (sname NVARCHAR (100) COLLATE {1}, fidparent INT)";

        private const string CREATE_TMP_BR_NAMES_INDEX_QUERY =
            "CREATE CLUSTERED INDEX {0}_BR_NAME ON {0} (sname, fidparent)";

        /// <summary>
        /// The index is created only after the bulk load, so the insert writes into an unindexed
        /// table and the clustered index is built once over the full set. No table may already
        /// exist under tmpTableName, or CREATE TABLE fails before anything is loaded.
        /// </summary>
        internal static void BuildIdsTmpTable(
            CmConnection conn,
            ICollection<long> ids,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_IDS_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertIdsTmpTable(conn, tmpTableName, ids);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_IDS_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// Uses the same create, load and index order as BuildIdsTmpTable. dataManager is used only
        /// to obtain the column collation for the CREATE statement.
        /// </summary>
        internal static void BuildShortNamesTmpTable(
            CmConnection conn,
            ICollection<string> names,
            string tmpTableName,
            DataConnection dataConn,
            DataManager dataManager,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(
                    CREATE_TMP_SHORT_NAMES_TABLE_QUERY,
                    tmpTableName, GetColumnCollation(dataManager)));

            bulkCopier.InsertNamesTmpTable(conn, tmpTableName, names);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_NAMES_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// Each GUID becomes one row of the high and low BIGINT pair, and the index covers both
        /// columns together.
        /// </summary>
        internal static void BuildGuidsTmpTable(
            CmConnection conn,
            ICollection<Guid> guids,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_GUID_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertGuidsTmpTable(conn, tmpTableName, guids);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_GUID_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// The progress reporter goes straight to the bulk insert. The create and index steps
        /// report nothing, so progress covers only the loading of rows.
        /// </summary>
        internal static void BuildCsetReferencesTmpTable(
            CmConnection conn,
            ICollection<ChangesetInfo> csetReferences,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier,
            IOperationProgress progress
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_CSET_REFERENCES_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertCsetReferencesTmpTable(conn, tmpTableName, csetReferences, progress);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_CSET_REFERENCES_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// The column is named fidchangeset here rather than ichangesetid, so joins against this
        /// table use a different column name than the changeset references table.
        /// </summary>
        internal static void BuildLabeledCsetsTmpTable(
            CmConnection conn,
            ICollection<LabeledCset> labeledCsets,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier,
            IOperationProgress progress
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_LABELED_CSETS_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertLabeledCsetsTmpTable(conn, tmpTableName, labeledCsets, progress);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_LABELED_CSETS_INDEX_QUERY, tmpTableName));
        }

        internal static void BuildDataRequestsTmpTable(
            CmConnection conn,
            ICollection<DataRequest> requests,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_DATAS_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertDataRequestsTmpTable(conn, tmpTableName, requests);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_DATAS_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// revIds and segments go to the bulk insert as two separate lists. How they become
        /// (fidobject, isegment) rows is decided by InsertTmpExistingDatas.
        /// </summary>
        internal static void BuildExistingDataTmpTable(
            CmConnection conn,
            IList<long> revIds,
            IList<ulong> segments,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_DATAS_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertTmpExistingDatas(
                conn, tmpTableName, revIds, segments);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_DATAS_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// Builds the same (fidobject, isegment) table, filled from packet file data entries.
        /// </summary>
        internal static void BuildDatasCheckerTmpTable(
            CmConnection conn,
            PacketFileReader.FileData[] datas,
            string tmpTableName,
            DataConnection dataConn,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_DATAS_TABLE_QUERY, tmpTableName));

            bulkCopier.InsertTmpDatasChecker(conn, tmpTableName, datas);

            dataConn.ExecuteNonQuery(
                conn, string.Format(CREATE_TMP_DATAS_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// The collation is looked up before CREATE TABLE runs, because it is an argument to
        /// string.Format.
        /// </summary>
        internal static void BuildBranchesNamesTmpTable(
            CmConnection conn,
            IList<BranchName> names,
            string tmpTableName,
            DataConnection dataConn,
            DataManager dataManager,
            BulkCopier bulkCopier
        )
        {
            dataConn.ExecuteNonQuery(conn, string.Format(
                    CREATE_TMP_BR_NAMES_TABLE_QUERY,
                    tmpTableName, GetColumnCollation(dataManager)));

            bulkCopier.InsertBranchesNamesTmpTable(conn, tmpTableName, names);

            dataConn.ExecuteNonQuery(conn, string.Format(
                CREATE_TMP_BR_NAMES_INDEX_QUERY, tmpTableName));
        }

        /// <summary>
        /// Casts to SqlServerDataManager, so passing any other DataManager throws
        /// InvalidCastException before any table is created.
        /// </summary>
        static string GetColumnCollation(DataManager dataManager)
        {
            return ((SqlServerDataManager)dataManager).ObtainColumnCollation();
        }
    }

    /// <summary>
    /// Keeps the BulkCopier, SeidStore and data manager it was given for its whole lifetime. Each
    /// Save method wraps one BulkCopier insert in the same set-keep-alive, insert, restore pattern.
    /// </summary>
    internal class BulkStorer
    {
        IDataManager mDataManager;
        BulkCopier mBulkCopier;
        /// <summary>
        /// Only SaveRepObjectInfos passes this on, to InsertRepObjectInfos.
        /// </summary>
        Codice.CM.Data.Security.SeidStore mSeidStore;

        internal BulkStorer(
            BulkCopier bulkCopier,
            Codice.CM.Data.Security.SeidStore seidStore,
            IDataManager dataManager
            )
        {
            mBulkCopier = bulkCopier;
            mSeidStore = seidStore;
            mDataManager = dataManager;
        }

        internal void SaveRepObjectInfos(
            RepId repId,
            List<RepObjectInfo> repObjects,
            ObjectType type,
            long replicationLogId,
            IOperationProgress progress)
        {
            // SetLongTransactionKeepAlive returns the keep-alive in force before the change. The
            // finally block hands it back, so the earlier setting returns even when the insert
            // throws.
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                // replicationLogId and the SeidStore are passed through unchanged; this method
                // adds nothing besides the keep-alive bracket.
                mBulkCopier.InsertRepObjectInfos(
                    repId,
                    repObjects,
                    type,
                    replicationLogId,
                    mSeidStore,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        internal void SaveRevisions(
            RepId repId,
            System.Collections.IList revisionInfos,
            IOperationProgress progress)
        {
            // Uses the same keep-alive bracket as SaveRepObjectInfos. revisionInfos is an untyped
            // IList handed to the copier as is.
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertRevisions(
                    repId,
                    revisionInfos,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        internal void SaveReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress)
        {
            // Saving references, changesets, branches, labels and items follows the same pattern:
            // set the keep-alive, make one insert call, restore in finally.
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertReferences(
                    repId,
                    references,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        internal void SaveChangesets(
            RepId repId,
            List<ChangesetInfo> changesets,
            IOperationProgress progress)
        {
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertChangesets(
                    repId,
                    changesets,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        internal void SaveBranches(
            RepId repId,
            List<BranchInfo> branches,
            IOperationProgress progress
            )
        {
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertBranches(
                    repId,
                    branches,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        internal void SaveLabels(
            RepId repId,
            List<MarkerInfo> labels,
            IOperationProgress progress)
        {
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertLabels(
                    repId,
                    labels,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        internal void SaveItems(
            RepId repId,
            System.Collections.IList items,
            IOperationProgress progress)
        {
            // items is an untyped IList, like revisionInfos, and reaches InsertItems without any
            // conversion.
            int lastTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertItems(
                    repId,
                    items,
                    progress);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }

        /// <summary>
        /// Unlike the other Save methods, this takes no progress reporter and passes none to the
        /// merge insert.
        /// </summary>
        internal void SaveRevisionMerges(
            RepId repId,
            IList<RevisionMergeData> revisionmerges)
        {
            // The keep-alive is still raised and restored here, even though no progress is
            // reported.
            int lastTransactionKeepAlive =
                mDataManager.SetLongTransactionKeepAlive();

            try
            {
                mBulkCopier.InsertRevisionMerges(
                    repId,
                    revisionmerges);
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(
                    lastTransactionKeepAlive);
            }
        }
    }
}

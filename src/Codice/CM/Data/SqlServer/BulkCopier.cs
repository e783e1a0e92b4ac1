/*
 * Builds in-memory DataTables from repository data and bulk-loads them into SQL Server tables with
 * SqlBulkCopy. The data includes revisions, objects, items, revision data, changesets, branches,
 * labels and merges, plus temporary tables of ids, GUIDs, names and requests. Each public Insert
 * method builds its table with a Make method and passes it to InsertTable. The RepId overload of
 * InsertTable borrows a repository connection and hands it to the CmConnection overload, which
 * creates a command so the copy joins that command's transaction. CreateSqlBulkCopy stores the
 * progress sink and the usage updater in fields that the rows-copied handler reads, and
 * ReleaseSqlBulkCopy clears them, so one instance can run only one bulk copy at a time. Repository
 * tables get a table lock only past a configured row count, while every temporary-table insert
 * passes TableLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.CM.Data.Security;
using Codice.CM.Server;

namespace Codice.CM.Data.SqlServer
{
    internal class BulkCopier
    {
        /// <summary>
        /// SqlBulkCopy raises SqlRowsCopied after each such number of rows, and the handler adds
        /// exactly this amount to the progress.
        /// </summary>
        const int NUM_ROWS_TO_NOTIFY = 50000;
        /// <summary>
        /// Number of rows SqlBulkCopy sends to the server in each batch.
        /// </summary>
        const int BATCH_SIZE = 25000;
        /// <summary>
        /// SqlBulkCopy.BulkCopyTimeout is in seconds, so this allows about 8.3 hours before the
        /// copy times out.
        /// </summary>
        const int BULK_TIME_OUT = 30000;

        static protected readonly ILog mLog = LogManager.GetLogger("BulkCopier");

        /// <summary>
        /// The data connection supplies repository connections, commands, configuration, the id
        /// sequencer and table-name conversion to all the methods below.
        /// </summary>
        internal BulkCopier(DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        /// <summary>
        /// Loads the ids into the given temporary table on an already open connection, so the rows
        /// stay visible to later queries on that same connection.
        /// </summary>
        internal void InsertIdsTmpTable(
            CmConnection conn,
            string tmpTableName,
            ICollection<long> ids)
        {
            DataTable tb = MakeIdsTable(ids);

            InsertTable(
                conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        /// <summary>
        /// Each GUID is stored as two 64-bit halves; see MakeGuidsTable.
        /// </summary>
        internal void InsertGuidsTmpTable(
            CmConnection conn,
            string tmpTableName,
            ICollection<Guid> guids)
        {
            DataTable tb = MakeGuidsTable(guids);

            InsertTable(
                conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        /// <summary>
        /// The revisions list is untyped, and MakeRevisionsTable casts every element to
        /// RevisionInfo.
        /// </summary>
        internal void InsertRevisions(
            RepId repId,
            IList revisions,
            IOperationProgress progress)
        {
            DataTable tb = MakeRevisionsTable(repId, revisions);
            InsertTable(repId, tb, "revision",
                GetLockMode(revisions.Count),
                progress);
        }

        /// <summary>
        /// Building the table also changes the passed objects: it fills in missing GUIDs and
        /// comments and sets FIdOwner (see MakeRepObjectsTable).
        /// </summary>
        internal void InsertRepObjectInfos(
            RepId repId,
            List<RepObjectInfo> repObjects,
            ObjectType type,
            long replicationLogId,
            SeidStore seidStore,
            IOperationProgress progress)
        {
            DataTable tb = MakeRepObjectsTable(
                repId, repObjects, type, replicationLogId, seidStore);
            InsertTable(repId, tb, "object",
                GetLockMode(repObjects.Count),
                progress);
        }

        internal void InsertItems(
            RepId repId,
            IList items,
            IOperationProgress progress)
        {
            DataTable tb = MakeItemsTable(items);
            InsertTable(repId, tb, "item",
                GetLockMode(items.Count),
                progress);
        }

        /// <summary>
        /// Returns the total byte length of all data buffers, both those written to the table and
        /// those saved to external blob storage.
        /// </summary>
        internal long InsertObjectDatas(
            RepId repId,
            IList<ObjectData> datas,
            IBlobStorageWriter blobWriter)
        {
            long dataSize;
            DataTable tb = MakeObjectsDataTable(
                repId, datas, blobWriter, out dataSize);

            InsertTable(repId, tb, "revisiondata",
                GetLockMode(datas.Count), null);

            return dataSize;
        }

        /// <summary>
        /// The lock mode is chosen from tb.Rows.Count, the rows actually added, not from count.
        /// Count also includes packet entries skipped because their data already existed.
        /// </summary>
        internal void InsertDataPacket(
            RepId repId,
            PacketFileReader reader,
            IDataQuery dataQuery,
            IObjectTranslator translator,
            bool bCheckDataExists,
            IExistingDataChecker dataChecker,
            out int count,
            out int totalSize)
        {
            // The writer is obtained before the table is built because MakeDataPacketTable saves
            // external blobs while it reads the packet.
            IBlobStorageWriter blobWriter = BlobStorageFactory.GetWriter(mDataConn, repId);

            DataTable tb = MakeDataPacketTable(repId, reader,
                dataQuery, blobWriter, translator,
                bCheckDataExists, dataChecker,
                out count, out totalSize);

            InsertTable(
                repId, tb, "revisiondata",
                GetLockMode(tb.Rows.Count), null);
        }

        internal void InsertDataRequestsTmpTable(
            CmConnection conn,
            string tmpTableName,
            ICollection<DataRequest> dbRequests)
        {
            DataTable tb = MakeRequestTable(dbRequests);
            InsertTable(
                conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        internal void InsertTmpDatasChecker(
            CmConnection conn,
            string tmpTableName,
            PacketFileReader.FileData[] datas)
        {
            DataTable tb = MakeDataCheckerTable(datas);
            InsertTable(
                conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        /// <summary>
        /// References are written into the same object table as InsertRepObjectInfos, using
        /// placeholder values for type, ACL, owner and comment.
        /// </summary>
        internal void InsertReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress)
        {
            DataTable tb = MakeReferencesTable(references);
            InsertTable(repId, tb, "object",
                GetLockMode(references.Count),
                progress);
        }

        internal void InsertChangesets(
            RepId repId,
            List<ChangesetInfo> changesets,
            IOperationProgress progress)
        {
            DataTable tb = MakeChangesetsTable(changesets);
            InsertTable(repId, tb, "changeset",
                GetLockMode(changesets.Count),
                progress);
        }

        /// <summary>
        /// No progress is reported here. Object ids for the new rows are reserved inside
        /// MakeRevisionMergesTable.
        /// </summary>
        internal void InsertRevisionMerges(
            RepId repId,
            IList<RevisionMergeData> revisionmerges)
        {
            DataTable tb = MakeRevisionMergesTable(repId, revisionmerges);
            InsertTable(repId, tb, "revisionmerge",
                GetLockMode(revisionmerges.Count), null);
        }

        internal void InsertBranches(
            RepId repId,
            List<BranchInfo> branches,
            IOperationProgress progress)
        {
            DataTable tb = MakeBranchesTable(branches);
            InsertTable(repId, tb, "branch",
                GetLockMode(branches.Count),
                progress);
        }

        internal void InsertCsetReferencesTmpTable(CmConnection conn,
            string tmpTableName,
            ICollection<ChangesetInfo> csetReferences,
            IOperationProgress progress)
        {
            DataTable tb = MakeCsetReferencesTable(csetReferences);
            InsertTable(
                conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, progress);
        }

        internal void InsertNamesTmpTable(
            CmConnection conn,
            string tmpTableName,
            ICollection<string> names)
        {
            DataTable tmpName = MakeNamesTmpTable(names);
            InsertTable(
                conn, tmpName, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        internal void InsertLabels(
            RepId repId,
            List<MarkerInfo> labels,
            IOperationProgress progress)
        {
            DataTable tb = MakeLabelsTable(labels);
            InsertTable(repId, tb, "marker",
                GetLockMode(labels.Count),
                progress);
        }

        internal void InsertLabeledCsetsTmpTable(
            CmConnection conn,
            string tmpTableName,
            ICollection<LabeledCset> labeledCsets,
            IOperationProgress progress)
        {
            DataTable tb = MakeLabeledCsetsTmpTable(labeledCsets);
            InsertTable(
                conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, progress);
        }

        internal void InsertBranchesNamesTmpTable(
            CmConnection conn,
            string tmpTableName,
            IList<BranchName> names)
        {
            DataTable tmpName = MakeBranchNamesTmpTable(names);
            InsertTable(
                conn, tmpName, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        /// <summary>
        /// revIds and segments are parallel lists, and row i pairs revIds[i] with segments[i].
        /// </summary>
        internal void InsertTmpExistingDatas(
            CmConnection conn,
            string tmpTableName,
            IList<long> revIds,
            IList<ulong> segments)
        {
            DataTable tb = MakeExistingDataTable(revIds, segments);

            InsertTable(conn, tb, tmpTableName,
                SqlBulkCopyOptions.TableLock, null);
        }

        /// <summary>
        /// Virtual, so a subclass can replace how a prepared table reaches the server. The RepId
        /// overload also ends up here.
        /// </summary>
        protected virtual void InsertTable(
            CmConnection conn,
            DataTable tb,
            string tableName,
            SqlBulkCopyOptions options,
            IOperationProgress progress)
        {
            // The command is created only to reach its transaction and usage updater, so that the
            // bulk copy runs inside the connection's current transaction.
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            SqlBulkCopy dstBulk = null;

            // The command and the bulk copy are released even when the copy throws.
            // ReleaseSqlBulkCopy accepts null in case CreateSqlBulkCopy failed.
            try
            {
                dstBulk = CreateSqlBulkCopy(conn, command,
                    tableName, options, progress);

                WriteToServer(dstBulk, tb, progress);
            }
            finally
            {
                ReleaseSqlBulkCopy(dstBulk);
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Progress is raised in two stages. During the copy the handler adds 50000 per
        /// notification, and afterwards it is set to the starting value plus the real row count.
        /// For example, with 120000 rows starting at 0, the handler fires at 50000 and 100000, and
        /// the final call sets 120000.
        /// </summary>
        protected void WriteToServer(
            SqlBulkCopy dstBulk,
            DataTable tb,
            IOperationProgress progress)
        {
            // Captured before the copy because the handler moves the progress value while
            // WriteToServer runs.
            long initialProgress =
                (progress == null) ? 0 : progress.GetCurrentRawValue();

            // The transaction usage is refreshed before and after the copy. The handler also
            // refreshes it at each notification, so a long copy keeps it current.
            if (mUsageUpdater != null)
                mUsageUpdater.UpdateTransactionUsage();

            // No ColumnMappings are set, so SqlBulkCopy matches DataTable columns to destination
            // columns by position. Each Make method must therefore add its columns in the
            // destination table's column order.
            dstBulk.WriteToServer(tb);

            if (mUsageUpdater != null)
                mUsageUpdater.UpdateTransactionUsage();

            if (progress != null)
                progress.SetProgress(initialProgress + tb.Rows.Count);
        }

        /// <summary>
        /// Sets mProgress and mUsageUpdater as a side effect. They stay set until
        /// ReleaseSqlBulkCopy, and dstBulk_SqlRowsCopied reads them during the copy.
        /// </summary>
        protected SqlBulkCopy CreateSqlBulkCopy(
            CmConnection conn,
            CmCommand command,
            string tableName,
            SqlBulkCopyOptions options,
            IOperationProgress progress)
        {
            mProgress = progress;
            mUsageUpdater = command.UsageUpdater;

            // The transaction is passed explicitly. SqlBulkCopy requires it when the connection
            // already has an open transaction, and it makes the inserted rows part of that
            // transaction.
            SqlBulkCopy dstBulk = new SqlBulkCopy(
                conn.Conn as SqlConnection, options, command.Cmd.Transaction as SqlTransaction);

            dstBulk.NotifyAfter = NUM_ROWS_TO_NOTIFY;
            dstBulk.SqlRowsCopied +=
                new SqlRowsCopiedEventHandler(dstBulk_SqlRowsCopied);

            dstBulk.BulkCopyTimeout = BULK_TIME_OUT;
            dstBulk.BatchSize = BATCH_SIZE;
            // The destination can differ from the logical table name when module conversion is
            // active (see GetDestintationTableName).
            dstBulk.DestinationTableName = GetDestintationTableName(conn.RepId, tableName);

            return dstBulk;
        }

        /// <summary>
        /// The shared fields are cleared before the null check, so that state from a failed
        /// creation does not leak into the next copy.
        /// </summary>
        protected void ReleaseSqlBulkCopy(SqlBulkCopy dstBulk)
        {
            mProgress = null;
            mUsageUpdater = null;

            if (dstBulk == null)
                return;

            // A new delegate for the same instance and method compares equal to the one added, so
            // this removes the handler subscribed in CreateSqlBulkCopy.
            dstBulk.SqlRowsCopied -=
                new SqlRowsCopiedEventHandler(dstBulk_SqlRowsCopied);

            dstBulk.Close();
        }

        /// <summary>
        /// Borrows the repository's connection for the duration of one insert and always returns
        /// it, even if the insert throws.
        /// </summary>
        void InsertTable(
            RepId repId,
            DataTable tb,
            string tableName,
            SqlBulkCopyOptions options,
            IOperationProgress progress)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                InsertTable(conn, tb, tableName, options, progress);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns TableLock when the row count reaches the configured minimum. For example, with a
        /// minimum of 1000, 1000 rows get TableLock and 999 rows get Default locking.
        /// </summary>
        SqlBulkCopyOptions GetLockMode(int numRows)
        {
            if (numRows >= mDataConn.Config.ConfigParams.GetTableLockMinSize())
                return SqlBulkCopyOptions.TableLock;

            return SqlBulkCopyOptions.Default;
        }

        /// <summary>
        /// Columns are added in destination order, not in the order the row fields are assigned.
        /// The order of the AddNewColumn calls is the one that matters for the bulk copy.
        /// </summary>
        DataTable MakeRevisionsTable(
            RepId repId,
            IList revisions)
        {
            DataTable table = new DataTable("revision");

            // The invariant culture keeps any culture-sensitive DataTable behaviour independent of
            // the server's locale. Every table built here does the same.
            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("isize", "System.Int64", table);
            AddNewColumn("fiditem", "System.Int32", table);
            AddNewColumn("fidparentrevision", "System.Int32", table);
            AddNewColumn("fidbranch", "System.Int32", table);
            AddNewColumn("shash", "System.String", table);
            AddNewColumn("fidchangeset", "System.Int32", table);
            AddNewColumn("itype", "System.Int16", table);

            foreach (RevisionInfo revision in revisions)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = revision.Id;
                row["isize"] = revision.Size;
                row["shash"] = revision.Hash;
                row["fidchangeset"] = revision.Changeset;
                row["itype"] = revision.Type;
                row["fiditem"] = revision.ItemId;
                row["fidparentrevision"] = revision.ParentId;
                row["fidbranch"] = revision.BranchId;

                table.Rows.Add(row);
            }

            // Commits the added rows, leaving them in the Unchanged state before they are handed
            // to SqlBulkCopy. Every Make method ends this way.
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Every row gets the same itype, taken from the type argument, and an empty sname. ACL id,
        /// timestamp and comment come from each object.
        /// </summary>
        internal DataTable MakeRepObjectsTable(
            RepId repId,
            List<RepObjectInfo> objects,
            ObjectType type,
            long replicationLogId,
            SeidStore seidStore)
        {
            DataTable tableToAdd = BuildRepObjectsTable();

            foreach (RepObjectInfo repObject in objects)
            {
                DataRow row = tableToAdd.NewRow();

                row["iobjid"] = repObject.Id;
                // An empty GUID is replaced by a fresh one on the caller's object itself, so the
                // caller sees the GUID that was stored.
                if (repObject.GUID == System.Guid.Empty)
                    repObject.GUID = Guid.NewGuid();

                if (repObject.Comment == null)
                    repObject.Comment = string.Empty;

                row["itype"] = (short)type;

                row["sname"] = string.Empty;

                row["fidreplicationlog"] = replicationLogId;

                long guidHigh;
                long guidLow;

                // The GUID is split into two longs to match the iguidhigh and iguidlow columns.
                // MakeReferencesTable and MakeGuidsTable use the same split.
                GUIDStorer.GuidToLongs(repObject.GUID, out guidHigh, out guidLow);
                row["iguidhigh"] = guidHigh;
                row["iguidlow"] = guidLow;

                row["scomment"] = repObject.Comment;
                row["dtimestamp"] = repObject.UtcTimeStamp;

                row["fidacl"] = repObject.FIdAcl;

                // Resolves the owner name to a security id, creating one if needed (Force), and
                // stores it back on the object before writing it to the row.
                repObject.FIdOwner =
                    seidStore.GetOrCreateSeid(
                        repId, repObject.Owner,
                        UserCreationControl.Active.Force);

                row["fidowner"] = repObject.FIdOwner;

                tableToAdd.Rows.Add(row);
            }

            tableToAdd.AcceptChanges();
            return tableToAdd;
        }

        /// <summary>
        /// Reference rows reuse the object table layout with fixed values: type 0, empty name and
        /// comment, ACL and owner -1, and the current time as timestamp. Only the id, replication
        /// log id and GUID come from each reference.
        /// </summary>
        DataTable MakeReferencesTable(List<DataObjectBase> references)
        {
            DataTable tableToAdd = BuildRepObjectsTable();

            foreach (DataObjectBase reference in references)
            {
                DataRow row = tableToAdd.NewRow();

                row["iobjid"] = reference.ObjId;
                row["itype"] = 0;

                row["sname"] = string.Empty;

                row["fidreplicationlog"] = reference.FIdReplicationLog;
                long guidHigh;
                long guidLow;

                GUIDStorer.GuidToLongs(reference.GUID, out guidHigh, out guidLow);
                row["iguidhigh"] = guidHigh;
                row["iguidlow"] = guidLow;

                row["scomment"] = string.Empty;
                row["dtimestamp"] = SystemDateTime.GetDateTime();

                row["fidacl"] = -1;
                row["fidowner"] = -1;

                tableToAdd.Rows.Add(row);
            }

            tableToAdd.AcceptChanges();
            return tableToAdd;
        }

        /// <summary>
        /// Shared column layout for the object table, used by both MakeRepObjectsTable and
        /// MakeReferencesTable, in the destination's column order.
        /// </summary>
        DataTable BuildRepObjectsTable()
        {
            DataTable tableToAdd = new DataTable("object");
            tableToAdd.Locale = CultureInfo.InvariantCulture;
            AddNewColumn("iobjid", "System.Int32", tableToAdd);
            AddNewColumn("itype", "System.Int16", tableToAdd);
            AddNewColumn("scomment", "System.String", tableToAdd);
            AddNewColumn("dtimestamp", "System.DateTime", tableToAdd);
            AddNewColumn("sname", "System.String", tableToAdd);
            AddNewColumn("fidacl", "System.Int32", tableToAdd);
            AddNewColumn("fidowner", "System.Int32", tableToAdd);
            AddNewColumn("iguidhigh", "System.Int64", tableToAdd);
            AddNewColumn("iguidlow", "System.Int64", tableToAdd);
            AddNewColumn("fidreplicationlog", "System.Int32", tableToAdd);
            return tableToAdd;
        }

        /// <summary>
        /// The ids arrive as longs but the column is Int32. DataRow converts each value when it is
        /// assigned.
        /// </summary>
        DataTable MakeIdsTable(ICollection<long> ids)
        {
            DataTable table = new DataTable("id");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);

            foreach (long id in ids)
            {
                DataRow row = table.NewRow();
                row["iobjid"] = id;
                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Names are copied as given, including duplicates, into a single-column table.
        /// </summary>
        DataTable MakeNamesTmpTable(ICollection<string> names)
        {
            DataTable table = new DataTable("name");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("sname", "System.String", table);

            foreach (string id in names)
            {
                DataRow row = table.NewRow();
                row["sname"] = id;
                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        DataTable MakeGuidsTable(ICollection<Guid> guids)
        {
            DataTable table = new DataTable("guid");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iguidhigh", "System.Int64", table);
            AddNewColumn("iguidlow", "System.Int64", table);

            foreach (Guid guid in guids)
            {
                DataRow row = table.NewRow();

                long guidHigh;
                long guidLow;

                GUIDStorer.GuidToLongs(guid, out guidHigh, out guidLow);
                row["iguidhigh"] = guidHigh;
                row["iguidlow"] = guidLow;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// The list is untyped, and each element is cast to ItemInfo. Only id and type are stored.
        /// </summary>
        DataTable MakeItemsTable(IList items)
        {
            DataTable table = new DataTable("item");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("itype", "System.Int16", table);

            foreach (ItemInfo item in items)
            {
                DataRow row = table.NewRow();
                row["iobjid"] = item.Id;
                row["itype"] = (short)item.Type;
                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        DataTable MakeChangesetsTable(List<ChangesetInfo> changesets)
        {
            DataTable table = new DataTable("changeset");
            table.Locale = CultureInfo.InvariantCulture;
            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("ichangesetid", "System.Int32", table);
            AddNewColumn("fidbranch", "System.Int32", table);
            AddNewColumn("fidrootrevision", "System.Int32", table);
            AddNewColumn("iparentid", "System.Int32", table);
            AddNewColumn("scomplete", "System.String", table);

            foreach (ChangesetInfo c in changesets)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = c.Id;
                row["ichangesetid"] = c.ChangesetId;
                row["fidbranch"] = c.BranchId;
                row["fidrootrevision"] = c.RootRevId;
                row["iparentid"] = c.ParentId;
                // Booleans are stored as single-character strings, "T" or "F". The same form is
                // used for ssmart and slast.
                row["scomplete"] = c.bIsComplete ? "T" : "F";

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        DataTable MakeBranchesTable(List<BranchInfo> branches)
        {
            DataTable table = new DataTable("branch");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("sname", "System.String", table);
            AddNewColumn("fidparent", "System.Int32", table);
            AddNewColumn("ssmart", "System.String", table);
            AddNewColumn("ichangesetid", "System.Int32", table);

            foreach (BranchInfo b in branches)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = b.Id;
                row["sname"] = b.Name;
                row["fidparent"] = b.ParentBranchId;
                row["ssmart"] = b.IsSmart ? "T" : "F";
                row["ichangesetid"] = b.Changeset;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        DataTable MakeLabelsTable(List<MarkerInfo> labels)
        {
            DataTable table = new DataTable("marker");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("sname", "System.String", table);
            AddNewColumn("fidchangeset", "System.Int32", table);

            foreach (MarkerInfo l in labels)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = l.Id;
                row["sname"] = l.Name;
                row["fidchangeset"] = l.Changeset;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        DataTable MakeLabeledCsetsTmpTable(ICollection<LabeledCset> labeledCsets)
        {
            DataTable table = new DataTable("labeledcsets");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("fidchangeset", "System.Int32", table);

            foreach (LabeledCset l in labeledCsets)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = l.LabelId;
                row["fidchangeset"] = l.ChangesetId;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// For each data segment, a row is written to the revisiondata layout. IsExternalData
        /// decides whether the bytes go into bdata or are saved to blob storage, keyed by object id
        /// and segment. A null buffer becomes an empty array for in-table data.
        /// </summary>
        DataTable MakeObjectsDataTable(
            RepId repId,
            IList<ObjectData> datas,
            IBlobStorageWriter externalBlobWriter,
            out long size)
        {
            size = 0;

            DataTable table = BuildRevisionDataTable();

            foreach (ObjectData objData in datas)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = objData.ObjId;
                row["icompression"] = objData.CompressionType;
                row["fidobject"] = objData.FIdObject;
                row["isegment"] = objData.Segment;
                row["slast"] = objData.bLast ? "T" : "F";

                // In-table data keeps the segment's own data type. External data is marked
                // DataInExternalStorage so readers look for it in blob storage.
                if (!externalBlobWriter.IsExternalData(objData))
                {
                    row["itype"] = (short)objData.DataType;
                    row["bdata"] = (objData.Data == null) ? new byte[0] : objData.Data;
                }
                else
                {
                    // bdata is not assigned on this path, so the row carries DBNull in that
                    // column.
                    row["itype"] = (short) RevisionDataType.DataInExternalStorage;
                    externalBlobWriter.SaveBlob(objData.FIdObject, objData.Data, (long)objData.Segment);
                }

                // Size counts every non-null buffer, external or not. For example, two 1000-byte
                // segments, one of them external, give 2000.
                if (objData.Data != null)
                    size += objData.Data.Length;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Reads the packet to its end, one record at a time. For each record it translates the
        /// object id, skips data already present, reserves a new row id and decides between
        /// in-table and external storage. Count is raised for every record read, including skipped
        /// ones, while totalSize sums only the buffers of rows that were added.
        /// </summary>
        DataTable MakeDataPacketTable(
            RepId repId,
            PacketFileReader reader,
            IDataQuery dataQuery,
            IBlobStorageWriter externalBlobWriter,
            IObjectTranslator translator,
            bool bCheckDataExists,
            IExistingDataChecker dataChecker,
            out int count,
            out int totalSize)
        {
            count = 0;
            totalSize = 0;

            DataTable table = BuildRevisionDataTable();

            while (!reader.Eof())
            {
                count++;

                PacketFileReader.FileData fileData = reader.ReadFileData();

                long newObjId = fileData.objId;

                // Without a translator, the packet's object id is used unchanged.
                if (translator != null)
                    newObjId = translator.Translate(fileData.objId);

                // Both the flag and a checker are needed for the skip. Checking happens against
                // the translated id, since that is the id the row will be stored under.
                if (bCheckDataExists && (dataChecker != null))
                {
                    if (dataChecker.ExistData(newObjId, fileData.segment))
                        continue;
                }

                DataRow row = table.NewRow();

                // Each added row takes its own id from the query's sequence. Skipped records take
                // none.
                row["iobjid"] = dataQuery.GetNextRepositoryObjectDataId(repId);
                row["icompression"] = fileData.compression;
                row["fidobject"] = newObjId;
                row["isegment"] = fileData.segment;
                row["slast"] = fileData.bLastSegment ? "T" : "F";

                // Data already archived in the packet is classed as external, and IsExternalData
                // then weighs that type and the data length.
                var revisionDataType = fileData.IsArchivedData() ?
                    RevisionDataType.DataInExternalStorage : RevisionDataType.DataInDB;

                if (externalBlobWriter.IsExternalData(revisionDataType,
                        (fileData.Data == null) ? 0 : fileData.Data.Length))
                {
                    externalBlobWriter.SaveBlob(newObjId, fileData.Data, (long)fileData.segment);

                    row["itype"] = (short)RevisionDataType.DataInExternalStorage;
                    // External rows store an empty array rather than leaving bdata unset, unlike
                    // MakeObjectsDataTable.
                    row["bdata"] = new byte[0];
                }
                else
                {
                    row["bdata"] = (fileData.Data == null) ? new byte[0] : fileData.Data;
                    row["itype"] = (short) revisionDataType;
                }

                table.Rows.Add(row);

                if (fileData.Data != null)
                    totalSize += fileData.Data.Length;
            }

            // The reader is closed here only after the loop has reached the end of the packet.
            reader.CloseRead();

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Shared revisiondata layout for MakeObjectsDataTable and MakeDataPacketTable. The column
        /// order must match the destination table.
        /// </summary>
        DataTable BuildRevisionDataTable()
        {
            DataTable table = new DataTable("revisiondata");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("bdata", "System.Byte[]", table);
            AddNewColumn("icompression", "System.Int16", table);
            AddNewColumn("fidobject", "System.Int32", table);
            AddNewColumn("isegment", "System.Int32", table);
            AddNewColumn("slast", "System.String", table);
            AddNewColumn("itype", "System.Int16", table);

            return table;
        }

        /// <summary>
        /// Each request becomes one row with its object id and segment number.
        /// </summary>
        DataTable MakeRequestTable(ICollection<DataRequest> dbRequests)
        {
            DataTable table = new DataTable("requests");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("fidobject", "System.Int32", table);
            AddNewColumn("isegment", "System.Int32", table);

            foreach (DataRequest request in dbRequests)
            {
                DataRow row = table.NewRow();

                row["fidobject"] = request.objId;
                row["isegment"] = request.segment;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Writes the object id and segment of each packet entry so their existence can be checked
        /// with a query against the temporary table.
        /// </summary>
        DataTable MakeDataCheckerTable(PacketFileReader.FileData[] datas)
        {
            DataTable table = new DataTable("datachecker");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("fidobject", "System.Int32", table);
            AddNewColumn("isegment", "System.Int32", table);

            foreach (PacketFileReader.FileData data in datas)
            {
                DataRow row = table.NewRow();

                row["fidobject"] = data.objId;
                row["isegment"] = data.segment;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        DataTable MakeCsetReferencesTable(
            ICollection<ChangesetInfo> csetReferences)
        {
            DataTable table = new DataTable("csetrefs");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("ichangesetid", "System.Int32", table);

            foreach (ChangesetInfo c in csetReferences)
            {
                DataRow row = table.NewRow();

                row["iobjid"] = c.Id;
                row["ichangesetid"] = c.ChangesetId;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// The object ids for all merges are reserved with a single sequencer call, and row i takes
        /// nextObjectIds[i]. For example, 3 merges reserve 3 ids, and the second merge gets the
        /// second id in the list.
        /// </summary>
        DataTable MakeRevisionMergesTable(
            RepId repId,
            IList<RevisionMergeData> revisionmerges)
        {
            DataTable table = new DataTable("revmerge");
            table.Locale = CultureInfo.InvariantCulture;
            AddNewColumn("iobjid", "System.Int32", table);
            AddNewColumn("fidsourcerevision", "System.Int32", table);
            AddNewColumn("fiddestinationrevision", "System.Int32", table);
            AddNewColumn("itype", "System.Int16", table);
            AddNewColumn("fiddestinationchangeset", "System.Int32", table);
            AddNewColumn("fidlinkrealization", "System.Int32", table);

            List<long> nextObjectIds = mDataConn.Sequencer.GetNextRepositoryObjectIds(
                repId, revisionmerges.Count);

            for (int i = 0; i < revisionmerges.Count; i++)
            {
                RevisionMergeData data = revisionmerges[i];

                DataRow row = table.NewRow();

                row["iobjid"] = nextObjectIds[i];
                row["fidsourcerevision"] = data.SourceRevisionId;
                row["fiddestinationrevision"] = data.DestinationRevisionId;
                row["itype"] = data.Type;
                row["fiddestinationchangeset"] = data.DestinationChangesetId;
                row["fidlinkrealization"] = data.LinkRealizationId;

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Iterates revIds.Count times and indexes segments at the same position, so segments must
        /// have at least that many entries.
        /// </summary>
        static DataTable MakeExistingDataTable(
            IList<long> revIds, IList<ulong> segments)
        {
            DataTable table = new DataTable("existingdata");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("fidobject", "System.Int32", table);
            AddNewColumn("isegment", "System.Int32", table);

            for (int i=0; i<revIds.Count; i++)
            {
                DataRow row = table.NewRow();

                row["fidobject"] = revIds[i];
                row["isegment"] = segments[i];

                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// The type is given by name and resolved with Type.GetType. The names used here are all
        /// core System types, so they resolve without an assembly qualifier.
        /// </summary>
        static void AddNewColumn(
            string name,
            string type,
            DataTable table)
        {
            DataColumn c = new DataColumn();
            c.DataType = Type.GetType(type);
            c.ColumnName = name;
            table.Columns.Add(c);
        }

        /// <summary>
        /// Runs on the copying thread every NUM_ROWS_TO_NOTIFY rows. It reads the fields set by
        /// CreateSqlBulkCopy, so it must not outlive ReleaseSqlBulkCopy's clearing of them.
        /// </summary>
        void dstBulk_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            if (mUsageUpdater != null)
                mUsageUpdater.UpdateTransactionUsage();

            // Adds the fixed notification size rather than e.RowsCopied, because e.RowsCopied is
            // cumulative. WriteToServer later corrects the total to the real row count.
            if (mProgress != null)
                mProgress.Increment(NUM_ROWS_TO_NOTIFY);

            mLog.DebugFormat("Rows copied {0}", e.RowsCopied);
        }

        /// <summary>
        /// Returns the plain name unless module conversion is enabled. Temporary tables also keep
        /// their name, and every other table is renamed for the repository using the module
        /// separator.
        /// </summary>
        string GetDestintationTableName(RepId repId, string tableName)
        {
            if (!mDataConn.IsModuleConversionNeeded)
                return tableName;

            // The cast assumes the data connection is a SqlServerDataConnection whenever module
            // conversion is needed.
            if ((mDataConn as SqlServerDataConnection).IsTmpTable(tableName))
                return tableName;

            return ModuleQueryConverter.GetTableName(
                repId, tableName, mDataConn.ModuleSeparator);
        }

        /// <summary>
        /// Pairs each branch name with its parent branch id, so the same name under different
        /// parents gives separate rows.
        /// </summary>
        DataTable MakeBranchNamesTmpTable(IList<BranchName> names)
        {
            DataTable table = new DataTable("name");

            table.Locale = CultureInfo.InvariantCulture;

            AddNewColumn("sname", "System.String", table);
            AddNewColumn("fidparent", "System.Int32", table);

            foreach (BranchName branchName in names)
            {
                DataRow row = table.NewRow();
                row["sname"] = branchName.Name;
                row["fidparent"] = branchName.ParentBranchId;
                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        protected DataConnection mDataConn;
        /// <summary>
        /// Progress sink and usage updater for the copy in flight. They are set in
        /// CreateSqlBulkCopy, read by dstBulk_SqlRowsCopied, and cleared in ReleaseSqlBulkCopy.
        /// </summary>
        protected IOperationProgress mProgress;
        protected TransactionUsageUpdater mUsageUpdater;
    }
}

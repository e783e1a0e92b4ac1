/*
 * Serves IBlobStore on SQL Server by handing each call to the BlobSave, BlobRemove and BlobArchive
 * helpers along with the connection, data store and query objects given at construction. Saves and
 * packet inserts receive a nested block saver. That saver picks between a basic saver and a
 * BulkCopier by comparing the item count with thresholds read from the connection's config
 * parameters. For large batches, the existing-data check loads the wanted (object, segment) pairs
 * into a temporary table and joins it with revisiondata. It reads the matches into an in-memory
 * checker, then drops the table and releases the connection.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServer
{
    public class SqlServerBlobStore : IBlobStore, BlockStorer.ISaveDirectoryChildren
    {
        internal SqlServerBlobStore(
            DataConnection dataConn,
            SqlDataStore dataStore,
            SqlDataQuery dataQuery)
        {
            mDataConn = dataConn;
            mDataStore = dataStore;
            mDataQuery = dataQuery;

            // Both the basic saver and the BulkCopier are built once, and the BulkCopier is bound
            // to the same DataConnection as this store. Directory saves and file saves both
            // receive this one object, so the bulk-versus-basic choice lives in a single place.
            mSqlServerBlockSave = new SqlServerBlockBlobSave(
                new BasicSqlBlobSave(),
                new BulkCopier(dataConn));
        }

        void BlockStorer.ISaveDirectoryChildren.SaveDirectoriesChildren(
            RepId repId, IList<ObjectData> dirDatas)
        {
            // A null or empty list returns before a DB writer is fetched or any connection is
            // touched.
            if ((dirDatas == null) || (dirDatas.Count == 0))
                return;

            // Directory children are written with the DB writer from BlobStorageFactory rather
            // than one chosen by the caller.
            mSqlServerBlockSave.SaveObjectDatas(
                mDataConn, mDataStore, repId, dirDatas,
                BlobStorageFactory.GetDBWriter());
        }

        void IBlobStore.RemoveFilesData(RepId repId, IList<long> revIds)
        {
            BlobRemove.RemoveFilesData(mDataConn, repId, revIds);
        }

        void IBlobStore.SaveFilesData(RepId repId, IList<ObjectData> fileDatas)
        {
            BlobSave.SaveFilesData(
                mSqlServerBlockSave, mDataConn, mDataStore, repId, fileDatas);
        }

        void IBlobStore.InsertDataPacket(
            RepId repId, DataPacket packet, IObjectTranslator translator,
            bool bCheckDataExists)
        {
            BlobSave.InsertDataPacket(
                mSqlServerBlockSave, mDataConn, mDataStore, mDataQuery, repId,
                packet, translator, bCheckDataExists);
        }

        void IBlobStore.ArchiveData(
            RepId repId, ArchiveSegment[] segments, Guid volume, string comment,
            string baseFileName)
        {
            BlobArchive.ArchiveData(
                mDataConn, mDataStore, mDataQuery, repId, segments, volume,
                comment, baseFileName);
        }

        void IBlobStore.UnarchiveData(RepId repId, long[] revIds)
        {
            BlobArchive.UnarchiveData(mDataConn, repId, revIds);
        }

        class SqlServerBlockBlobSave : BlobSave.ICustomizableBlobSave
        {
            internal SqlServerBlockBlobSave(
                BlobSave.ICustomizableBlobSave basicBlobStoreImpl,
                BulkCopier bulkCopier)
            {
                mBasicBlobStoreImpl = basicBlobStoreImpl;
                mBulkCopier = bulkCopier;
            }

            void BlobSave.ICustomizableBlobSave.SaveObjectDatas(
                DataConnection dataConn,
                SqlDataStore dataStore,
                RepId repId,
                IList<ObjectData> objDatas,
                IBlobStorageWriter blobWriter)
            {
                // Lists shorter than GetBulkInsertMinSize go to the basic saver. For example, with
                // a threshold of 100, 99 objects take the basic path and 100 objects are
                // bulk-copied.
                if (!SaveDataInBlock(dataConn, objDatas.Count))
                {
                    mBasicBlobStoreImpl.SaveObjectDatas(
                        dataConn, dataStore, repId, objDatas, blobWriter);

                    return;
                }

                int iStart = Environment.TickCount;

                long size = mBulkCopier.InsertObjectDatas(
                    repId, objDatas, blobWriter);

                // size is in bytes and is divided by 1048576 (2^20) to print megabytes, so 3145728
                // bytes logs as 3. A size of zero or less logs 0. The elapsed time is the
                // TickCount difference in milliseconds.
                mLog.DebugFormat(
                    "SaveObjectDatas. Time writing {0} objects "+
                    "({1} mb) {2} ms", objDatas.Count,
                    size > 0 ? (float)size / 1048576F : 0,
                    Environment.TickCount - iStart);
            }

            IExistingDataChecker
                BlobSave.ICustomizableBlobSave.BuildExistingDataChecker(
                    DataConnection dataConn,
                    RepId repId,
                    PacketFileReader.FileData[] datas)
            {
                // Arrays shorter than GetMultiFieldTmpTableMinSize skip the temporary table and
                // use the basic checker instead.
                if (!BuildCheckerInBlock(dataConn, datas.Length))
                    return mBasicBlobStoreImpl.BuildExistingDataChecker(
                        dataConn, repId, datas);

                CmConnection conn = dataConn.GetRepositoryConnection(repId);

                try
                {
                    // The cast throws InvalidCastException unless dataConn is a
                    // SqlServerDataConnection, because temporary-table naming and dropping live
                    // only there.
                    string tmpTableName = (
                        (SqlServerDataConnection)dataConn).GetTmpTableName();

                    // The inner finally drops the temporary table, and it does so on the
                    // connection that the outer finally releases afterwards. The checker has
                    // already copied every match into memory, so it stays usable after the drop.
                    try
                    {
                        SqlServerTmpTableBuilder.BuildDatasCheckerTmpTable(
                            conn, datas, tmpTableName, dataConn, mBulkCopier);

                        return BuildBlockExisintDataChecker(
                            dataConn, conn, tmpTableName);
                    }
                    finally
                    {
                        ((SqlServerDataConnection)
                            dataConn).DropTmpTable(conn, tmpTableName);
                    }
                }
                finally
                {
                    dataConn.ReleaseConnection(conn);
                }
            }

            void BlobSave.ICustomizableBlobSave.InsertDataPacket(
                DataConnection dataConn,
                SqlDataStore dataStore,
                SqlDataQuery dataQuery,
                RepId repId,
                PacketFileReader reader,
                IObjectTranslator translator,
                bool bCheckDataExists,
                IExistingDataChecker dataChecker,
                out int count,
                out int totalSize)
            {
                // Packet inserts always go to the BulkCopier, whatever their size. The count and
                // totalSize outputs come straight from it.
                mBulkCopier.InsertDataPacket(
                    repId, reader, dataQuery,
                    translator, bCheckDataExists, dataChecker,
                    out count, out totalSize);
            }

            bool SaveDataInBlock(DataConnection dataConn, int size)
            {
                ConnectionConfig.Params paramsToSave = dataConn.Config.ConfigParams;

                return size >= paramsToSave.GetBulkInsertMinSize();
            }

            bool BuildCheckerInBlock(DataConnection dataConn, int size)
            {
                return size >= dataConn.Config.ConfigParams.GetMultiFieldTmpTableMinSize();
            }

            /// <summary>
            /// Runs the join query against the temporary table on the given connection. Each
            /// returned row becomes one (fidobject, isegment) entry in a new checker. The reader is
            /// released even if reading fails.
            /// </summary>
            IExistingDataChecker BuildBlockExisintDataChecker(
                DataConnection dataConn, CmConnection conn, string tmpTableName)
            {
                BlockExistingDataChecker dataChecker =
                    new BlockExistingDataChecker();

                CmDataReader reader = dataConn.ExecuteReader(
                    conn,
                    string.Format(
                        READ_DATAS_CHECKER_TMP_TABLE_QUERY,
                        tmpTableName));
                try
                {
                    while (reader.Read())
                    {
                        long iobjid = reader.GetIntId(0);
                        // The segment is cast to ulong to match the checker's key type.
                        ulong segment = (ulong)reader.GetIntId(1);
                        dataChecker.AddObjectSegment(iobjid, segment);
                    }

                    return dataChecker;
                }
                finally
                {
                    dataConn.ReleaseReader(reader);
                }
            }

            /// <summary>
            /// Maps each object id to the list of segment numbers found for it in revisiondata. A
            /// segment read twice is stored twice, which does not change the lookups.
            /// </summary>
            class BlockExistingDataChecker : IExistingDataChecker
            {
                internal void AddObjectSegment(long iobjid, ulong segment)
                {
                    IList<ulong> objectSegments;

                    if (!this.mExistingObjectsSegments.TryGetValue(iobjid, out objectSegments))
                    {
                        objectSegments = new List<ulong>();
                        this.mExistingObjectsSegments.Add(iobjid, objectSegments);
                    }

                    objectSegments.Add(segment);
                }

                /// <summary>
                /// Returns false for an unknown object id. Otherwise it scans that object's segment
                /// list linearly. For example, with object 7 holding segments 0 and 2, ExistData(7,
                /// 2) is true, ExistData(7, 1) is false, and ExistData(8, 0) is false.
                /// </summary>
                public bool ExistData(long iobjid, ulong segment)
                {
                    IList<ulong> objectSegments;

                    if (!this.mExistingObjectsSegments.TryGetValue(iobjid, out objectSegments))
                    {
                        return false;
                    }

                    foreach (ulong objectSegment in objectSegments)
                    {
                        if (segment == objectSegment)
                        {
                            return true;
                        }
                    }

                    return false;
                }

                Dictionary<long, IList<ulong>> mExistingObjectsSegments =
                    new Dictionary<long, IList<ulong>>();
            }

            BulkCopier mBulkCopier;
            BlobSave.ICustomizableBlobSave mBasicBlobStoreImpl;

            /// <summary>
            /// {0} takes the temporary table name. Only revisiondata rows whose fidobject and
            /// isegment both match a temporary row come back, so pairs not yet stored produce no
            /// row.
            /// </summary>
            const string READ_DATAS_CHECKER_TMP_TABLE_QUERY =
                "SELECT d.fidobject as fidobject, d.isegment as isegment " +
                "  FROM revisiondata d, {0} tmp " +
                " WHERE d.fidobject = tmp.fidobject AND d.isegment = tmp.isegment";
        }

        DataConnection mDataConn;
        SqlDataQuery mDataQuery;
        SqlDataStore mDataStore;

        BlobSave.ICustomizableBlobSave mSqlServerBlockSave;

        static readonly ILog mLog = Codice.LogWrapper.LogManager.GetLogger(
            "SqlServerBlobStore");
    }
}

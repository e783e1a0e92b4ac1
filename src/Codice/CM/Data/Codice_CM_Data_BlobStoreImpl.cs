/*
 * Deletes and stores the data segments of revisions, each kept as rows in the revisiondata table
 * and possibly as blobs in an external storage returned by BlobStorageFactory. BlobRemove works in
 * two passes over the same command: it first reads each revision's non-Linked rows to delete their
 * external blobs, then deletes those rows. BlobSave hands both the saving of ObjectData lists and
 * the insertion of serialized data packets to an ICustomizableBlobSave, optionally building an
 * existing-data checker from the packet's metadata so segments already stored are skipped.
 * StoreDataParams prepares the single parameterized INSERT that BasicSqlBlobSave re-executes once
 * per segment; for external data it stores the bytes in blob storage and writes an empty bdata.
 */
namespace Codice.CM.Data
{
    internal static class BlobRemove
    {
        /// <summary>
        /// Gets its own repository connection and command, runs the overload that takes them, and
        /// releases both even when it fails; any exception is logged with its stack trace and
        /// rethrown unchanged.
        /// </summary>
        internal static void RemoveFilesData(
            DataConnection dataConn,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.IList<long> revIds)
        {
            CmConnection aConn = dataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand aCommand = dataConn.CreateCommand(aConn, EnumCommandType.cmdNormal);

                try
                {
                    RemoveFilesData(dataConn, repId, revIds, aConn, aCommand);
                }
                finally
                {
                    // Clearing before release means the command goes back to the connection with
                    // none of the revision parameters bound by this removal.
                    aCommand.Parameters.Clear();
                    dataConn.ReleaseCommand(aConn, aCommand);
                }
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat("An error occurred in RemoveFilesDatas {0}\n{1}",
                    e.Message, e.StackTrace);
                throw;
            }
            finally
            {
                dataConn.ReleaseConnection(aConn);
            }
        }

        /// <summary>
        /// Uses a connection and command the caller owns and does not release them, but replaces
        /// their parameters and text. External blobs go first because their lookup reads the very
        /// revisiondata rows that the database step deletes; in the other order no rows would
        /// remain to tell which blobs to remove.
        /// </summary>
        internal static void RemoveFilesData(
            DataConnection dataConn,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.IList<long> revIds,
            CmConnection conn,
            CmCommand command)
        {
            // One holder is shared by both steps; each Configure method replaces its RevisionId
            // with a fresh parameter created on the command.
            DeleteDataParams parameters = new DeleteDataParams();

            RemoveFilesDataOnExternalStorage(
                dataConn, repId, revIds, conn, command, parameters);
            RemoveFilesDataOnDatabase(dataConn, revIds, command, parameters);
        }

        static void RemoveFilesDataOnExternalStorage(
            DataConnection dataConn,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.IList<long> revIds,
            CmConnection conn,
            CmCommand command,
            DeleteDataParams parameters)
        {
            IBlobStorageDeleter blobStorage = BlobStorageFactory.GetDeleter(dataConn, repId);

            // Without external data nothing is read here, and only the database DELETE runs.
            if (!blobStorage.HasStorageExternalData)
                return;

            ConfigureReadDeleteSegmentsCommand(dataConn, command, parameters);

            foreach (long revId in revIds)
            {
                // Revision id -1 is skipped in both loops; for revIds {5, -1, 7} only 5 and 7 are
                // queried and deleted.
                if (revId == -1)
                    continue;

                // Only the value changes per revision; the parameter object and command text were
                // set once by ConfigureReadDeleteSegmentsCommand.
                parameters.RevisionId.Value = revId;

                // The reader is closed in the finally before the next revision, since the same
                // connection and command run the next query.
                CmDataReader reader = dataConn.ExecuteReader(conn, command);
                try
                {
                    while (reader.Read())
                    {
                        // Columns follow the SELECT: 0 is isegment and 1 is itype; Convert accepts
                        // whatever numeric type the provider returns, and each row removes one
                        // blob keyed by revision, segment and type.
                        long segment = System.Convert.ToInt64(reader.Reader[0]);
                        RevisionDataType dataType = (RevisionDataType)System.Convert.ToInt16(reader.Reader[1]);

                        blobStorage.DeleteBlob(revId, segment, dataType);
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
        }

        static void RemoveFilesDataOnDatabase(
            DataConnection dataConn,
            System.Collections.Generic.IList<long> revIds,
            CmCommand command,
            DeleteDataParams parameters)
        {
            // Reconfigures the same command from SELECT to DELETE, dropping the read parameter; it
            // runs whether or not external storage exists.
            ConfigureDeleteSegmentsCommand(dataConn, command, parameters);

            foreach (long revId in revIds)
            {
                if (revId == -1)
                    continue;

                parameters.RevisionId.Value = revId;

                // Deletes all of one revision's non-Linked rows at once; Linked rows stay,
                // matching the rows the SELECT left out.
                command.ExecuteNonQuery();
            }
            // Leaves the command with no bound parameter for the caller that owns it.
            command.Parameters.Clear();
        }

        static void ConfigureReadDeleteSegmentsCommand(
            DataConnection dataConn, CmCommand command, DeleteDataParams parameters)
        {
            // The prefixed name is used both in the SQL text and as ParameterName so the two
            // match; only that name and the Linked enum value as a number are formatted into the
            // text, while revision ids travel as parameter values.
            char prefix = dataConn.GetParametersNamePrefix();
            string sFIdObject = prefix + "revision";
            string selDataStmt = string.Format(
                "SELECT d.isegment, d.itype " +
                "  FROM revisiondata d " +
                " WHERE d.fidobject = {0} AND itype <> {1}",
                sFIdObject,
                (short)RevisionDataType.Linked);

            command.Parameters.Clear();

            parameters.RevisionId = command.CreateParameter();
            parameters.RevisionId.ParameterName = sFIdObject;
            command.Parameters.Add(parameters.RevisionId);

            command.CommandText = selDataStmt;
        }

        static void ConfigureDeleteSegmentsCommand(
            DataConnection dataConn, CmCommand command, DeleteDataParams parameters)
        {
            char prefix = dataConn.GetParametersNamePrefix();
            string sFIdObject = prefix + "fidobject";

            command.Parameters.Clear();

            parameters.RevisionId = command.CreateParameter();
            parameters.RevisionId.ParameterName = sFIdObject;
            command.Parameters.Add(parameters.RevisionId);

            command.CommandText = string.Format(
                    "DELETE FROM revisiondata WHERE fidobject = {0} AND itype <> {1}",
                    sFIdObject,
                    (short)RevisionDataType.Linked);
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("BlobRemove");

        /// <summary>
        /// Lets the loops set the value of whichever parameter the last Configure call created on
        /// the command.
        /// </summary>
        internal class DeleteDataParams
        {
            internal System.Data.IDbDataParameter RevisionId;
        }
    }

    internal static class BlobSave
    {
        /// <summary>
        /// A null or empty list returns before any writer is created; otherwise the repository's
        /// writer and the list go to the customizable implementation.
        /// </summary>
        internal static void SaveFilesData(
            ICustomizableBlobSave custom,
            DataConnection dataConn,
            SqlDataStore dataStore,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.IList<ObjectData> fileDatas)
        {
            if (fileDatas == null || fileDatas.Count == 0)
                return;

            IBlobStorageWriter blobWriter = BlobStorageFactory.GetWriter(dataConn, repId);

            custom.SaveObjectDatas(
                dataConn, dataStore, repId, fileDatas, blobWriter);
        }

        /// <summary>
        /// Gets a reader over the packet, optionally builds the duplicate checker from its
        /// metadata, then delegates the insertion; the reader is closed in the finally whatever the
        /// outcome.
        /// </summary>
        internal static void InsertDataPacket(
            ICustomizableBlobSave custom,
            DataConnection dataConn,
            SqlDataStore dataStore,
            SqlDataQuery dataQuery,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Serialization.DataPacket packet,
            IObjectTranslator translator,
            bool bCheckDataExists)
        {
            // TickCount is in milliseconds and the debug line is written only above 100 ms. Size
            // is shown in MB, so a totalSize of 3,145,728 bytes prints as 3.
            int t0 = System.Environment.TickCount;

            IExistingDataChecker dataChecker = null;
            // As out arguments these are written by reference, so after a failure the log shows
            // whatever values the implementation had set before throwing.
            int count = 0;
            int totalSize = 0;

            Codice.CM.Common.Serialization.PacketFileReader reader = packet.GetReader();

            try
            {
                // The checker stays null when checking is off, and also when GetDataChecker finds
                // no metadata or fails; BasicSqlBlobSave then inserts every segment.
                if (bCheckDataExists)
                    dataChecker = GetDataChecker(
                        custom,
                        dataConn, repId, reader, translator);

                custom.InsertDataPacket(
                    dataConn,
                    dataStore,
                    dataQuery,
                    repId,
                    reader,
                    translator,
                    bCheckDataExists,
                    dataChecker,
                    out count,
                    out totalSize);
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat("An error occurred in InsertDataPacket {0}\n{1}",
                   e.Message, e.StackTrace);
                throw;
            }
            finally
            {
                reader.CloseRead();

                int t1 = System.Environment.TickCount - t0;
                if (t1 > 100)
                    mLog.DebugFormat(
                        "InsertDataPacket. Time writing {0} objects ({1} mb) {2} ms",
                        count, totalSize > 0 ? totalSize / (float)(1024 * 1024) : 0, t1);
            }
        }

        /// <summary>
        /// Reads every file metadata entry of the packet and builds the checker before the
        /// insertion loop consumes the same reader.
        /// </summary>
        static IExistingDataChecker GetDataChecker(
            ICustomizableBlobSave custom,
            DataConnection dataConn,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Serialization.PacketFileReader reader,
            IObjectTranslator translator)
        {
            int t0 = System.Environment.TickCount;
            int datasCount = 0;

            try
            {
                Codice.CM.Common.Serialization.PacketFileReader.FileData[] datas = reader.ReadFileMetadatas();

                datasCount = datas.Length;

                if (datas.Length == 0)
                    return null;

                // Ids are translated with the same translator the insertion uses, so lookups
                // match: if 10 maps to 250, the checker is built for 250 and later asked about
                // 250.
                if (translator != null)
                {
                    for (int i = 0; i < datas.Length; i++)
                        datas[i].objId = translator.Translate(datas[i].objId);
                }

                return custom.BuildExistingDataChecker(dataConn, repId, datas);
            }
            catch
            {
                mLog.WarnFormat("Error creating the DataChecker object");
                return null;
            }
            finally
            {
                // Always logged at debug; datasCount stays 0 if reading the metadata threw.
                int t1 = System.Environment.TickCount - t0;
                mLog.DebugFormat("DataChecker built in {0}ms for {1} objects", t1, datasCount);
            }
        }

        /// <summary>
        /// The three storage steps that BlobSave delegates; InsertDataPacket reports through count
        /// how many file datas it read and through totalSize how many bytes it inserted.
        /// </summary>
        internal interface ICustomizableBlobSave
        {
            void SaveObjectDatas(
                DataConnection dataConn,
                SqlDataStore dataStore,
                Codice.CM.Common.RepId repId,
                System.Collections.Generic.IList<ObjectData> objDatas,
                IBlobStorageWriter blobWriter);

            IExistingDataChecker BuildExistingDataChecker(
                DataConnection dataConn,
                Codice.CM.Common.RepId repId,
                Codice.CM.Common.Serialization.PacketFileReader.FileData[] datas);

            void InsertDataPacket(
                DataConnection dataConn,
                SqlDataStore dataStore,
                SqlDataQuery dataQuery,
                Codice.CM.Common.RepId repId,
                Codice.CM.Common.Serialization.PacketFileReader reader,
                IObjectTranslator translator,
                bool bCheckDataExists,
                IExistingDataChecker dataChecker,
                out int count,
                out int totalSize);
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("BlobStoreImpl");
    }

    /// <summary>
    /// Keeps the seven parameters of the revisiondata INSERT so a caller sets values per row and
    /// re-executes one prepared command.
    /// </summary>
    internal class StoreDataParams
    {
        internal System.Data.IDbDataParameter objIdParam;
        internal System.Data.IDbDataParameter dataParam;
        internal System.Data.IDbDataParameter compressionParam;
        internal System.Data.IDbDataParameter fidobjectParam;
        internal System.Data.IDbDataParameter segmentParam;
        internal System.Data.IDbDataParameter lastParam;
        internal System.Data.IDbDataParameter typeParam;

        /// <summary>
        /// Clears the command, creates each parameter under the provider's prefixed name and adds
        /// them in the order of the VALUES list, which matters for providers that bind parameters
        /// by position.
        /// </summary>
        internal static void ConfigureStoreDataCommand(
            DataConnection dataConn, SqlDataStore dataStore, CmCommand command,
            StoreDataParams storeParams)
        {
            char prefix = dataConn.GetParametersNamePrefix();

            string paramSObjId = prefix + "objid";
            string paramSZippedData = prefix + "icompression";
            string paramFIdObject = prefix + "fidobject";
            string paramSSegment = prefix + "isegment";
            string paramSLast = prefix + "slast";
            string paramType = prefix + "itype";

            command.Parameters.Clear();

            storeParams.objIdParam = command.CreateParameter();
            storeParams.objIdParam.ParameterName = paramSObjId;

            // The data parameter comes from dataStore.CreateBinaryParam, so its binary type and
            // naming are left to the data store.
            storeParams.dataParam = dataStore.CreateBinaryParam(command, "bdata");

            storeParams.compressionParam = command.CreateParameter();
            storeParams.compressionParam.ParameterName = paramSZippedData;

            storeParams.fidobjectParam = command.CreateParameter();
            storeParams.fidobjectParam.ParameterName = paramFIdObject;

            storeParams.segmentParam = command.CreateParameter();
            storeParams.segmentParam.ParameterName = paramSSegment;

            storeParams.lastParam = command.CreateParameter();
            storeParams.lastParam.ParameterName = paramSLast;

            storeParams.typeParam = command.CreateParameter();
            storeParams.typeParam.ParameterName = paramType;

            command.Parameters.Add(storeParams.objIdParam);
            command.Parameters.Add(storeParams.dataParam);
            command.Parameters.Add(storeParams.compressionParam);
            command.Parameters.Add(storeParams.fidobjectParam);
            command.Parameters.Add(storeParams.segmentParam);
            command.Parameters.Add(storeParams.lastParam);
            command.Parameters.Add(storeParams.typeParam);

            // The column list and VALUES list pair up one to one: iobjid, icompression, fidobject,
            // isegment, slast, itype, bdata.
            command.CommandText = string.Format(
                    "INSERT INTO revisiondata" +
                      "( iobjid, icompression, fidobject, isegment, slast, itype, bdata)" +
                    " VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})",
                    paramSObjId,
                    paramSZippedData,
                    paramFIdObject,
                    paramSSegment,
                    paramSLast,
                    paramType,
                    prefix + "bdata");
        }
    }

    internal class BasicSqlBlobSave : BlobSave.ICustomizableBlobSave
    {
        /// <summary>
        /// Uses one connection and command for the whole list and executes one INSERT per
        /// ObjectData, in list order.
        /// </summary>
        void BlobSave.ICustomizableBlobSave.SaveObjectDatas(
            DataConnection dataConn,
            SqlDataStore dataStore,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.IList<ObjectData> objDatas,
            IBlobStorageWriter blobWriter)
        {
            int t0 = System.Environment.TickCount;
            int totalSize = 0;

            CmConnection aConn = dataConn.GetRepositoryConnection(repId);
            CmCommand aCommand = dataConn.CreateCommand(aConn, EnumCommandType.cmdNormal);

            try
            {
                StoreDataParams storeParams = new StoreDataParams();

                StoreDataParams.ConfigureStoreDataCommand(
                    dataConn, dataStore, aCommand, storeParams);

                for (int i = 0; i < objDatas.Count; i++)
                {
                    ObjectData data = objDatas[i];

                    // The row id is taken from the ObjectData as is, unlike the packet path, which
                    // asks dataQuery for a new id.
                    storeParams.objIdParam.Value = data.ObjId;

                    // For external data the blob is written first, keyed by FIdObject and segment,
                    // and the row is inserted with type DataInExternalStorage and empty bdata,
                    // recording where the bytes live; otherwise the bytes go inline with DataLen
                    // as length.
                    if (blobWriter.IsExternalData(data))
                    {
                        blobWriter.SaveBlob(data.FIdObject, data.Data, (long)data.Segment);

                        storeParams.typeParam.Value = (short)RevisionDataType.DataInExternalStorage;

                        DataParam.AssignBinaryParam(storeParams.dataParam, null, 0);
                    }
                    else
                    {
                        storeParams.typeParam.Value = (short)data.DataType;

                        DataParam.AssignBinaryParam(
                            storeParams.dataParam, data.Data, data.DataLen);
                    }

                    storeParams.compressionParam.Value = data.CompressionType;
                    storeParams.fidobjectParam.Value = data.FIdObject;
                    storeParams.segmentParam.Value = (long)data.Segment;
                    // slast holds "T" for the final segment of an object and "F" for every other
                    // segment.
                    storeParams.lastParam.Value = data.bLast ? "T" : "F";

                    aCommand.ExecuteNonQuery();

                    // Counts Data.Length even when the bytes went to external storage, so the log
                    // reports bytes handled rather than bytes stored in the table.
                    if (data.Data != null)
                        totalSize += data.Data.Length;
                }
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat("An error occurred in SaveObjectDatas {0}\n{1}",
                    e.Message, e.StackTrace);
                throw;
            }
            finally
            {
                // Parameters are cleared and the command released before its connection, even
                // after a failure.
                aCommand.Parameters.Clear();

                dataConn.ReleaseCommand(aConn, aCommand);
                dataConn.ReleaseConnection(aConn);

                int t1 = System.Environment.TickCount - t0;
                // Only writes slower than 100 ms are logged, with the list size as object count.
                if (t1 > 100)
                    mLog.DebugFormat(
                        "SaveObjectDatas. Time writing {0} objects ({1} mb) {2} ms",
                        objDatas.Count,
                        totalSize > 0 ? totalSize / (float)(1024 * 1024) : 0, t1);
            }
        }

        IExistingDataChecker BlobSave.ICustomizableBlobSave.BuildExistingDataChecker(
            DataConnection dataConn,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Serialization.PacketFileReader.FileData[] datas)
        {
            // Creates an checker to make sure we don't insert twice the same revision data
            return new ExistingDataChecker(dataConn, repId, datas);
        }

        /// <summary>
        /// Reads the packet to its end, inserting one revisiondata row per segment not already
        /// stored; count grows for every file data read, including skipped ones, while totalSize
        /// counts only inserted bytes.
        /// </summary>
        void BlobSave.ICustomizableBlobSave.InsertDataPacket(
            DataConnection dataConn,
            SqlDataStore dataStore,
            SqlDataQuery dataQuery,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Serialization.PacketFileReader reader,
            IObjectTranslator translator,
            bool bCheckDataExists,
            IExistingDataChecker dataChecker,
            out int count,
            out int totalSize)
        {
            count = 0;
            totalSize = 0;

            // Uses a different connection to the repository, because this code can
            // be called when there is a transaction pending and the next query
            // (not transactional) would take it as part as the transaction.
            CmConnection conn = dataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand command = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                // The writer decides per segment whether bytes go to external storage.
                IBlobStorageWriter blobWriter = BlobStorageFactory.GetWriter(dataConn, repId);

                try
                {
                    StoreDataParams storeParams = new StoreDataParams();

                    StoreDataParams.ConfigureStoreDataCommand(
                        dataConn, dataStore, command, storeParams);

                    while (!reader.Eof())
                    {
                        count++;

                        Codice.CM.Common.Serialization.PacketFileReader.FileData fdata = reader.ReadFileData();

                        long objId = fdata.objId;

                        // The translated id is used for the checker lookup, the blob key and
                        // fidobject alike.
                        if (translator != null)
                            objId = translator.Translate(fdata.objId);

                        // A segment is inserted when checking is off, no checker exists, or the
                        // checker does not know the pair; with checking on and (250, 0) known,
                        // segment 0 of 250 is skipped and segment 1 inserted.
                        if (!bCheckDataExists || dataChecker == null || !dataChecker.ExistData(objId, fdata.segment))
                        {
                            // Each inserted row gets a new iobjid from dataQuery rather than an id
                            // carried in the packet.
                            storeParams.objIdParam.Value = dataQuery.GetNextRepositoryObjectDataId(repId);

                            // Archived data starts as DataInExternalStorage; IsExternalData then
                            // decides from that type and the byte length, taken as 0 when Data is
                            // null.
                            RevisionDataType type = fdata.IsArchivedData() ?
                                RevisionDataType.DataInExternalStorage : RevisionDataType.DataInDB;

                            if (blobWriter.IsExternalData(type,
                                    (fdata.Data == null) ? 0 : fdata.Data.Length))
                            {
                                storeParams.typeParam.Value = (short)RevisionDataType.DataInExternalStorage;

                                // The blob is keyed by the same id written to fidobject, which is
                                // the revision id BlobRemove later passes with the segment to
                                // delete it.
                                blobWriter.SaveBlob(objId, fdata.Data, (long)fdata.segment);

                                DataParam.AssignBinaryParam(storeParams.dataParam, null, 0);
                            }
                            else
                            {
                                storeParams.typeParam.Value = (short)type;
                                // Unlike SaveObjectDatas, no length is passed, so the whole array
                                // is bound.
                                DataParam.AssignBinaryParam(storeParams.dataParam, fdata.Data);
                            }

                            storeParams.compressionParam.Value = fdata.compression;
                            storeParams.fidobjectParam.Value = objId;
                            storeParams.segmentParam.Value = (long)fdata.segment;
                            storeParams.lastParam.Value = fdata.bLastSegment ? "T" : "F";

                            command.ExecuteNonQuery();

                            if (fdata.Data != null)
                                totalSize += fdata.Data.Length;
                        }
                    }

                    // Reached only when the loop finishes; BlobSave.InsertDataPacket also closes
                    // the reader in its finally.
                    reader.CloseRead();
                }
                finally
                {
                    // Parameters are cleared and the command released before the connection is
                    // released in the outer finally.
                    command.Parameters.Clear();
                    dataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                dataConn.ReleaseConnection(conn);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("BasicBlobStoreImpl");
    }
}

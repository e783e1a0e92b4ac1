/*
 * Reads and checks revisiondata rows for one repository, keyed by an object id and a segment.
 * ReadDataForObjects and GetDataForObjects both go through ProcessData. ProcessData opens one
 * connection and one command prepared by ConfigureCommand, then calls a handler delegate once per
 * request: ReadDataPacket writes into a DataPacketBuilder, and ReadDataArray appends to a list.
 * The handlers detect missing rows, check that the row type fits the request, and take the bytes
 * either from the row or from external blob storage through ReadBlobData. The other query methods
 * each get and release their own connection and command in nested finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using static Codice.CM.Common.Serialization.PacketFileReader;
using Codice.CM.Data.TreeReader.Cache.Local;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    internal class ObjectDataReader : IBlobQuery
    {
        protected DataConnection mDataConn;

        /// <summary>
        /// connConfig is not kept; only dataConn is stored for later calls.
        /// </summary>
        internal ObjectDataReader(ConnectionConfig connConfig, DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        /// <summary>
        /// objId is formatted straight into the SQL text, and only the segment-0 ChildInfo row is
        /// looked for; any scalar result other than -1 counts as children existing.
        /// </summary>
        public virtual bool ExistsDirectoryChildren(RepId repId, long objId)
        {
            string sQuery = string.Format(
                @"SELECT iobjid " +
                @"FROM revisiondata " +
                @" WHERE fidobject = {0} AND itype = {1} AND isegment = 0",
                objId,
                (short)RevisionDataType.ChildInfo);

            CmConnection connection = mDataConn.GetRepositoryConnection(repId);

            try
            {
                return mDataConn.ExecuteScalarInt64(connection, sQuery) != -1;
            }
            finally
            {
                mDataConn.ReleaseConnection(connection);
            }
        }

        public virtual void ReadDataForObjects(
            RepId repId,
            IList<DataRequest> request,
            DataPacketBuilder packetBuilder)
        {
            // A null or empty request list writes nothing to the packet builder.
            if (request == null || request.Count == 0)
                return;

            // The method group becomes the generic delegate so that ProcessData's loop can be
            // shared with GetDataForObjects.
            HandleDataDelegate<DataPacketBuilder> readDataPacket = ReadDataPacket;
            ProcessData(
                repId,
                request, 
                readDataPacket,
                packetBuilder);
        }

        /// <summary>
        /// ReadDataArray appends exactly one item on every call, and ProcessData calls it once per
        /// request, so result[i] matches request[i], with null where no usable data was found.
        /// </summary>
        public virtual IList<ObjectDataInfo> GetDataForObjects(RepId repId, IList<DataRequest> request)
        {
            IList<ObjectDataInfo> result = new List<ObjectDataInfo>();

            if (request == null || request.Count == 0)
                return result;

            HandleDataDelegate<IList<ObjectDataInfo>> readDataArray = ReadDataArray;
            ProcessData(
                repId,
                request,
                readDataArray,
                result);
            return result;
        }

        /// <summary>
        /// revs is only used for the empty shortcut; the query itself selects by changeset id. It
        /// counts revisions in the changeset with non-zero itype and positive size whose LEFT JOIN
        /// finds no segment-0 revisiondata row.
        /// </summary>
        public bool IsAnyChangesetRevisionDataMissing(
            RepId repId,
            long csetId,
            List<RevisionInfo> revs)
        {
            if (revs.Count == 0)
                return false;

            string paramCsetId = mDataConn.GetParametersNamePrefix() + "csetId";

            string query =
                "SELECT count(r.iobjid) " +
                "  FROM revision r " +
                "        LEFT JOIN revisiondata rd ON r.iobjid = rd.fidobject AND rd.isegment=0" +
                " WHERE r.fidchangeset = " + paramCsetId +
                " AND r.itype <> 0 " +
                "  AND r.isize > 0" +
                " AND rd.iobjid is NULL";

            CmConnection connection = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand command = mDataConn.CreateCommand(connection, EnumCommandType.cmdNormal);

                try
                {
                    command.Parameters.Clear();

                    IDataParameter paramValue = command.CreateParameter();
                    paramValue.ParameterName = paramCsetId;

                    command.Parameters.Add(paramValue);
                    paramValue.Value = csetId;

                    command.CommandText = query;

                    // A count of at least one missing revision returns true.
                    return mDataConn.ExecuteScalarInt64(connection, command) > 0;
                }
                finally
                {
                    command.Parameters.Clear();

                    mDataConn.ReleaseCommand(connection, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Each id is checked with its own query, and only segment 0 is looked at. The ids that
        /// have a row are returned in the order they were enumerated.
        /// </summary>
        public virtual List<long> GetRevisionIdsWithData(
            RepId repId,
            ICollection<long> revIdsToCheck)
        {
            List<long> result = new List<long>();
            if (revIdsToCheck.Count == 0)
                return result;

            CmConnection connection = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand command = mDataConn.CreateCommand(connection, EnumCommandType.cmdNormal);

                string paramRevisualid = mDataConn.GetParametersNamePrefix() + "id";
                string paramSegment = mDataConn.GetParametersNamePrefix() + "segment";

                try
                {
                    // In case any error occurs, the command object might be corrupted,
                    // so we need to clear the parameter collection.
                    command.Parameters.Clear();

                    IDataParameter paramId = command.CreateParameter();
                    paramId.ParameterName = paramRevisualid;
                    command.Parameters.Add(paramId);

                    IDataParameter paramSegmentId = command.CreateParameter();
                    paramSegmentId.ParameterName = paramSegment;
                    // The segment is fixed at 0, so a revision counts as having data only when its
                    // first segment is stored.
                    paramSegmentId.Value = 0;
                    command.Parameters.Add(paramSegmentId);

                    command.CommandText =
                        @"SELECT fidobject FROM revisiondata WHERE fidobject=" + paramRevisualid + 
                        @" AND isegment=" + paramSegment;

                    foreach (long revisionObjectId in revIdsToCheck)
                    {
                        paramId.Value = revisionObjectId;
                        object objId = command.ExecuteScalar();
                        // A missing row gives a null scalar, and Convert.ToInt64 turns null into
                        // 0, so it is skipped. The value is converted to Int64, so ids of any
                        // stored size are accepted.
                        if (Convert.ToInt64(objId) > 0)
                            result.Add(revisionObjectId);
                    }
                    return result;
                }
                finally
                {
                    command.Parameters.Clear();

                    mDataConn.ReleaseCommand(connection, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// revIds and segments are paired by index, so segments needs at least as many entries as
        /// revIds. A pair is added only when a non-ChildInfo row exists for it.
        /// </summary>
        public virtual HashSet<DataObjIdPlusSegment> GetExistingFileData(
            RepId repId,
            IList<long> revIds,
            IList<ulong> segments)
        {
            HashSet<DataObjIdPlusSegment> result = new HashSet<DataObjIdPlusSegment>();
            if (revIds == null || revIds.Count == 0)
                return result;

            CmConnection connection = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand command = mDataConn.CreateCommand(connection, EnumCommandType.cmdNormal);

                var paramRevisionId = mDataConn.GetParametersNamePrefix() + "revid";
                var paramSegment = mDataConn.GetParametersNamePrefix() + "segment";

                // The prefixed parameter names double as the SQL placeholders, and ChildInfo rows
                // are excluded by a literal type value.
                command.CommandText = string.Format(
                    @"SELECT iobjid FROM revisiondata " +
                    @"WHERE fidobject = {0} AND isegment = {1} AND itype <> {2}",
                    paramRevisionId,
                    paramSegment,
                    (short)RevisionDataType.ChildInfo);

                try
                {
                    // In case any error occurs, the command object might be corrupted,
                    // so we need to clear the parameter collection.
                    command.Parameters.Clear();

                    IDataParameter paramId = command.CreateParameter();
                    paramId.ParameterName = paramRevisionId;
                    command.Parameters.Add(paramId);

                    IDataParameter paramSegmentId = command.CreateParameter();
                    paramSegmentId.ParameterName = paramSegment;
                    command.Parameters.Add(paramSegmentId);

                    for (int i = 0; i < revIds.Count; i++)
                    {
                        paramId.Value = revIds[i];
                        // The ulong segment is cast to long to match the value type used elsewhere
                        // for the isegment parameter.
                        paramSegmentId.Value = (long)segments[i];
                        object objId = ObjectManager.CheckNull(command.ExecuteScalar());

                        if (objId != null)
                            result.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
                    }
                    return result;
                }
                finally
                {
                    command.Parameters.Clear();

                    mDataConn.ReleaseCommand(connection, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Packet handler: a request with a usable row becomes one data entry in the packet, and
        /// any other request goes to ReadMissing.
        /// </summary>
        private void ReadDataPacket(
            RepId repId,
            CmDataReader cmreader,
            DataRequest request,
            IBlobStorageReader externalReader,
            DataPacketBuilder packetBuilder,
            bool bSetEmptyIfFails)
        {
            // ProcessData passes a null reader for its shortcut cases, so it is treated the same
            // as a query that returned no row.
            if (cmreader == null || !cmreader.Read())
            {
                ReadMissing(request, packetBuilder, bSetEmptyIfFails);
                return;
            }

            // Column indexes follow the SELECT in ConfigureCommand: 0 iobjid, 1 icompression, 2
            // slast, 3 itype, 4 bdata.
            var dataType = (RevisionDataType)Convert.ToInt16(cmreader.Reader[3]);
            if (!IsValidDataType(dataType, request.type))
            {
                ReadMissing(request, packetBuilder, bSetEmptyIfFails);
                return;
            }

            short compressionType = Convert.ToInt16(cmreader.Reader[1]);
            // Only a first character of 'T' marks the last segment; any other character means more
            // segments follow.
            bool bLastSegment = ((string)(cmreader.Reader[2]))[0] == 'T';

            var data = ReadBlobData(
                repId,
                cmreader,
                request,
                dataType,
                externalReader);

            packetBuilder.GetWriter().WriteData(
                request.objId,
                compressionType,
                request.segment,
                bLastSegment,
                data);
        }

        /// <summary>
        /// With the flag set, the request gets an empty last segment with compression 0; otherwise
        /// it is left in Unsolved for the caller.
        /// </summary>
        private void ReadMissing(
            DataRequest request,
            DataPacketBuilder packetBuilder,
            bool bSetEmptyIfFails)
        {
            if (bSetEmptyIfFails)
            {
                // Only the zero-size shortcut in ProcessData passes true, so only known-empty
                // revisions get an empty payload.
                WriteEmtpyDataForRequest(request, packetBuilder);
                return;
            }

            packetBuilder.Unsolved.Add(request);
        }

        private void WriteEmtpyDataForRequest(DataRequest request, DataPacketBuilder packetBuilder)
        {
            packetBuilder.GetWriter().WriteData(
                request.objId,
                0,
                request.segment,
                true,
                new byte[0]);
        }

        /// <summary>
        /// List handler: bSetEmptyIfFails is ignored here, and missing or mismatched rows append
        /// null.
        /// </summary>
        private void ReadDataArray(
            RepId repId,
            CmDataReader cmreader,
            DataRequest request,
            IBlobStorageReader blobReader,
            IList<ObjectDataInfo> resultList,
            bool bSetEmptyIfFails)
        {
            if (cmreader == null || !cmreader.Read())
            {
                resultList.Add(null);
                return;
            }

            var dataType = (RevisionDataType)Convert.ToInt16(cmreader.Reader[3]);
            if (!IsValidDataType(dataType, request.type))
            {
                resultList.Add(null);
                return;
            }

            var objectDataInfo = new ObjectDataInfo();

            objectDataInfo.Id = Convert.ToInt64(cmreader.Reader[0]);
            objectDataInfo.CompressionType =
                (EnumCompressionType)Convert.ToInt16(cmreader.Reader[1]);
            objectDataInfo.bLastSegment = ((string)(cmreader.Reader[2]))[0] == 'T';
            // DataType comes from the request, not from the row's itype value.
            objectDataInfo.DataType = request.type;

            objectDataInfo.Data = ReadBlobData(
                repId,
                cmreader,
                request,
                dataType,
                blobReader);

            resultList.Add(objectDataInfo);
        }

        /// <summary>
        /// External requests accept only ArchivedData rows, and every other request accepts
        /// anything but ArchivedData. Example: an enData request that meets an ArchivedData row
        /// returns false and is handled as missing.
        /// </summary>
        bool IsValidDataType(RevisionDataType dataType, EnumDataType requestDataType)
        {
            if (requestDataType == EnumDataType.enExternal)
                return dataType == RevisionDataType.ArchivedData;

            return dataType != RevisionDataType.ArchivedData;
        }

        byte[] ReadBlobData(
            RepId repId,
            CmDataReader cmreader,
            DataRequest request,
            RevisionDataType dataType,
            IBlobStorageReader blobReader)
        {
            // When the blob reader reports the type as external, the bytes come from blob storage
            // and the bdata column is not used.
            if (blobReader.IsExternalData(dataType))
                return blobReader.ReadBlob(request.objId, (long)request.segment);

            return (byte[])cmreader.Reader[4];
        }

        private void ProcessData<T>(
            RepId repId,
            IList<DataRequest> request,
            HandleDataDelegate<T> resultDelegate,
            T result)
        {
            // The blob reader is obtained once and passed to every handler call.
            IBlobStorageReader externalReader = BlobStorageFactory.GetReader(mDataConn, repId);

            CmConnection connection = mDataConn.GetRepositoryConnection(repId);

            CmCommand command = mDataConn.CreateCommand(connection, EnumCommandType.cmdNormal);

            // The holder receives the two parameter objects from ConfigureCommand, so the loop can
            // change their values without looking them up again.
            ReaderDataParameters parameters = new ReaderDataParameters();

            ConfigureCommand(command, parameters);

            CmDataReader cmreader = null;
            try
            {
                // When the server reports IsCloud1 the cache is null, and the zero-size shortcut
                // below is skipped.
                TreeLocalCache localCache = ServerConf.Get().IsCloud1() ? 
                    null : TreeLocalCache.Get(mDataConn.Config, repId);

                foreach (var eachRequest in request)
                {
                    // An objId of -1 runs no query. The handler gets a null reader with the flag
                    // false, so the packet path adds the request to Unsolved and the list path
                    // appends null.
                    if (eachRequest.objId == -1)
                    {
                        resultDelegate(
                            repId,
                            null,
                            eachRequest,
                            externalReader,
                            result,
                            false);
                        continue;
                    }

                    if (localCache != null && eachRequest.type == EnumDataType.enData)
                    {
                        // When the local cache reports a size of 0, no query is run; the flag is
                        // true so that the packet path writes an empty final segment.
                        long revSize = localCache.GetRevisionSize(eachRequest.objId);
                        if (revSize == 0)
                        {
                            resultDelegate(
                                repId,
                                null,
                                eachRequest,
                                externalReader,
                                result,
                                true);
                            continue;
                        }
                    }

                    parameters.RevisionId.Value = eachRequest.objId;
                    parameters.Segment.Value = (long)(eachRequest.segment);

                    // A new reader is opened for each request on the shared command and
                    // connection.
                    cmreader = mDataConn.ExecuteReader(connection, command);
                    try
                    {
                        resultDelegate(
                            repId,
                            cmreader,
                            eachRequest,
                            externalReader,
                            result,
                            false);
                    }
                    finally
                    {
                        // Closed after every request so that the next ExecuteReader on the same
                        // command can run.
                        cmreader.Close();
                    }
                }
            }
            finally
            {
                // cmreader here is the last reader opened, already closed in the loop, or null if
                // no query ran.
                command.Parameters.Clear();

                mDataConn.ReleaseCommand(connection, command);

                mDataConn.ReleaseReader(cmreader);

                mDataConn.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Builds the select of the five columns the handlers read by index and binds the revision
        /// and segment parameters into the caller's holder. It clears the command's parameters
        /// first so that only these two are attached.
        /// </summary>
        void ConfigureCommand(CmCommand command, ReaderDataParameters parameters)
        {
            char prefix = mDataConn.GetParametersNamePrefix();

            string paramRevisionId = prefix + "revision";
            string paramSegment = prefix + "segment";

            string query =
                string.Format(
                    @"SELECT d.iobjid, d.icompression, d.slast, d.itype, d.bdata " +
                    @"  FROM revisiondata d " +
                    @" WHERE d.fidobject = {0} " +
                    @"AND d.isegment = {1}",
                    paramRevisionId,
                    paramSegment);

            command.Parameters.Clear();

            parameters.RevisionId = command.CreateParameter();
            parameters.RevisionId.ParameterName = paramRevisionId;
            parameters.Segment = command.CreateParameter();
            parameters.Segment.ParameterName = paramSegment;

            command.Parameters.Add(parameters.RevisionId);
            command.Parameters.Add(parameters.Segment);

            command.CommandText = query;
        }


        class ReaderDataParameters
        {
            internal IDataParameter RevisionId;
            internal IDataParameter Segment;
        }

        /// <summary>
        /// Shared handler signature: the reader is null when ProcessData skipped the query, and
        /// result is the packet builder or list that the handler fills.
        /// </summary>
        private delegate void HandleDataDelegate<T>(
            RepId repId,
            CmDataReader cmreader,
            DataRequest request,
            IBlobStorageReader externalReader,
            T result,
            bool bSetEmptyIfFails);
    }
}

/*
 * Reads revision data rows for SQL Server, switching from per-request base behaviour to block
 * reads once a request list reaches the configured multi-field temporary-table size. For a block
 * read the requests are bulk-copied into a session-local temporary table and joined with
 * revisiondata in a single query. The joined rows are gathered into a DBBuffer keyed by revision
 * id, and then served in the caller's request order, either as an ObjectDataInfo list or written
 * into a DataPacketBuilder. Content of types the blob storage marks as external is read from that
 * storage rather than from the bdata column. Existence checks for revision data follow the same
 * IN-list or temporary-table pattern. In every method the temporary table is dropped before the
 * connection is released.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerObjectDataReader : ObjectDataReader
    {
        /// <summary>
        /// Creates a BulkCopier over the given data connection and passes only connConfig and
        /// dataConn on.
        /// </summary>
        internal SqlServerObjectDataReader(
            ConnectionConfig connConfig, DataConnection dataConn,
            IRepositoryQuery repositoryQuery,
            SqlDataQuery dataQuery
            ) : this(connConfig, dataConn, new BulkCopier(dataConn))
        {
        }

        protected SqlServerObjectDataReader(
            ConnectionConfig connConfig,
            DataConnection dataConn,
            BulkCopier copier
            ) : base(connConfig, dataConn)
        {
            mBulkCopier = copier;
        }

        /// <summary>
        /// Below the block threshold the base class handles the request. Otherwise one
        /// temporary-table query fills the buffer, and the result lists one entry per request, in
        /// order.
        /// </summary>
        public override IList<ObjectDataInfo> GetDataForObjects(RepId repId, IList<DataRequest> request)
        {
            if (!ReadRequestsInBlock(request.Count))
            {
                return base.GetDataForObjects(repId, request);
            }

            // The same blob reader decides, while buffering and while building results, which data
            // types are stored outside the database.
            IBlobStorageReader blobReader = BlobStorageFactory.GetReader(mDataConn, repId);

            DBBuffer buffer = GetDBBuffer(repId, request, blobReader);

            IList<ObjectDataInfo> res = BuildDataArray(
                repId, request, buffer, blobReader);

            return res;
        }

        public override void ReadDataForObjects(RepId repId, IList<DataRequest> request,
            DataPacketBuilder packetBuilder)
        {
            // Same threshold as GetDataForObjects; the block path writes into the packet instead
            // of returning a list.
            if (!ReadRequestsInBlock(request.Count))
            {
                base.ReadDataForObjects(repId, request, packetBuilder);
                return;
            }

            IBlobStorageReader blobReader = BlobStorageFactory.GetReader(mDataConn, repId);

            DBBuffer buffer = GetDBBuffer(repId, request, blobReader);

            WritePacket(repId, packetBuilder, request, buffer, blobReader);
        }

        /// <summary>
        /// Returns the ids among revIdsToCheck that have a segment-0 row in revisiondata, in the
        /// order the database returns them.
        /// </summary>
        public override List<long> GetRevisionIdsWithData(RepId repId, ICollection<long> revIdsToCheck)
        {
            // An empty input returns a new empty list without touching the database.
            if (revIdsToCheck.Count == 0)
            {
                return new List<long>(0);
            }

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(),
                    revIdsToCheck.Count))
                {
                    return GetRevisionIdsWithDataFromInClause(conn, repId, revIdsToCheck);
                }

                return GetRevisionIdsWithDataFromTmpTable(conn, repId, revIdsToCheck);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the (revision id, segment) pairs from the input that already exist in
        /// revisiondata. Small inputs go to the base class; larger ones are bulk-copied into a
        /// temporary table of pairs and matched in one join.
        /// </summary>
        public override HashSet<DataObjIdPlusSegment> GetExistingFileData(
            RepId repId,
            IList<long> revIds,
            IList<ulong> segments)
        {
            // The threshold is checked on the number of revision ids only.
            if (revIds.Count < mDataConn.Config.ConfigParams.GetMultiFieldTmpTableMinSize())
            {
                return base.GetExistingFileData(repId, revIds, segments);
            }

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // The inner finally drops the temporary table while the connection is still held;
                // the outer one releases the connection afterwards.
                string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();
                try
                {
                    SqlServerTmpTableBuilder.BuildExistingDataTmpTable(
                        conn, revIds, segments, tmpTableName, mDataConn, mBulkCopier);

                    return GetExistingFileDataFromTmpTable(conn, tmpTableName);
                }
                finally
                {
                    (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        List<long> GetRevisionIdsWithDataFromInClause(CmConnection conn, RepId repId, ICollection<long> revIdsToCheck)
        {
            // Only segment 0 is checked, so a revision counts as having data when its first
            // segment row exists.
            string query = string.Format(
                "SELECT fidobject FROM revisiondata WHERE fidobject IN ({0}) and isegment=0",
                InClauseBuilder.GetInClause(revIdsToCheck));

            return GetRevisionIdsWithDataFromQuery(conn, repId, query);
        }

        List<long> GetRevisionIdsWithDataFromTmpTable(CmConnection conn, RepId repId, ICollection<long> revIdsToCheck)
        {
            string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn, revIdsToCheck, tmpTableName, mDataConn, mBulkCopier);

                string query = string.Format(
                    "SELECT rd.fidobject " +
                    "  FROM revisiondata rd " +
                    "       INNER JOIN {0} tmpIds ON rd.fidobject = tmpIds.iobjid " +
                    " WHERE rd.isegment=0",
                    tmpTableName);

                return GetRevisionIdsWithDataFromQuery(conn, repId, query);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
            }
        }

        List<long> GetRevisionIdsWithDataFromQuery(CmConnection conn, RepId repId, string query)
        {
            List<long> ret = new List<long>();
            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            try
            {
                // Column 0 is fidobject, the revision id.
                while (reader.Read())
                    ret.Add(Convert.ToInt64(reader.Reader[0]));
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
            return ret;
        }

        private HashSet<DataObjIdPlusSegment> GetExistingFileDataFromTmpTable(
            CmConnection conn,
            string tmpTable)
        {
            HashSet<DataObjIdPlusSegment> ret = new HashSet<DataObjIdPlusSegment>();

            // Both the revision id and the segment must match a temporary-table row for a pair to
            // be returned.
            string query = "SELECT d.fidobject as fidobject, d.isegment as isegment " +
                "  FROM revisiondata d, " + tmpTable + " tmp " +
                " WHERE d.fidobject = tmp.fidobject" +
                " AND d.isegment = tmp.isegment";

            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (reader.Read())
                {
                    long revId = reader.GetIntId(0);
                    // Segments are read as signed ids and cast to ulong to match
                    // DataObjIdPlusSegment.
                    ulong segment = (ulong)reader.GetIntId(1);

                    ret.Add(new DataObjIdPlusSegment(revId, segment));
                }

                return ret;
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// For example, with a configured minimum of 10, nine requests use the base path and ten
        /// use the temporary-table path.
        /// </summary>
        bool ReadRequestsInBlock(int numRequests)
        {
            return numRequests >= mDataConn.Config.ConfigParams.GetMultiFieldTmpTableMinSize();
        }

        /// <summary>
        /// Requests with no buffered row are added to the packet's Unsolved list and skipped. The
        /// others are written in request order with their compression and last-segment flag.
        /// External content is read from blob storage by object id and segment.
        /// </summary>
        void WritePacket(RepId repId,
            DataPacketBuilder packetBuilder,
            IList<DataRequest> request,
            DBBuffer buffer,
            IBlobStorageReader blobReader)
        {
            foreach (DataRequest objRequest in request)
            {
                DataInfo info = buffer.GetData(objRequest);

                if (info == null)
                {
                    packetBuilder.Unsolved.Add(objRequest);
                    continue;
                }

                byte[] data;
                if (blobReader.IsExternalData(info.Type))
                {
                    data = blobReader.ReadBlob(objRequest.objId, (long)objRequest.segment);
                }
                else
                {
                    data = info.Data;
                }

                packetBuilder.GetWriter().WriteData(
                    objRequest.objId, info.Compression, objRequest.segment, info.bLast, data);
            }
        }

        /// <summary>
        /// The returned list matches request in length and order; a request with no buffered row
        /// gets a null entry at its position.
        /// </summary>
        private IList<ObjectDataInfo> BuildDataArray(RepId repId,
            IList<DataRequest> request,
            DBBuffer buffer,
            IBlobStorageReader externalBlobReader)
        {
            IList<ObjectDataInfo> ret = new List<ObjectDataInfo>();
            foreach (DataRequest objRequest in request)
            {
                DataInfo info = buffer.GetData(objRequest);

                if (info == null)
                {
                    ret.Add(null);
                    continue;
                }

                ObjectDataInfo data = new ObjectDataInfo();
                data.Id = info.Id;
                // The stored short compression code is cast directly to EnumCompressionType.
                data.CompressionType = (EnumCompressionType)info.Compression;
                data.bLastSegment = info.bLast;
                // The data type comes from the request, not from the row.
                data.DataType = objRequest.type;

                if (externalBlobReader.IsExternalData(info.Type))
                {
                    data.Data = externalBlobReader.ReadBlob(objRequest.objId, (long)objRequest.segment);
                }
                else
                {
                    data.Data = info.Data;
                }

                ret.Add(data);
            }

            return ret;
        }

        /// <summary>
        /// Builds, queries and drops the temporary table on one connection, because a local
        /// temporary table is only visible in its creating session.
        /// </summary>
        private DBBuffer GetDBBuffer(RepId repId, IList<DataRequest> requests, IBlobStorageReader blobReader)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();

                try
                {
                    SqlServerTmpTableBuilder.BuildDataRequestsTmpTable(
                        conn, requests, tmpTableName, mDataConn, mBulkCopier);

                    return BuildDBBuffer(conn, tmpTableName, blobReader);
                }
                finally
                {
                    (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        private DBBuffer BuildDBBuffer(CmConnection conn, string tmpTableName, IBlobStorageReader blobReader)
        {
            DBBuffer ret = new DBBuffer();

            string query = string.Format(READ_REQUESTS_TMP_TABLE_QUERY, tmpTableName);

            CmDataReader reader = mDataConn.ExecuteReader(conn,
                string.Format(query, tmpTableName));
            try
            {
                while (reader.Read())
                {
                    // SELECT d.fidobject as fidobject, d.itype as itype, d.isegment as isegment,
                    //        d.iobjid as iobjid, d.icompression as icompresion, d.slast as slast,
                    //        d.bdata as bdata 
                    //   FROM revisiondata d, ...

                    long revId = reader.GetIntId(0);

                    DataInfo info = new DataInfo();

                    // Column indexes follow the select list of READ_REQUESTS_TMP_TABLE_QUERY: 1
                    // itype, 2 isegment, 3 iobjid, 4 icompression, 5 slast, 6 bdata.
                    info.Type = (RevisionDataType)reader.Reader.GetInt16(1);
                    info.Segment = (ulong)reader.GetIntId(2);
                    info.Id = reader.GetIntId(3);
                    info.Compression = reader.Reader.GetInt16(4);
                    // Only the exact string "T" marks the last segment; any other value is false.
                    info.bLast = ((string)reader.Reader[5] == "T");

                    // For external types the bdata column is not read and Data stays null; the
                    // blob storage supplies the bytes later.
                    if (!blobReader.IsExternalData(info.Type))
                    {
                        info.Data = (Byte[])reader.Reader[6];
                    }

                    // Rows are grouped under fidobject, the revision id that requests look up by
                    // objId.
                    ret.AddData(revId, info);
                }
                return ret;
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
        }

        const string READ_REQUESTS_TMP_TABLE_QUERY =
            "SELECT d.fidobject as fidobject, d.itype as itype, d.isegment as isegment," +
            "        d.iobjid as iobjid, d.icompression as icompresion, d.slast as slast," +
            "        d.bdata as bdata " +
            "  FROM revisiondata d, {0} tmp " +
            " WHERE d.fidobject = tmp.fidobject" +
            "    AND d.isegment = tmp.isegment";

        protected BulkCopier mBulkCopier;

        /// <summary>
        /// Holds every fetched row per revision id. GetData scans that revision's rows and returns
        /// the first whose segment matches and whose type converts to the requested type; it
        /// returns null when no row matches.
        /// </summary>
        private class DBBuffer
        {
            internal DataInfo GetData(DataRequest request)
            {
                if (!mData.TryGetValue(request.objId, out List<DataInfo> values))
                    return null;

                foreach (DataInfo value in values)
                {
                    if (value.Segment == request.segment
                        && request.type == RevisionDataTypeConverter.GetEnumDataType(value.Type))
                    {
                        return value;
                    }
                }
                return null;
            }

            internal void AddData(long revId, DataInfo info)
            {
                if (!mData.TryGetValue(revId, out List<DataInfo> values))
                {
                    values = new List<DataInfo>();
                    mData.Add(revId, values);
                }

                values.Add(info);
            }

            Dictionary<long, List<DataInfo>> mData = new Dictionary<long, List<DataInfo>>();
        }

        /// <summary>
        /// One revisiondata row, with Data filled only for content kept in the database.
        /// </summary>
        private class DataInfo
        {
            internal RevisionDataType Type;
            internal ulong Segment;
            internal long Id;
            internal short Compression;
            internal bool bLast;
            internal Byte[] Data;
        }
    }
}

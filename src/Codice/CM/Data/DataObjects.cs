/*
 * Plain records for stored object data (bytes, compression, storage type, segment), a replication
 * source, a replication log entry and a request for one data segment.
 */
using System;

namespace Codice.CM.Data
{
    [Serializable] public class ObjectData : DataObjectBase
    {
        /// <summary>
        /// -1 marks a length that has not been set yet.
        /// </summary>
        public int DataLen = -1;
        public byte[] Data;
        public short CompressionType;
        public RevisionDataType DataType;
        public long FIdObject;
        public UInt64 Segment;
        public bool bLast = false;
    }

    public sealed class ReplicationSource : DataObjectBase
    {
        public string Server;
        public string Repository;
    }

    public sealed class ReplicationLog : DataObjectBase
    {
        public DateTime TimeStamp;
        public Codice.CM.Common.SEID Owner;
        public long FIdOwner;
        public long FidReplicationSource;
        public bool bPackage = false;
    }

    public class DataRequest
    {
        public long objId;
        public Codice.CM.Common.EnumDataType type;
        public UInt64 segment;
    }
}

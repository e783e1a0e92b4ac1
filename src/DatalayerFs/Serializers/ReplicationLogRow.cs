/*
 * Lays out the replication log record as a struct copied as raw memory to and from a memory-mapped
 * file. Pack=1 keeps the in-memory layout equal to StructSize; without it, the trailing bool would
 * be padded.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct ReplicationLogRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int OwnerId;
        public long Timestamp;
        public int ReplicationSourceId;
        public bool IsPackageReplication;

        /// <summary>
        /// 4 + 4 + 8 + 4 + 1 = 21 bytes per replication log record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + sizeof(int)                         // OwnerId
            + sizeof(long)                        // Timestamp
            + sizeof(int)                         // ReplicationSourceId
            + sizeof(bool)                        // IsPackageReplication
            ;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly ReplicationLogRow Empty = new ReplicationLogRow { Id = -1, OwnerId = -1, ReplicationSourceId = -1 };

        /// <summary>
        /// Only Id is compared, so any row whose leading id is -1 counts as empty, including one
        /// overwritten with -1 on delete.
        /// </summary>
        public static bool IsEmpty(ref ReplicationLogRow log)
        {
            return log.Id == Empty.Id;
        }
    }
}

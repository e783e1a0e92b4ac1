/*
 * Binary-serializes a ReplicationSyncStatus: a short header marks null or valid data, then come
 * the source info, the pending branches as a count and records, and finally the table of branch
 * owner SEIDs. One SerializedSyncObjectManager is created per call and shared by every step,
 * because each branch record stores its owner as a short id from that manager's cache, and the
 * table written at the end is that same cache. Reading follows the same order, then passes each
 * branch's owner through ResolveSyncBranchInfoSeid with the table read last.
 */
using System;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedReplicationSyncStatus : SerializationBase
    {
        protected SerializedReplicationSyncStatus(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedReplicationSyncStatus(ReplicationSyncStatus data)
        {
            mData = data;
        }

        public ReplicationSyncStatus Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStartTime = System.Environment.TickCount;

            // A null status is written as the header alone, with nothing after it.
            if (mData == null)
            {
                bw.WriteInt16(NULL_DATA);
                return;
            }

            bw.WriteInt16(VALID_DATA);

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            ReplicationSourceInfoSerializer.SerializeReplicationSourceInfo(bw, mData.Source);

            SerializePendingBranches(bw, serializator);

            // Has to follow SerializePendingBranches: the cache written here is the one the branch
            // records just used for their owner ids.
            serializator.WriteSeids(bw);

            mLog.InfoFormat("ReplicationSyncStatus[Br:{0}] serialized in {1} ms.",
                (mData.Branches == null) ? 0 : mData.Branches.Count,
                System.Environment.TickCount - iStartTime);
        }

        private void SerializePendingBranches(
            PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            // -1 marks a null list, while an empty list writes 0 and reads back as an empty list.
            if (mData.Branches == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Branches.Count);

            foreach (PendingBranch pendingBranch in mData.Branches)
                serializator.SerializedPendingBranch(pendingBranch, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStartTime = System.Environment.TickCount;

            // A null reader or a NULL_DATA header gives null data; any other header value is read
            // as valid.
            if (br == null || br.ReadInt16() == NULL_DATA)
            {
                mData = null;
                return;
            }

            mData = new ReplicationSyncStatus();

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            mData.Source = ReplicationSourceInfoSerializer.DeserializeReplicationSourceInfo(br);

            DeserializePendingBranches(br, serializator);

            SEID[] seids = serializator.ReadSeids(br);

            ResolveSeids(serializator, seids);

            mLog.InfoFormat("ReplicationSyncStatus[Br:{0}] deserialized in {1} ms.",
                (mData.Branches == null) ? 0 : mData.Branches.Count,
                System.Environment.TickCount - iStartTime);
        }

        private void DeserializePendingBranches(
            PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int iPendingBranchesCount = br.ReadInt32();

            // -1 leaves Branches null; any other negative count means corrupt input and throws.
            if (iPendingBranchesCount == -1)
                return;

            if (iPendingBranchesCount < 0)
                throw new System.IO.InvalidDataException(
                    string.Format("Invalid pending branches count: {0}", iPendingBranchesCount));

            mData.Branches = new System.Collections.Generic.List<PendingBranch>();

            for (int i = 0; i < iPendingBranchesCount; i++)
            {
                // Null pending branches, including ones whose Branch was null when written, come
                // back as null entries.
                mData.Branches.Add(serializator.DeserializePendingBranch(br));
            }
        }

        private void ResolveSeids(SerializedSyncObjectManager serializator, SEID[] seids)
        {
            if (mData.Branches != null)
            {
                foreach (PendingBranch pendingBranch in mData.Branches)
                {
                    // Null entries are skipped because they have no owner to resolve.
                    if (pendingBranch != null && pendingBranch.Branch != null)
                        serializator.ResolveSyncBranchInfoSeid(pendingBranch.Branch, seids);
                }
            }
        }

        /// <summary>
        /// The only two header values Serialize writes.
        /// </summary>
        private const short NULL_DATA = -1;
        private const short VALID_DATA = 0;

        private ReplicationSyncStatus mData;
    }
}

/*
 * Binary-serializes a SyncNewObjectsInfoRequest as a short null/valid header followed by two GUID
 * lists, known branches first and new branches second, each written as a count, -1 for null, and
 * its GUIDs. No SEID table is written because the request holds only GUIDs. Both constructors
 * clear mbSerializeOnSink, so a rebuilt instance matches one built from data.
 */
using System;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedSyncNewObjectsInfoRequest : SerializationBase
    {
        protected SerializedSyncNewObjectsInfoRequest(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            mbSerializeOnSink = false;
        }

        public SerializedSyncNewObjectsInfoRequest(SyncNewObjectsInfoRequest data)
        {
            mbSerializeOnSink = false;
            mData = data;
        }

        public SyncNewObjectsInfoRequest Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStartTime = System.Environment.TickCount;
            if (mData == null)
            {
                // Null data is written as the header alone, and Deserialize then sets mData to
                // null.
                bw.WriteInt16(NULL_DATA);
                return;
            }

            bw.WriteInt16(VALID_DATA);

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            // Order matters: Deserialize reads Branches first and NewBranches second.
            serializator.SerializedGuids(mData.Branches, bw);
            serializator.SerializedGuids(mData.NewBranches, bw);

            mLog.InfoFormat("SyncNewObjectsInfoRequest[Brs:{0} NewBrs:{1}] serialized in {2} ms.",
                (mData.Branches == null) ? 0 : mData.Branches.Count,
                (mData.NewBranches == null) ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - iStartTime);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStartTime = System.Environment.TickCount;

            // A null reader or the NULL_DATA header gives null data; any other header value is
            // read as valid.
            if (br == null || br.ReadInt16() == NULL_DATA)
            {
                mData = null;
                return;
            }

            mData = new SyncNewObjectsInfoRequest();

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            // Each list comes back null if it was null when written, not as an empty list.
            mData.Branches = serializator.DeserializeGuids(br);
            mData.NewBranches = serializator.DeserializeGuids(br);

            mLog.InfoFormat("SyncNewObjectsInfoRequest[Brs:{0} NewBrs:{1}] deserialized in {2} ms.",
                (mData.Branches == null) ? 0 : mData.Branches.Count,
                (mData.NewBranches == null) ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - iStartTime);
        }

        /// <summary>
        /// -1 and 0 are the only header values Serialize writes.
        /// </summary>
        const short NULL_DATA = -1;
        const short VALID_DATA = 0;

        SyncNewObjectsInfoRequest mData;
    }
}

/*
 * Binary-serializes a single GUID list by handing it to SerializedSyncObjectManager, which writes
 * a count, -1 for null, and then each GUID; reading restores the list or null. Both constructors
 * clear mbSerializeOnSink, so an instance rebuilt through the serialization constructor gets the
 * same setting as one built from data.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedGuids : SerializationBase
    {
        protected SerializedGuids(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            mbSerializeOnSink = false;
        }

        public SerializedGuids(List<Guid> data)
        {
            mbSerializeOnSink = false;
            mData = data;
        }

        public List<Guid> Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStartTime = System.Environment.TickCount;

            // A fresh manager is made for each call; only its GUID list methods are used here, so
            // nothing goes into its SEID cache.
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            serializator.SerializedGuids(mData, bw);

            mLog.InfoFormat("SerializedGuids[{0}] serialized in {1} ms.",
                (mData == null) ? 0 : mData.Count, System.Environment.TickCount - iStartTime);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStartTime = System.Environment.TickCount;

            // A null reader returns early, leaving mData unchanged and skipping the timing log.
            if (br == null)
                return;

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            mData = serializator.DeserializeGuids(br);

            mLog.InfoFormat("SerializedGuids[{0}] deserialized in {1} ms.",
                (mData == null) ? 0 : mData.Count, System.Environment.TickCount - iStartTime);
        }

        List<Guid> mData;
    }
}

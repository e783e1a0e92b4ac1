/*
 * Serializes a list of BranchCandidates as an Int32 count followed by each candidate written by
 * SerializedSyncObjectManager, and reads it back the same way. A null list is written as count -1
 * and read back as null, so null and empty lists stay distinct across a round trip. Both paths log
 * how long they took.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable()]
    public class SerializedBranchesCandidates : SerializationBase
    {
        public IList<BranchCandidates> Data { get { return mData; } }

        protected SerializedBranchesCandidates(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            // Both constructors clear mbSerializeOnSink, so the flag is false whichever way the
            // object is created.
            this.mbSerializeOnSink = false;
        }

        public SerializedBranchesCandidates(IList<BranchCandidates> data)
        {
            this.mbSerializeOnSink = false;
            this.mData = data;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int tick = System.Environment.TickCount;

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            SerializeBranchesCandidates(bw, serializator);

            mLog.InfoFormat(
                "BranchCandidates[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - tick);
        }

        private void SerializeBranchesCandidates(
            PlasticBinaryWriter bw,
            SerializedSyncObjectManager serializator)
        {
            if (mData == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Count);
            foreach (BranchCandidates candidate in mData)
                serializator.SerializedBranchCandidate(candidate, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int tick = System.Environment.TickCount;

            // A null reader leaves mData as it was.
            if (br == null)
                return;

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            DeserializeBranchesCandidates(br, serializator);

            mLog.InfoFormat(
                "BranchCandidates[{0}] deserialized in {1} ms.",
                mData == null ? 0 : mData.Count, System.Environment.TickCount - tick);
        }

        private void DeserializeBranchesCandidates(
            PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int branchesCount = br.ReadInt32();

            // -1 is the serializer's null marker and leaves mData null; any other negative count
            // is treated as corrupt data.
            if (branchesCount == -1)
                return;

            if (branchesCount < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid BranchCandidates count: " + branchesCount);

            mData = new List<BranchCandidates>();
            // Candidates are read one by one in the order written, and the stream must supply
            // exactly branchesCount of them.
            for (int crrIdx = 0; crrIdx < branchesCount; crrIdx++)
                mData.Add(serializator.DeserializeBranchCandidates(br));
        }

        IList<BranchCandidates> mData;
    }
}

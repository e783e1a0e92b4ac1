/*
 * Binary-serializes a SyncNewObjectsInfoResponse: a short null/valid header, the known branches
 * and the new branches each as a count, -1 for null, followed by records, and last the table of
 * owner SEIDs. A single SerializedSyncObjectManager per call lets every branch record in both
 * lists share one owner cache, which is written once at the end instead of beside each record.
 * Reading follows the same order and then resolves the owner of every branch in both lists against
 * that table.
 */
using System;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedSyncNewObjectsInfoResponse : SerializationBase
    {
        protected SerializedSyncNewObjectsInfoResponse(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedSyncNewObjectsInfoResponse(SyncNewObjectsInfoResponse data)
        {
            mData = data;
        }

        public SyncNewObjectsInfoResponse Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int iStartTime = System.Environment.TickCount;

            // A null response writes only the NULL_DATA header.
            if (mData == null)
            {
                bw.WriteInt16(NULL_DATA);
                return;
            }

            bw.WriteInt16(VALID_DATA);

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            // Branches go before NewBranches and the SEID table goes last, matching the order
            // Deserialize reads them in.
            SerializeBranches(bw, serializator);
            SerializeNewBranches(bw, serializator);

            // The cache now holds the owner ids of branches from both lists, because both helpers
            // shared this manager.
            serializator.WriteSeids(bw);

            mLog.InfoFormat("SyncNewObjectsInfoResponse[Br:{0} NewBrs:{1}] serialized in {2} ms.",
                (mData.Branches == null) ? 0 : mData.Branches.Count,
                (mData.NewBranches == null) ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - iStartTime);
        }

        private void SerializeBranches(
            PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            if (mData.Branches == null)
            {
                // -1 marks a null list, distinct from 0 for an empty one.
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Branches.Count);

            // A null entry is written as the null-object GUID alone.
            foreach (SyncBranchInfo brInfo in mData.Branches)
                serializator.SerializedSyncBranchInfo(brInfo, bw);
        }

        private void SerializeNewBranches(
            PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            if (mData.NewBranches == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.NewBranches.Count);

            // A NewSyncBranchInfo whose Branch is null is written the same as a null entry, so it
            // reads back as null.
            foreach (NewSyncBranchInfo brInfo in mData.NewBranches)
                serializator.SerializedNewSyncBranchInfo(brInfo, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStartTime = System.Environment.TickCount;

            // A null reader or a NULL_DATA header gives null; any other header value is treated as
            // valid.
            if (br == null || br.ReadInt16() == NULL_DATA)
            {
                mData = null;
                return;
            }

            mData = new SyncNewObjectsInfoResponse();

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            DeserializeBranches(br, serializator);
            DeserializeNewBranches(br, serializator);

            // The table is read only after both lists, because it was written after them.
            SEID[] seids = serializator.ReadSeids(br);

            ResolveSeids(serializator, seids);

            mLog.InfoFormat("SyncNewObjectsInfoResponse[Br:{0} NewBrs:{1}] deserialized in {2} ms.",
                (mData.Branches == null) ? 0 : mData.Branches.Count,
                (mData.NewBranches == null) ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - iStartTime);
        }

        private void DeserializeBranches(
            PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int iBranchesCount = br.ReadInt32();

            // -1 leaves Branches null; other negative counts mean corrupt input and throw
            // InvalidDataException.
            if (iBranchesCount == -1)
                return;

            if (iBranchesCount < 0)
                throw new System.IO.InvalidDataException(
                    string.Format("Invalid branches count: {0}", iBranchesCount));

            mData.Branches = new System.Collections.Generic.List<SyncBranchInfo>();

            for (int i = 0; i < iBranchesCount; i++)
            {
                // Entries written with the null marker come back as null.
                mData.Branches.Add(serializator.DeserializeSyncBranchInfo(br));
            }
        }

        private void DeserializeNewBranches(
            PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int iNewBranchesCount = br.ReadInt32();

            // Same rule as for Branches: -1 keeps NewBranches null and other negatives throw.
            if (iNewBranchesCount == -1)
                return;

            if (iNewBranchesCount < 0)
                throw new System.IO.InvalidDataException(
                    string.Format("Invalid new branches count: {0}", iNewBranchesCount));

            mData.NewBranches = new System.Collections.Generic.List<NewSyncBranchInfo>();

            for (int i = 0; i < iNewBranchesCount; i++)
            {
                mData.NewBranches.Add(serializator.DeserializeNewSyncBranchInfo(br));
            }
        }

        private void ResolveSeids(
            SerializedSyncObjectManager serializator, SEID[] seids)
        {
            if (mData.Branches != null)
            {
                foreach (SyncBranchInfo brInfo in mData.Branches)
                {
                    // Null entries are skipped because they have no owner to resolve.
                    if (brInfo != null)
                        serializator.ResolveSyncBranchInfoSeid(brInfo, seids);
                }
            }

            if (mData.NewBranches != null)
            {
                foreach (NewSyncBranchInfo brInfo in mData.NewBranches)
                {
                    // New entries need both the wrapper and its Branch before their owner can be
                    // resolved.
                    if (brInfo != null && brInfo.Branch != null)
                        serializator.ResolveSyncBranchInfoSeid(brInfo.Branch, seids);
                }
            }
        }

        /// <summary>
        /// Header values: -1 for null data, 0 for valid data.
        /// </summary>
        const short NULL_DATA = -1;
        const short VALID_DATA = 0;

        SyncNewObjectsInfoResponse mData;
    }
}

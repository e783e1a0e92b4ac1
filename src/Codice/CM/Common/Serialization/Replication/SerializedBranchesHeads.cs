/*
 * Binary-serializes a list of branch heads, each a branch GUID and a changeset GUID, as a count
 * followed by one record per head through a SerializedSyncObjectManager. A count of -1 stands for
 * a null list, and any other negative count is rejected when reading. No SEID table follows the
 * records, because heads carry no owner. Both directions log the element count and the elapsed
 * milliseconds.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable]
    public class SerializedBranchesHeads : SerializationBase
    {
        protected SerializedBranchesHeads(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedBranchesHeads(IList<BranchHead> data)
        {
            mData = data;
        }

        public IList<BranchHead> Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // TickCount is in milliseconds, so the difference logged below is the elapsed time.
            int iStartTime = System.Environment.TickCount;

            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

            SerializeBranchesHeads(bw, serializator);

            mLog.InfoFormat("BranchesHeads[{0}] serialized in {1} ms.",
                (mData == null) ? 0 : mData.Count, System.Environment.TickCount - iStartTime);
        }

        private void SerializeBranchesHeads(
            PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            // Writing -1 for a null list lets the reader return null instead of an empty list.
            if (mData == null)
            {
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Count);

            foreach (BranchHead brHead in mData)
                serializator.SerializedBranchHead(brHead, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int iStartTime = System.Environment.TickCount;

            try
            {
                // A null reader leaves mData as it was, though the finally block still logs.
                if (br == null)
                    return;

                SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();

                DeserializeBranchesHeads(br, serializator);
            }
            catch (Exception e)
            {
                // The message and stack trace are logged and the exception is rethrown with throw;
                // so callers keep the original stack, while the finally block still logs the
                // timing.
                mLog.ErrorFormat("Error deserializing SerializedBranchesHeads. {0}", e.Message);
                mLog.Debug(e.StackTrace);
                throw;
            }
            finally
            {
                mLog.InfoFormat("BranchesHeads[{0}] deserialized in {1} ms.",
                    (mData == null) ? 0 : mData.Count, System.Environment.TickCount - iStartTime);
            }
        }

        private void DeserializeBranchesHeads(
            PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int iBranchesCount = br.ReadInt32();
            mLog.DebugFormat("DeserializeBranchesHeads. Count = {0}", iBranchesCount);

            // COUNT_FOR_NULL_LIST is -1, the same value SerializeBranchesHeads writes for a null
            // list.
            if (iBranchesCount == SerializedSyncObjectManager.COUNT_FOR_NULL_LIST)
                return;

            if (iBranchesCount < 0)
                throw new System.IO.InvalidDataException(
                    string.Format("Invalid branches heads count: {0}", iBranchesCount));

            mData = new List<BranchHead>();

            for (int i = 0; i < iBranchesCount; i++)
            {
                // A head written as null comes back as a null entry, since DeserializeBranchHead
                // returns null on the null marker.
                mData.Add(serializator.DeserializeBranchHead(br));
            }
        }

        private IList<BranchHead> mData;
    }
}

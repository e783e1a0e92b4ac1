/*
 * Carries a list of RevisionInfo objects through SerializationBase's byte payload. Serialize
 * writes the count, then each revision through a SerializedObjectManager that records the SEIDs it
 * meets in a shared hashtable, then that SEID table. Deserialize reads the sections in the same
 * order. Only after the SEID array has been read does it resolve each revision's Owner, because
 * that table follows all revisions in the stream.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class RevisionInfoArray : SerializationBase
    {
        IList mData;

        protected RevisionInfoArray(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public RevisionInfoArray(IList data)
        {
            mData = data;
        }

        public IList Data
        {
            get { return mData; }
        }

        /// <summary>
        /// Turns off sink mode so that GetObjectData writes the real bytes instead of a null
        /// payload.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null list and an empty list both become a single zero count with no SEID table
            // after it; reading that back gives an empty ArrayList, not null.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            int ini = Environment.TickCount;

            bw.WriteInt32(Data.Count);

            Hashtable seids = new Hashtable();
            SerializedObjectManager objectManager = new SerializedObjectManager(seids, true, true);
            SerializationHelper helper = new SerializationHelper();

            // Each item is cast to RevisionInfo, so a list holding any other element type throws
            // InvalidCastException here.
            foreach (RevisionInfo revInfo in Data)
                objectManager.SerializeRevisionInfo(revInfo, bw);

            helper.SerializeSEIDHashtable(seids, bw);

            mLog.InfoFormat("RevisionInfoArray[{0}] serialized in {1} ms.",
                mData.Count, Environment.TickCount - ini);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader arrives when the payload was stored as null in sink mode; the result
            // is an empty list.
            if (br == null)
            {
                mData = new ArrayList();
                return;
            }

            int ini = Environment.TickCount;

            int count = br.ReadInt32();

            // A negative count can only come from corrupt or foreign data, so it is rejected
            // before any allocation or read loop.
            if (count < 0)
                throw new SerializationException(
                    string.Format("Invalid RevisionInfoArray count: {0}", count));

            mData = new ArrayList();

            if (count == 0)
                return;

            SerializedObjectManager objectManager = new SerializedObjectManager(null, true, true);
            SerializationHelper helper = new SerializationHelper();

            for (int i = 0; i < count; i++)
                mData.Add(objectManager.DeserializeRevisionInfo(br));

            SEID[] seids = helper.DeserializeSEIDArray(br);

            // This second pass is needed because the SEID array is only available once every
            // revision has been read; null entries are skipped.
            foreach (RevisionInfo revInfo in mData)
            {
                if (revInfo != null)
                    revInfo.Owner = helper.ResolveSEIDField(revInfo.Owner, seids);
            }

            mLog.InfoFormat("RevisionInfoArray[{0}] deserialized in {1} ms.",
                mData.Count, Environment.TickCount - ini);
        }
    }
}

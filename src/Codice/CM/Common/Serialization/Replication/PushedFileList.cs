/*
 * Carries pushed-file pairs, each a destination revision id and a source revision info, through
 * binary serialization. Revision infos are written through a SerializedObjectManager that fills a
 * SEID table, and that table is written after all entries. On reading, every entry is read first,
 * then the table, and only then is each Owner resolved against it.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;

using Codice.Utils;

using Codice.CM.Common.Replication;


namespace Codice.CM.Common.Serialization.Replication
{
    [Serializable()]
    public class PushedFileList : SerializationBase
    {
        public IList<PushedFile> Data { get { return mData; } }

        protected PushedFileList(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {}

        public PushedFileList(IList<PushedFile> data)
        {
            mData = data;
        }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null and empty lists both write a lone 0 count with no SEID table, which Deserialize
            // reads back as an empty list.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            // TickCount is used only to log how many milliseconds serialization took.
            int tick = System.Environment.TickCount;

            bw.WriteInt32(this.Data.Count);

            Hashtable seidhashtable = new Hashtable();
            SerializedObjectManager serializator = new SerializedObjectManager(
                                                      seidhashtable, true, true);
            SerializationHelper mSerializationHelper = 
                new SerializationHelper();

            // Each entry is laid out as an Int64 DstRevId followed by the serialized revision
            // info.
            foreach (PushedFile data in this.Data)
            {
                bw.WriteInt64(data.DstRevId);
                serializator.SerializeRevisionInfo(
                    data.SrcRevInfo, bw);
            }

            mSerializationHelper.SerializeSEIDHashtable(
                                              seidhashtable, bw);

            mLog.InfoFormat(
                "PushedFileRevisionInfoArray[{0}] serialized in {1} ms.",
                mData.Count, System.Environment.TickCount - tick);
        }

        /// <summary>
        /// A null reader yields an empty list. Negative counts are rejected, and a count of 0
        /// returns before any SEID table, matching the serializer's early exit.
        /// </summary>
        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = new List<PushedFile>();
                return;
            }

            int tick = System.Environment.TickCount;

            int count = br.ReadInt32();
            if (count < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid PushedFile count: " + count);

            mData = new List<PushedFile>();

            if (count == 0)
                return;

            SerializedObjectManager serializator = new SerializedObjectManager(
                                                      null, true, true);
            SerializationHelper mSerializationHelper = 
                new SerializationHelper();

            for (int i = 0; i < count; i++)
            {
                PushedFile data = new PushedFile();
                data.DstRevId = br.ReadInt64();
                data.SrcRevInfo = serializator.DeserializeRevisionInfo(
                    br);
                mData.Add(data);
            }

            // The SEID table sits after all entries, so owners can only be resolved in a second
            // pass over the list.
            SEID[] seids = mSerializationHelper.DeserializeSEIDArray(
                                                          br);

            foreach (PushedFile data in mData)
            {
                if (data == null)
                    continue;

                data.SrcRevInfo.Owner = mSerializationHelper.
                    ResolveSEIDField(
                        data.SrcRevInfo.Owner, seids);
            }

            mLog.InfoFormat(
                "PushedFileRevisionInfoArray[{0}] deserialized in {1} ms.",
                mData.Count, System.Environment.TickCount - tick);
        }

        IList<PushedFile> mData;
    }
}

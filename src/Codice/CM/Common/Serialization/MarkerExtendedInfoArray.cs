/*
 * Writes and reads a list of labels, each followed by its branch id and name. One serialized
 * object manager handles the label fields and a serialization helper handles the SEID table that
 * closes the stream. Reading mirrors writing field by field and fixes each label's owner against
 * that table in a second pass.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// A label query result. Wire format: Int32 count, then each label followed by the id and
    /// name of its branch, then the SEID table built while writing them.
    /// </summary>
    [Serializable]
    public class MarkerExtendedInfoArray : SerializationBase
    {
        IList mData;

        protected MarkerExtendedInfoArray(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public MarkerExtendedInfoArray(IList data)
        {
            mData = data;
        }

        public IList Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null and empty lists both go out as a lone 0 with no SEID table, and both come back
            // as an empty list.
            if (mData == null || mData.Count == 0)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(mData.Count);

            Hashtable seids = new Hashtable();
            SerializedObjectManager objectManager = new SerializedObjectManager(seids, true, true);

            foreach (MarkerExtendedInfo markerInfo in mData)
            {
                objectManager.SerializeMarkerInfo(markerInfo, bw);
                // The branch id and name must stay in this order, Int64 then string, because
                // Deserialize reads them right after each label's fields.
                bw.WriteInt64(markerInfo.BranchId);
                bw.WriteString(markerInfo.BranchName);
            }

            new SerializationHelper().SerializeSEIDHashtable(seids, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            mData = new ArrayList();

            if (br == null)
                return;

            int count = br.ReadInt32();

            // Serialize never writes a negative count, so a negative value means the stream is not
            // in this format. It fails here, before anything is read into the list.
            if (count < 0)
                throw new SerializationException(
                    string.Format("Invalid MarkerExtendedInfoArray count: {0}", count));

            if (count == 0)
                return;

            SerializedObjectManager objectManager = new SerializedObjectManager(null, true, true);
            SerializationHelper helper = new SerializationHelper();

            for (int i = 0; i < count; i++)
            {
                MarkerExtendedInfo markerInfo = new MarkerExtendedInfo();
                objectManager.DeserializeMarkerInfoFields(markerInfo, br);
                markerInfo.BranchId = br.ReadInt64();
                markerInfo.BranchName = br.ReadString();
                mData.Add(markerInfo);
            }

            SEID[] seids = helper.DeserializeSEIDArray(br);

            foreach (MarkerExtendedInfo markerInfo in mData)
                markerInfo.Owner = helper.ResolveSEIDField(markerInfo.Owner, seids);
        }
    }
}

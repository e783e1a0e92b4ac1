/*
 * Reads and writes an array of PendingMergeLink in binary form. For each link, Serialize writes
 * the merge type as a byte, the base and source changeset ids as Int64, and a revision-merge
 * count. Each revision merge follows as item Int64, source revision Int64 and type Int16.
 * Deserialize reads the same fields in the same order. Null data is written as a zero count and
 * read back as an empty array, so null does not survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedPendingMergeLinks : SerializationBase
    {
        protected SerializedPendingMergeLinks(
            SerializationInfo info, StreamingContext context) : 
            base(info, context)
        { }

        public SerializedPendingMergeLinks(PendingMergeLink[] data)
        {
            mData = data;
        }

        public PendingMergeLink[] Data
        {
            get { return mData; }
        }

        /// <summary>
        /// Turns off the inherited mbSerializeOnSink flag for this instance.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(Data.Length);
            foreach (PendingMergeLink link in Data)
            {
                Write(link, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader yields an empty array rather than null, so Data is non-null after any
            // call.
            if (br == null)
            {
                mData = new PendingMergeLink[0];
                return;
            }

            int linksSize = br.ReadInt32();

            List<PendingMergeLink> links = new List<PendingMergeLink>();

            for (int i = 0; i < linksSize; i++)
            {
                links.Add(Read(br));
            }

            mData = links.ToArray();
        }

        void Write(PendingMergeLink link, PlasticBinaryWriter bw)
        {
            // The field order here must match Read exactly; the stream carries no field tags.
            bw.WriteByte((byte)link.MergeType);
            bw.WriteInt64(link.BaseChangesetId);
            bw.WriteInt64(link.SourceChangesetId);

            // Links without revision merges get a count of 0, which Read maps to the constructor
            // that takes no merges array.
            if (!link.HasRevisionMerges)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(link.RevisionMerges.Length);
            foreach (MergeChange revMerge in link.RevisionMerges)
            {
                Write(revMerge, bw);
            }
        }

        void Write(MergeChange revMerge, PlasticBinaryWriter bw)
        {
            // Item is widened to Int64 and Type is narrowed to Int16; ReadRevisionMerge reads them
            // back with the same widths.
            bw.WriteInt64((long)revMerge.Item);
            bw.WriteInt64(revMerge.SourceRevisionId);
            bw.WriteInt16((short)revMerge.Type);
        }

        PendingMergeLink Read(PlasticBinaryReader br)
        {
            MergeType type = (MergeType)br.ReadByte();
            long baseChangesetId = br.ReadInt64();
            long sourceChangesetId = br.ReadInt64();
            int revisionMergesLenght = br.ReadInt32();

            // A zero count selects the three-argument constructor, so a link written with an empty
            // RevisionMerges array reads back without one.
            if (revisionMergesLenght == 0)
            {
                return new PendingMergeLink(baseChangesetId, sourceChangesetId, type);
            }

            List<MergeChange> revMerges = new List<MergeChange>();
            for (int i = 0; i < revisionMergesLenght; i++)
            {
                revMerges.Add(ReadRevisionMerge(br));
            }

            return new PendingMergeLink(baseChangesetId, sourceChangesetId, type, revMerges.ToArray());
        }

        MergeChange ReadRevisionMerge(PlasticBinaryReader br)
        {
            long itemId = br.ReadInt64();
            long srcRevId = br.ReadInt64();
            MergeChangeType type = (MergeChangeType)br.ReadInt16();
            return new MergeChange(itemId, srcRevId, type);
        }

        PendingMergeLink[] mData;
    }
}

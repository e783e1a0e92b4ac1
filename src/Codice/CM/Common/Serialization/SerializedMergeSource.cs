/*
 * Writes a MergeSource to SerializationBase's byte stream and reads it back. The layout is four
 * Int64 ids, the merge options as a UInt32, the repository info, then three optional parts, each
 * preceded by a Boolean presence flag. Deserialize must read in exactly this order: for each part
 * that is present it builds an empty holder object, which then fills itself from the stream.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedMergeSource : SerializationBase
    {
        MergeSource mData;

        protected SerializedMergeSource(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SerializedMergeSource(MergeSource data)
        {
            mData = data;
        }

        public MergeSource Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null MergeSource cannot be written. In sink mode GetObjectData skips Serialize
            // entirely, and the receiving side's Deserialize(null) yields null Data.
            if (mData == null)
                throw new NotImplementedException("Serializing a null MergeSource is not allowed");

            bw.WriteInt64(mData.ancestorCsetId);
            bw.WriteInt64(mData.srcCsetId);
            bw.WriteInt64(mData.dstCsetId);
            bw.WriteInt64(mData.dstBrId);
            bw.WriteUInt32((uint)mData.mergeOptions);

            SerializedObjectManager.SerializeClientSideRepositoryInfo(mData.repInfo, bw);

            // A true flag means the part follows. With false, nothing is written for the part and
            // the reader leaves the field unset.
            bw.WriteBool(mData.pendingMergeLinks != null);
            if (mData.pendingMergeLinks != null)
                mData.pendingMergeLinks.Serialize(bw);

            bw.WriteBool(mData.PreviousSolvedConflicts != null);
            if (mData.PreviousSolvedConflicts != null)
                mData.PreviousSolvedConflicts.Serialize(bw);

            bw.WriteBool(mData.wkChanges != null);
            if (mData.wkChanges != null)
                mData.wkChanges.Serialize(bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            if (br == null)
            {
                mData = null;
                return;
            }

            mData = new MergeSource();
            mData.ancestorCsetId = br.ReadInt64();
            mData.srcCsetId = br.ReadInt64();
            mData.dstCsetId = br.ReadInt64();
            mData.dstBrId = br.ReadInt64();
            mData.mergeOptions = (MergeOptions)br.ReadUInt32();

            mData.repInfo = SerializedObjectManager.DeserializeClientSideRepositoryInfo(br);

            if (br.ReadBoolean())
            {
                // The holder starts with no links, and its Deserialize reads the part from the
                // current stream position.
                SerializedPendingMergeLinks pendingMergeLinks =
                    new SerializedPendingMergeLinks((PendingMergeLink[])null);
                pendingMergeLinks.Deserialize(br);
                mData.pendingMergeLinks = pendingMergeLinks;
            }

            if (br.ReadBoolean())
            {
                MergeConflictArray solvedConflicts = new MergeConflictArray();
                solvedConflicts.Deserialize(br);
                mData.PreviousSolvedConflicts = solvedConflicts;
            }

            // With a false flag the method returns here and wkChanges stays unset.
            if (!br.ReadBoolean())
                return;

            SerializedTreeChangedNode wkChanges =
                new SerializedTreeChangedNode(RepId.Invalid, (ChangedNode)null, false);
            wkChanges.Deserialize(br);
            mData.wkChanges = wkChanges;
        }
    }
}

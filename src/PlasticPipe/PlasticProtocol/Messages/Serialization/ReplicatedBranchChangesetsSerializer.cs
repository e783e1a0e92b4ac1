/*
 * Encodes a ReplicatedBranchChangesets as three fields in a fixed order: the changesets on the
 * branch, the merge links, then the parent changeset. Deserialize decodes them in that same order.
 * Both arrays carry a signed Int32 count prefix in which COUNT_FOR_NULL_LIST marks a null array,
 * so null and empty arrays stay distinct on the wire. Each changeset is handed to
 * ReplicatedChangesetInfoSerializer. Merge links are written inline as two Int64 ids.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedBranchChangesetsSerializer
    {
        /// <summary>
        /// Written in place of a length when an array is null. A real length is zero or more, so it
        /// can't be mistaken for this value.
        /// </summary>
        internal const int COUNT_FOR_NULL_LIST = -1;

        public static void Serialize(PlasticBinaryWriter writer, ReplicatedBranchChangesets replBrCsets)
        {
            // Deserialize reads these three fields in this exact order. Changing the order on
            // either side shifts every later read in the stream.
            SerializeReplicatedChangesetInfoArray(writer, replBrCsets.ChangesetsOnBranch);
            SerializeMergeLinkArray(writer, replBrCsets.MergeLinks);
            ReplicatedChangesetInfoSerializer.Serialize(
                writer, replBrCsets.ParentChangeset);
        }

        public static ReplicatedBranchChangesets Deserialize(PlasticBinaryReader reader)
        {
            ReplicatedBranchChangesets result = new ReplicatedBranchChangesets();
        
            result.ChangesetsOnBranch = DeserializeReplicatedChangesetInfoArray(reader);
            result.MergeLinks = DeserializeMergeLinkArray(reader);
            result.ParentChangeset = ReplicatedChangesetInfoSerializer.Deserialize(reader);

            return result;
        }

        static void SerializeReplicatedChangesetInfoArray(
            PlasticBinaryWriter writer, ReplicatedChangesetInfo[] data)
        {
            // Example: null writes only -1. An array of two writes 2 followed by two changeset
            // records. An empty array writes 0 and nothing more.
            if (data == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(data.Length);

            foreach (ReplicatedChangesetInfo item in data)
                ReplicatedChangesetInfoSerializer.Serialize(writer, item);
        }

        static ReplicatedChangesetInfo[] DeserializeReplicatedChangesetInfoArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            // Only the exact sentinel yields null. A count of 0 skips the loop and returns an
            // empty array.
            if (count == COUNT_FOR_NULL_LIST)
                return null;

            List<ReplicatedChangesetInfo> result = new List<ReplicatedChangesetInfo>();

            for (int i = 0; i < count; i++)
                result.Add(ReplicatedChangesetInfoSerializer.Deserialize(reader));

            return result.ToArray();
        }

        static void SerializeMergeLinkArray(PlasticBinaryWriter writer, MergeLink[] data)
        {
            if (data == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(data.Length);

            foreach (MergeLink item in data)
                SerializeMergeLink(writer, item);
        }

        static MergeLink[] DeserializeMergeLinkArray(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == COUNT_FOR_NULL_LIST)
                return null;

            List<MergeLink> result = new List<MergeLink>();

            for (int i = 0; i < count; i++)
                result.Add(DeserializeMergeLink(reader));

            return result.ToArray();
        }

        /// <summary>
        /// Each link takes two Int64 values, source then destination changeset id, with no null
        /// marker or length of its own.
        /// </summary>
        static void SerializeMergeLink(PlasticBinaryWriter writer, MergeLink mergeLink)
        {
            writer.WriteInt64(mergeLink.SrcCsetId);
            writer.WriteInt64(mergeLink.DstCsetId);
        }

        static MergeLink DeserializeMergeLink(PlasticBinaryReader reader)
        {
            MergeLink result = new MergeLink();

            result.SrcCsetId = reader.ReadInt64();
            result.DstCsetId = reader.ReadInt64();

            return result;
        }
    }
}

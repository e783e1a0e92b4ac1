/*
 * Requests information for a list of revisions in one repository, under version one. The ids are
 * written as a 32-bit count followed by one 64-bit value each, so an empty list sends only a zero
 * count.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRevisionsInfoMessage : INetworkMessage
    {
        public byte Version = 1;

        public RepId RepId;
        public List<long> RevisionIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt32(RevisionIds.Count);
            foreach (long revId in RevisionIds)
            {
                writer.WriteInt64(revId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int elemCount = reader.ReadInt32();
            // A negative count marks corrupt input and raises InvalidDataException, while a count
            // of zero yields an empty, non-null list.
            if (elemCount < 0)
                throw new InvalidDataException(
                    "Invalid revision count: " + elemCount);

            RevisionIds = new List<long>();
            for (int i = 0; i < elemCount; ++i)
            {
                RevisionIds.Add(reader.ReadInt64());
            }
        }
    }
}

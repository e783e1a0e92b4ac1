/*
 * Asks for changeset information by GUID. After the version byte and the repository id, it writes
 * a 32-bit count and then each GUID in list order, and Deserialize builds a new List<Guid> of that
 * count.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetsInfoByGuidMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public IList<Guid> GUIDS;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // GUIDS must be non-null here. For two GUIDs the stream holds the count 2 followed by
            // both GUIDs, and a count of 0 reads back as an empty list.
            writer.WriteInt32(GUIDS.Count);
            for (int i = 0; i < GUIDS.Count; ++i)
            {
                SerializedObjectManager.SerializeGUID(GUIDS[i], writer);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int count = reader.ReadInt32();
            GUIDS = new List<Guid>();
            for (int i = 0; i < count; ++i)
            {
                GUIDS.Add(SerializedObjectManager.DeserializeGUID(reader));
            }
        }
    }
}

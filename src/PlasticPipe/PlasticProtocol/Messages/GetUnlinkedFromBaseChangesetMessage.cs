/*
 * Sends two lists of changeset ids for one repository. After the version byte and the repository
 * id, each list is written as a 32-bit count followed by its 64-bit values, with the base
 * changesets first and the heads second.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetUnlinkedFromBaseChangesetMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public IList<long> BaseCsets;
        public IList<long> Heads;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Both lists must be non-null. For BaseCsets [5, 7] and Heads [9], the stream carries
            // 2, 5, 7 and then 1, 9.
            writer.WriteInt32(BaseCsets.Count);
            for (int i = 0; i < BaseCsets.Count; ++i)
            {
                writer.WriteInt64(BaseCsets[i]);
            }

            writer.WriteInt32(Heads.Count);
            for (int i = 0; i < Heads.Count; ++i)
            {
                writer.WriteInt64(Heads[i]);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The same count variable is reused for the second list, and each list is built fresh,
            // so a count of 0 yields an empty list rather than null.
            int count = reader.ReadInt32();
            BaseCsets = new List<long>();
            for (int i = 0; i < count; ++i)
            {
                BaseCsets.Add(reader.ReadInt64());
            }

            count = reader.ReadInt32();
            Heads = new List<long>();
            for (int i = 0; i < count; ++i)
            {
                Heads.Add(reader.ReadInt64());
            }
        }
    }
}

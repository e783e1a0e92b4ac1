/*
 * Asks for one changeset to be deleted. The message is a version byte, the repository id and the
 * changeset id as a signed 64-bit value, and Deserialize reads them back in the exact order
 * Serialize writes them.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteChangesetMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ChangesetId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
        }
    }
}

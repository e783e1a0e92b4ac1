/*
 * Carries a request for a changeset tree as a version byte, the repository id and the changeset id
 * as a signed 64-bit value. Deserialize reads these three values in the same order that Serialize
 * writes them, so new fields belong after CsetId in both methods.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPartialChangesetTreeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long CsetId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetId = reader.ReadInt64();
        }
    }
}

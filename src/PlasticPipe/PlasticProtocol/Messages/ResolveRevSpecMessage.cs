/*
 * Asks a server to resolve a revision specification in a repository. It sends a version byte, the
 * repository id, and the RevSpec encoded by ItemHandlerMessagesSerialization, and reads them back
 * in the same order under the version-zero check.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ResolveRevSpecMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
        public Codice.CM.Common.RevSpec Spec;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Spec must be written after the repository id to match the order Deserialize reads
            // them.
            ItemHandlerMessagesSerialization.SerializeRevSpec(Spec, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Spec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);
        }
    }
}

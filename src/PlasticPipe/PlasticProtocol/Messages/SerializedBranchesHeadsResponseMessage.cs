/*
 * Wraps SerializedBranchesHeads behind a version byte. The object writes and reads its own body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedBranchesHeadsResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedBranchesHeads BranchesHeads;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // BranchesHeads must be set first, or this throws NullReferenceException.
            BranchesHeads.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchesHeads = new SerializedBranchesHeads(null);
            BranchesHeads.Deserialize(reader);
        }
    }
}

/*
 * Wraps SerializedBranchesCandidates behind a version byte, and the object writes and reads its
 * own body.
 */
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedBranchesCandidatesResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedBranchesCandidates BranchesCandidates;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A null field is replaced with an instance built from null before writing, so the
            // receiver still gets a readable body. This also leaves the field non-null after
            // Serialize.
            if (BranchesCandidates == null)
                BranchesCandidates = new SerializedBranchesCandidates(null);

            BranchesCandidates.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}

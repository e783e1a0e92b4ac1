/*
 * Carries a repository id and a self-serializing collection of GUIDs after the version byte. On
 * read, a new collection is created with a null argument and fills itself from the stream.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetExistingCsetsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SerializedGuids Guids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Guids must be set before Serialize runs, because a null field throws here. The
            // collection decides its own length encoding.
            Guids.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}

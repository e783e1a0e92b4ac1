/*
 * Wraps SerializedGuids behind a version byte, and the object serializes its own body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedGuidsResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedGuids Guids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Guids must be set first, or this throws NullReferenceException.
            Guids.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Guids = new SerializedGuids(null);
            Guids.Deserialize(reader);
        }
    }
}

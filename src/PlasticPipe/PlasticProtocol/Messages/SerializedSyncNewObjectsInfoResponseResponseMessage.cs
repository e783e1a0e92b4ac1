/*
 * Wraps a SerializedSyncNewObjectsInfoResponse behind a version byte, and the object serializes
 * its own body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedSyncNewObjectsInfoResponseResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedSyncNewObjectsInfoResponse ObjectsInfoResponse;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // ObjectsInfoResponse must be set before this call, or it throws
            // NullReferenceException.
            ObjectsInfoResponse.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjectsInfoResponse = new SerializedSyncNewObjectsInfoResponse(null);
            ObjectsInfoResponse.Deserialize(reader);
        }
    }
}

/*
 * Sends a version byte and a repository id, followed by a request object that writes and reads its
 * own fields. That object's Serialize and Deserialize define the remainder of the layout.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewObjectsInfoMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SerializedSyncNewObjectsInfoRequest ObjectsInfoRequest;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // ObjectsInfoRequest must be set before this call. A null field throws here.
            ObjectsInfoRequest.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // Constructed with a null argument and then filled from the stream, so the field is
            // non-null after Deserialize.
            ObjectsInfoRequest = new SerializedSyncNewObjectsInfoRequest(null);
            ObjectsInfoRequest.Deserialize(reader);
        }
    }
}

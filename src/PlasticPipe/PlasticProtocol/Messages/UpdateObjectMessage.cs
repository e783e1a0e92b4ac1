/*
 * Sends the updated fields of a repository object as a version byte, the repository id, and then
 * the object's fields through ObjectSerialization.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateObjectMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public RepObjectInfo RepObjectInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeRepObjectInfoFields(RepObjectInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // An empty RepObjectInfo is created first because DeserializeRepObjectInfoFields fills
            // the instance it is given, and its result is not assigned.
            RepObjectInfo = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(RepObjectInfo, reader);
        }
    }
}

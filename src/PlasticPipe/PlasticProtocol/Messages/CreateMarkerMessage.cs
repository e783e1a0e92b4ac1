/*
 * Writes a version byte, a repository id and one marker's info, then reads them back in that
 * order. Version keeps its default of 0, which is the only value Deserialize accepts.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateMarkerMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public MarkerInfo MarkerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // A nonzero version throws MethodVersionNotSupportedException before the payload is
            // touched. A mismatched peer therefore fails here instead of misreading the repository
            // id.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }
}

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Writes a version byte and one marker info encoded by ObjectSerialization, then reads them
    /// back in that order. Reading throws for any version byte other than 0.
    /// </summary>
    public class MarkerInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public MarkerInfo MarkerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }
}

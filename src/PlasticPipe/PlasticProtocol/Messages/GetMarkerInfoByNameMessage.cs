/*
 * Writes a version byte, a repository id and a marker name string, then reads them back in that
 * order. Only version 0 is accepted.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMarkerInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string MarkerName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The name is the final field, so any field added later must follow it in both
            // methods.
            writer.WriteString(MarkerName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerName = reader.ReadString();
        }
    }
}

/*
 * Carries a repository id, one marker's info and an unsigned 64-bit tick count placed after them.
 * Serialize and Deserialize walk the fields in the same order, and reading accepts only version 0.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateMarkerWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public MarkerInfo MarkerInfo;
        public ulong UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
            // The tick count is the last field written. It must stay after the marker info in both
            // methods, because nothing on the wire marks where it starts.
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }
}

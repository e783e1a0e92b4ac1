/*
 * Asks for the revision history of an item. It sends the version byte, the repository id and the
 * item's 64-bit id, and Deserialize reads them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRevisionHistoryMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }
}

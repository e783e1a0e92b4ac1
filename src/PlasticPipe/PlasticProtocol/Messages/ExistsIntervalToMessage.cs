/*
 * Carries a repository id, a link name and three 64-bit object ids: InitObj, FinalObj and DstObj.
 * Serialize writes them in declaration order after the version byte. Deserialize reads them in the
 * same order and accepts only version 0.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ExistsIntervalToMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string LinkName;
        public long InitObj;
        public long FinalObj;
        public long DstObj;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            // The three ids are placed by position only. Reordering these writes without
            // reordering the reads would swap values silently, since all three share a type.
            writer.WriteInt64(InitObj);
            writer.WriteInt64(FinalObj);
            writer.WriteInt64(DstObj);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            InitObj = reader.ReadInt64();
            FinalObj = reader.ReadInt64();
            DstObj = reader.ReadInt64();
        }
    }
}

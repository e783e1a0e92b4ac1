/*
 * Carries a repository id, a link name, and source and destination object ids. Fields are written
 * after the version byte in declaration order and read back in the same order. Only version 0 is
 * accepted.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LinkExistsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string LinkName;
        public long SrcObjId;
        public long DstObjId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            // Source precedes destination. Both are 64-bit ids, so reordering only one side would
            // swap them without any error.
            writer.WriteInt64(SrcObjId);
            writer.WriteInt64(DstObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            SrcObjId = reader.ReadInt64();
            DstObjId = reader.ReadInt64();
        }
    }
}

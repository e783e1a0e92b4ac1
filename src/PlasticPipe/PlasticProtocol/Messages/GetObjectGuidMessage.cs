/*
 * Writes a version byte, a repository id and a 64-bit object id, then reads them back in the same
 * order. Reading accepts only version 0.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectGuidMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ObjId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Any nonzero byte throws before the repository id and object id are read.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
        }
    }
}

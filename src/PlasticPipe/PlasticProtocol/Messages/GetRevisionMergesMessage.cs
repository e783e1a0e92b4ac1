/*
 * Asks for the merges that touch one object. After the version byte it sends the repository id,
 * the object id as 64 bits, and then the object type and the merge change type as one byte each,
 * read back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRevisionMergesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ObjId;
        public ObjectType ObjectType;
        public MergeChangeType MergeChangeType;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
            // Each enum is cast to a single byte, so only values from 0 to 255 survive the round
            // trip.
            writer.WriteByte((byte)ObjectType);
            writer.WriteByte((byte)MergeChangeType);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            ObjectType = (ObjectType)reader.ReadByte();
            MergeChangeType = (MergeChangeType)reader.ReadByte();
        }
    }
}

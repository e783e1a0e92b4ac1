/*
 * Requests about items in a repository: a revision tree for an item, item info, the last names of
 * a batch of items, and a change of an item's revision type. All four write a version byte, then
 * the repository id, then their own payload, and read them back in the same order under the
 * version-zero check. GetRevisionTreeMessage and GetItemInfoMessage have identical payloads, a
 * single 64-bit item id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRevisionTreeMessage : INetworkMessage
    {
        public byte Version;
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

    public class GetItemInfoMessage : INetworkMessage
    {
        public byte Version;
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

    public class GetLastItemNamesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public LongArray ItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // ItemIds serializes itself. When reading, an empty LongArray is created first and
            // then filled from the stream.
            ItemIds.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ItemIds = new LongArray(null);
            ItemIds.Deserialize(reader);
        }
    }

    public class ChangeRevisionTypeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ItemId;
        public EnumRevisionType RevisionType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ItemId);
            // The enum is sent as its underlying value in 32 bits. When reading, the integer is
            // cast back with no range check here, so a value with no named member still becomes an
            // EnumRevisionType.
            writer.WriteInt32((int)RevisionType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
            RevisionType = (EnumRevisionType)reader.ReadInt32();
        }
    }
}

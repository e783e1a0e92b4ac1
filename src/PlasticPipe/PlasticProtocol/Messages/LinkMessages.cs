/*
 * Request payloads for link operations: creating, deleting and renaming a link, linking and
 * unlinking two objects, and looking a link up by id or by name. Every message writes a version
 * byte first, then the repository id, then its own fields, and its Deserialize reads the same
 * fields back in exactly the same order. No type tag is written, and several messages share
 * identical layouts, so nothing in the payload itself tells them apart.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using ObjectSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Layout: version byte, RepId, then the whole LinkInfo as written by ObjectSerialization.
    /// </summary>
    public class CreateLinkMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public LinkInfo LinkInfo;

        /// <summary>
        /// The three writes must stay in this order because Deserialize reads RepId before
        /// LinkInfo, and no length prefixes or field markers are written between them.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleLinkInfo(LinkInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version byte is read through DeserializeCheckVersionZero, while Serialize writes
            // whatever Version holds.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkInfo = ObjectSerialization.DeserializeSingleLinkInfo(reader);
        }
    }

    /// <summary>
    /// Layout: version byte, RepId, then the link id as a signed 64-bit value; GetLinkInfoMessage
    /// uses the same layout.
    /// </summary>
    public class DeleteLinkMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long LinkId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // LinkId is written as a plain signed 64-bit value, so negative ids round-trip
            // unchanged.
            writer.WriteInt64(LinkId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }
    }

    public class RenameLinkMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long LinkId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(LinkId);
            // NewName is the last field, so the reader takes it after the 64-bit id; reordering
            // either side throws off every read that follows.
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    /// <summary>
    /// Layout: version byte, RepId, link name, source object id, destination object id;
    /// UnlinkObjectsMessage writes the same sequence.
    /// </summary>
    public class LinkObjectsMessage : INetworkMessage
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

    /// <summary>
    /// Same fields and order as LinkObjectsMessage, with an unsigned 64-bit UtcTimeTicks appended
    /// at the end.
    /// </summary>
    public class LinkObjectsWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string LinkName;
        public long SrcObjId;
        public long DstObjId;
        /// <summary>
        /// Stored unsigned on the wire through WriteUInt64, unlike the signed object ids.
        /// </summary>
        public ulong UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            writer.WriteInt64(SrcObjId);
            writer.WriteInt64(DstObjId);
            // Written last, after both object ids, and ReadUInt64 in Deserialize takes it from the
            // same position.
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            SrcObjId = reader.ReadInt64();
            DstObjId = reader.ReadInt64();
            UtcTimeTicks = reader.ReadUInt64();
        }
    }

    /// <summary>
    /// Identical wire layout to LinkObjectsMessage; only the message class distinguishes an unlink
    /// from a link request.
    /// </summary>
    public class UnlinkObjectsMessage : INetworkMessage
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

    /// <summary>
    /// Looks a link up by numeric id: version byte, RepId, 64-bit id.
    /// </summary>
    public class GetLinkInfoMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long LinkId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(LinkId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Looks a link up by name instead of id; the string takes the place of the 64-bit id after the
    /// RepId.
    /// </summary>
    public class GetLinkInfoByNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string LinkName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
        }
    }
}

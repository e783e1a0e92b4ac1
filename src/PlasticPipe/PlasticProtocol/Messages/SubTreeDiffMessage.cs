/*
 * Asks for a diff between two changesets that is limited to a path. It sends the version byte, the
 * repository id, the source and destination changeset ids, the path string and the one-byte flags,
 * and these are read back in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SubTreeDiffMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1 and is read with the version-one helper. The layout is the plain diff
        /// request with CmPath placed before Flags.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;
        public long SrcCsetId;
        public long DstCsetId;
        public string CmPath;
        public DiffModifiers Flags;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            CmPath = reader.ReadString();
            Flags = (DiffModifiers)reader.ReadByte();
        }
    }
}

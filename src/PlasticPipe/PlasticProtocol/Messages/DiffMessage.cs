/*
 * Describes a diff between two changesets of one repository. It sends a version byte, the
 * repository id, the source and then the destination changeset ids as 64-bit values, and the
 * modifier flags. Deserialize reads the fields in the same order, so swapping the two ids on
 * either side swaps source and destination on the receiving end.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DiffMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long SrcCsetId;
        public long DstCsetId;
        public DiffModifiers Flags;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            // Flags travel as a single byte, so only modifier values from 0 to 255 survive the
            // round trip.
            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            Flags = (DiffModifiers)reader.ReadByte();
        }
    }
}

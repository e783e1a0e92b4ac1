/*
 * Writes a version byte, a GUID, a 64-bit offset and a 32-bit size, and reads them back in that
 * order. Version stays 0 unless the caller sets it.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPackageMessage : INetworkMessage
    {
        public byte Version;

        public Guid Guid;
        public long Offset;
        public int Size;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt64(Offset);
            writer.WriteInt32(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt64();
            Size = reader.ReadInt32();
        }
    }
}

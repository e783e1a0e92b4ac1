/*
 * Sends a GUID, a 64-bit offset and a byte block prefixed with its 32-bit length. Deserialize
 * reads the length and then exactly that many bytes.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SendPackageMessage : INetworkMessage
    {
        public byte Version;

        public Guid Guid;
        public long Offset;
        public byte[] Data;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt64(Offset);
            // Data must be non-null; an empty array writes length 0 and no bytes.
            writer.WriteInt32(Data.Length);
            writer.WriteBytes(Data, 0, Data.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt64();
            int length = reader.ReadInt32();
            Data = reader.ReadBytes(length);
        }
    }
}

/*
 * Requests data for several objects in one call, using parallel lists of revision ids, data types
 * and segments. The id and segment lists serialize themselves. The type array is written by hand
 * as a 32-bit count followed by one 16-bit value per type.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectsDataMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public LongArray RevIds;
        public EnumDataType[] Types;
        public ULongArray Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            RevIds.Serialize(writer);

            // The count prefix tells Deserialize how many 16-bit values to read; for example,
            // three types produce a count of 3 and three WriteInt16 calls.
            writer.WriteInt32(Types.Length);
            for (int i = 0; i < Types.Length; i++)
            {
                writer.WriteInt16((short)Types[i]);
            }

            Segments.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The array wrapper is created empty and then filled by its own Deserialize; Segments
            // is handled the same way further down.
            RevIds = new LongArray((long[])null);
            RevIds.Deserialize(reader);

            int elemCount = reader.ReadInt32();
            // A negative count can only come from corrupt input, so it stops deserialization with
            // InvalidDataException; a count of zero yields an empty array.
            if (elemCount < 0)
                throw new InvalidDataException(
                    "Invalid data type count: " + elemCount);

            List<EnumDataType> types = new List<EnumDataType>();
            for (int i = 0; i < elemCount; i++)
            {
                types.Add((EnumDataType)reader.ReadInt16());
            }
            Types = types.ToArray();

            Segments = new ULongArray((ulong[])null);
            Segments.Deserialize(reader);
        }
    }
}

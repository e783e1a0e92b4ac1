/*
 * A request to a cache handler for object data: the repository info, the revision ids, one data
 * type per entry and the segment values. Serialize writes them in that order, with the types as a
 * count-prefixed run of bytes. Deserialize mirrors that order, creating each array wrapper empty
 * and then letting it read itself.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectsDataFromCacheHandlerMessage : INetworkMessage
    {
        public byte Version;
        public RepositoryInfo RepInfo;
        public LongArray RevIds;
        public EnumDataType[] Types;
        public ULongArray Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            PlasticPipe.PlasticProtocol.Messages.Serialization.
                ObjectSerialization.SerializeRepositoryInfo(
                    RepInfo, writer);
            RevIds.Serialize(writer);
            // Types must be non-null. Each EnumDataType goes out as one byte, so two types write
            // Int32 2 followed by two bytes.
            writer.WriteInt32(Types.Length);
            for (int i = 0; i < Types.Length; i++)
                writer.WriteByte((byte)Types[i]);
            Segments.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.
                ObjectSerialization.DeserializeRepositoryInfo(reader);
            // Created with null and then filled by its own Deserialize, which reads the layout its
            // Serialize wrote.
            RevIds = new LongArray(null);
            RevIds.Deserialize(reader);
            int n = reader.ReadInt32();
            // A negative count rejects the message with InvalidDataException instead of producing
            // an empty array.
            if (n < 0)
                throw new InvalidDataException(
                    "Invalid number of data types: " + n);
            List<EnumDataType> types = new List<EnumDataType>();
            for (int i = 0; i < n; i++)
                types.Add((EnumDataType)reader.ReadByte());
            Types = types.ToArray();
            Segments = new ULongArray(null);
            Segments.Deserialize(reader);
        }
    }
}

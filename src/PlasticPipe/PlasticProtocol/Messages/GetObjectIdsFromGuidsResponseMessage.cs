/*
 * Carries a list of 64-bit object ids in one of two layouts picked by Version. Version 0 holds
 * exactly one id with no count in front, and version 1 holds a 32-bit count followed by that many
 * ids. Serialize writes the version first, and Deserialize reads it back before deciding how many
 * ids to read, so the layout travels with the data.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectIdsFromGuidsResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1, so the count-prefixed layout is used unless a caller sets 0.
        /// </summary>
        public byte Version = 1;

        public List<long> Ids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeIds(Ids, Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            Ids = DeserializeIds(reader, Version);
        }

        static void SerializeIds(
            List<long> ids,
            byte version,
            PlasticBinaryWriter writer)
        {
            if (version == 0)
            {
                // Version 0 writes no count, so the reader always takes exactly one id; extra ids
                // would be left unread.
                Codice.CM.Common.CmAssert.AssertTrue(ids.Count == 1);
                writer.WriteInt64(ids[0]);
                return;
            }

            // For Ids [5, 9] this writes a count of 2 and then two 8-byte values, 20 bytes after
            // the version.
            writer.WriteInt32(ids.Count);

            for (int i = 0; i < ids.Count; i++)
            {
                writer.WriteInt64(ids[i]);
            }
        }

        static List<long> DeserializeIds(
            PlasticBinaryReader reader,
            byte version)
        {
            // Version 0 implies one id without reading anything; a negative count is rejected
            // below, and zero yields an empty list.
            int idCount = version == 0 ? 1 : reader.ReadInt32();

            if (idCount < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid id count: " + idCount);

            List<long> result = new List<long>();

            for (int i = 0; i < idCount; i++)
            {
                result.Add(reader.ReadInt64());
            }

            return result;
        }
    }
}

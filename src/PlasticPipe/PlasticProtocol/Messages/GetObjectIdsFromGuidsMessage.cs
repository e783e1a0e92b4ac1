/*
 * Carries a repository id and a list of GUIDs over the wire, writing a version byte first so that
 * the GUID layout can depend on it. In version 0 the message holds exactly one GUID with no count.
 * In version 1 it writes a 32-bit count followed by each GUID. Serialize and Deserialize keep the
 * same order: version, repository id, GUIDs.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Get the object Ids for a set of objects guids
    /// </summary>
    public class GetObjectIdsFromGuidsMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1, so new messages use the counted list form. Deserialize replaces it with the
        /// version that was read.
        /// </summary>
        public byte Version = 1;

        public RepId RepId;
        public List<Guid> Guids;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            SerializeGuids(Guids, Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Guids = DeserializeGuids(reader, Version);
        }

        static void SerializeGuids(List<Guid> guids, byte version, PlasticBinaryWriter writer)
        {
            if (version == 0)
            {
                // Version 0 has no count on the wire, so only a single GUID can be encoded. A list
                // of two fails this assert.
                CmAssert.AssertTrue(guids.Count == 1);

                SerializedObjectManager.SerializeGUID(guids[0], writer);
                return;
            }

            writer.WriteInt32(guids.Count);

            for (int i = 0; i < guids.Count; ++i)
            {
                SerializedObjectManager.SerializeGUID(guids[i], writer);
            }
        }

        static List<Guid> DeserializeGuids(PlasticBinaryReader reader, byte version)
        {
            // Version 0 stores no count, so the reader assumes one GUID. Version 1 reads the count
            // first. For example, a count of 3 reads three GUIDs.
            int sizeOfList = version == 0 ? 1 : reader.ReadInt32();

            List<Guid> result = new List<Guid>();

            for (int i = 0; i < sizeOfList; ++i)
            {
                result.Add(SerializedObjectManager.DeserializeGUID(reader));
            }

            return result;
        }
    }
}

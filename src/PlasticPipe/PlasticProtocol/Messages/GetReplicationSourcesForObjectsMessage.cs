/*
 * Sends a repository id followed by a 32-bit count and that many 64-bit object ids. A null list is
 * written as count 0, and reading a count of 0 or less yields an empty ArrayList. So a null ObjIds
 * arrives as an empty list, never as null.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSourcesForObjectsMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public IList ObjIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            if (ObjIds == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(ObjIds.Count);
            for (int i = 0; i < ObjIds.Count; i++)
            {
                // The unboxing cast needs each element to be a boxed long. A boxed int throws
                // InvalidCastException here.
                writer.WriteInt64((long)ObjIds[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int count = reader.ReadInt32();

            if (count <= 0)
            {
                ObjIds = new ArrayList();
                return;
            }

            ObjIds = new ArrayList();

            for (int i = 0; i < count; i++)
            {
                // Read ids are stored as boxed longs, which matches what Serialize expects if the
                // list is sent on.
                ObjIds.Add(reader.ReadInt64());
            }
        }
    }
}

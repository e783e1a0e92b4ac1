/*
 * Two requests that identify a single changeset in a repository, one by its number and one by its
 * GUID. Each writes a version byte, then the repository id, then the changeset key, and reads them
 * back in the same order under the version-zero check.
 */
using System;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{

    public class GetChangesetInfoByCsetNumberMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
        public long CsetNumber;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetNumber);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
        }
    }

    public class GetChangesetInfoByGuidMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
        public Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The GUID is written and read through SerializedObjectManager on both sides, so the
            // GUID encoding is the same in each direction.
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}

/*
 * Requests for a repository's cloud storage settings, both at version 1. One is plain and the
 * other also names the access mode wanted. Each writes version, RepId and then its extra field, in
 * the order Deserialize reads them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetCloudStorageConfigurationMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1 to match DeserializeCheckVersionOne on the reading side.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    public class GetCloudStorageSasConfigurationMessage : INetworkMessage
    {
        public byte Version = 1;
        public RepId RepId;
        public CloudStorageAccessModes AccessMode;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The access mode travels as one byte, so CloudStorageAccessModes values must fit in 0
            // to 255. Deserialize casts the byte back without checking that it names a defined
            // member.
            writer.WriteByte((byte)AccessMode);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AccessMode = (CloudStorageAccessModes)reader.ReadByte();
        }
    }
}

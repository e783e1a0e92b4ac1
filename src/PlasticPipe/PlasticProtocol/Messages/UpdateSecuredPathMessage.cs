using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateSecuredPathMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long SecuredPathId;
        public LongArray BrIds;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            // Layout is version, RepId, a 64-bit SecuredPathId, then BrIds, in the same order as
            // Deserialize.
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SecuredPathId);
            // BrIds must be set before sending. No empty array is put in place of null here.
            BrIds.Serialize(writer);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SecuredPathId = reader.ReadInt64();
            // Deserialize always replaces BrIds with a freshly read array.
            BrIds = new LongArray(null);
            BrIds.Deserialize(reader);
        }
    }
}

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDArrayResponseMessage : INetworkMessage
    {
        public byte Version;

        public SEID[] SEIDArray;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The count comes first so the reader can size the array. SEIDArray must not be null,
            // and an empty array writes a count of 0.
            writer.WriteInt32(SEIDArray.Length);
            for (int i = 0; i < SEIDArray.Length; i++)
            {
                SerializedSecurityObjectManager.SerializeSEID(
                    SEIDArray[i], writer);
            }
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int numSeid = reader.ReadInt32();
            // A count of 0 yields an empty array rather than null. A negative count makes this
            // allocation throw.
            SEIDArray = new SEID[numSeid];

            for (int i = 0; i < numSeid; i++)
            {
                SEIDArray[i] = SerializedSecurityObjectManager.DeserializeSEID(
                    reader);
            }
        }
    }
}

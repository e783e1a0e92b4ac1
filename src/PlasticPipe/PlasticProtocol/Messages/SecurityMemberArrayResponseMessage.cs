using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberArrayResponseMessage : INetworkMessage
    {
        public byte Version;

        public SecurityMember[] SecMemberArray;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A 32-bit count, then each member inline as Name followed by IsGroup. SecMemberArray
            // and every entry must be non-null.
            writer.WriteInt32(SecMemberArray.Length);
            for (int i = 0; i < SecMemberArray.Length; i++)
            {
                writer.WriteString(SecMemberArray[i].Name);
                writer.WriteBool(SecMemberArray[i].IsGroup);
            }
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int arrayItems = reader.ReadInt32();
            SecMemberArray = new SecurityMember[arrayItems];

            for (int i = 0; i < arrayItems; i++)
            {
                // Arguments are evaluated left to right, so the name is read before the group
                // flag, matching the write order.
                var securityMember = new SecurityMember(
                    reader.ReadString(),
                    reader.ReadBoolean());

                SecMemberArray[i] = securityMember;
            }
        }
    }
}

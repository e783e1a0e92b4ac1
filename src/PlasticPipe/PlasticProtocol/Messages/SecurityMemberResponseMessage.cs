using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberResponseMessage : INetworkMessage
    {
        public byte Version;

        public SecurityMember SecurityMember;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A leading byte marks presence. A 0 means no member and nothing else follows, and a 1
            // means Name and IsGroup follow.
            if (SecurityMember == null)
            {
                writer.WriteByte(0);
                return;
            }

            writer.WriteByte(1);
            writer.WriteString(SecurityMember.Name);
            writer.WriteBool(SecurityMember.IsGroup);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // Any nonzero byte counts as present. On 0, SecurityMember keeps its current value,
            // which is null on a new instance.
            byte isNull = reader.ReadByte();
            if (isNull == 0)
                return;

            SecurityMember = new SecurityMember(
                reader.ReadString(),
                reader.ReadBoolean());
        }
    }
}

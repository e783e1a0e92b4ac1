using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecuredPathInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public SecuredPathInfo SecuredPathInfo;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A single SecuredPathInfo goes through ObjectSerialization, not the list helper.
            // Deserialize must use the matching single-item reader from the same class.
            ObjectSerialization.SerializeSingleSecuredPathInfo(
                SecuredPathInfo, writer);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SecuredPathInfo = ObjectSerialization.DeserializeSingleSecuredPathInfo(
                reader);
        }
    }
}

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request naming ObjInfo, the ParentAclOwnerObj it should inherit from, and whether to clear
    /// its permissions.
    /// </summary>
    public class AddInheritanceMessage : INetworkMessage
    {
        public byte Version;
        public ObjectInfo ObjInfo;
        public ObjectInfo ParentAclOwnerObj;
        public bool ClearPermissions;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            // Wire layout is the version byte, ObjInfo, ParentAclOwnerObj, then ClearPermissions.
            // Deserialize reads in this same order, and both objects use one encoding, so swapping
            // them on either side would not be detected.
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ObjInfo, writer);
            SecurityHandlerMessagesSerialization.SerializeObjectInfo(ParentAclOwnerObj, writer);
            writer.WriteBool(ClearPermissions);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            ParentAclOwnerObj = SecurityHandlerMessagesSerialization.DeserializeObjectInfo(reader);
            ClearPermissions = reader.ReadBoolean();
        }
    }
}

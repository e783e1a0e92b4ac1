/*
 * Defines the messages for access control on an object described by ObjectInfo. They set and
 * remove one SEID's permissions on it, request its computed ACL and return that result, and remove
 * inheritance. Each message writes Version through MethodVersion and then its fields in an order
 * that Deserialize repeats. ObjectInfo and ACL data are encoded by
 * SecurityHandlerMessagesSerialization, the SEID by SerializedSecurityObjectManager, and
 * permission sets as 32-bit integers.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetPermissionsMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.ObjectInfo ObjInfo;
        public SEID SEID;
        public Permissions PermissionsGranted;
        public Permissions PermissionsDenied;
        public Permissions PermissionsOverrideGranted;
        public Permissions PermissionsOverrideDenied;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);

            // The four Permissions values are written as Int32 in the order granted, denied,
            // override granted, override denied. All four share one type, so reordering them on
            // either side would silently swap grants and denials rather than fail.
            writer.WriteInt32((int)PermissionsGranted);
            writer.WriteInt32((int)PermissionsDenied);
            writer.WriteInt32((int)PermissionsOverrideGranted);
            writer.WriteInt32((int)PermissionsOverrideDenied);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = Serialization.SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader);

            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);

            // C# accepts any int in this cast, so unknown flag bits come through unchanged.
            PermissionsGranted = (Permissions)reader.ReadInt32();
            PermissionsDenied = (Permissions)reader.ReadInt32();
            PermissionsOverrideGranted = (Permissions)reader.ReadInt32();
            PermissionsOverrideDenied = (Permissions)reader.ReadInt32();
        }
    }

    /// <summary>
    /// Carries the same ObjInfo-then-SEID prefix as SetPermissionsMessage, without the permission
    /// values.
    /// </summary>
    public class RemovePermissionsMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.ObjectInfo ObjInfo;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);

            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = Serialization.SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader);

            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Request carrying only the object whose ACL is to be computed.
    /// </summary>
    public class CalculateAclMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.ObjectInfo ObjInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = Serialization.SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader);
        }
    }

    public class CalculateAclResponseMessage : INetworkMessage
    {
        public byte Version;

        public AclInfo AclInfo;
        public AclEntry[] CalculatedPermissions;
        public bool IsOwner;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.SecurityHandlerMessagesSerialization.
                SerializeAclInfo(AclInfo, writer);

            // The length is written before the entries so Deserialize knows how many to read; a
            // null CalculatedPermissions throws here, after AclInfo has already been written.
            writer.WriteInt32(CalculatedPermissions.Length);
            for (int i = 0; i < CalculatedPermissions.Length; i++)
            {
                Serialization.SecurityHandlerMessagesSerialization.
                    SerializeAclEntry(CalculatedPermissions[i], writer);
            }

            writer.WriteBool(IsOwner);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            AclInfo = Serialization.SecurityHandlerMessagesSerialization.
                DeserializeAclInfo(reader);

            int calculatedPermissionsLength = reader.ReadInt32();

            // A negative count is rejected before any entry is read; a zero count gives an empty
            // array.
            if (calculatedPermissionsLength < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid permissions count: " + calculatedPermissionsLength);

            System.Collections.Generic.List<AclEntry> calculatedPermissions =
                new System.Collections.Generic.List<AclEntry>();
            for (int i = 0; i < calculatedPermissionsLength; i++)
            {
                calculatedPermissions.Add(Serialization.
                    SecurityHandlerMessagesSerialization.
                        DeserializeAclEntry(reader));
            }
            // The entries are collected in a list and copied to an array, so after a successful
            // read CalculatedPermissions is never null.
            CalculatedPermissions = calculatedPermissions.ToArray();

            // IsOwner comes after every entry, so it is read correctly only if the count matched
            // the entries written.
            IsOwner = reader.ReadBoolean();
        }
    }

    public class RemoveInheritanceMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.ObjectInfo ObjInfo;
        public bool Copy;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.SecurityHandlerMessagesSerialization.
                SerializeObjectInfo(ObjInfo, writer);

            // Copy is the last field, a single boolean after the ObjInfo encoding.
            writer.WriteBool(Copy);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ObjInfo = Serialization.SecurityHandlerMessagesSerialization.
                DeserializeObjectInfo(reader);

            Copy = reader.ReadBoolean();
        }
    }
}

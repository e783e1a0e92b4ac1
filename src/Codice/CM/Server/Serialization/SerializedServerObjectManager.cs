/*
 * Encodes and decodes ACLs in the binary replication format. An ACL is written as an Int64 id, the
 * creator SOT as an Int16 class tag plus a payload, an Int16 count of entries with two Int64
 * permission masks and an Int64 SEID each, and an Int16 count of inheritance entries with one
 * Int64 ACL id each. The deserializers read the same fields in the same order, and DeserializeACL
 * is used by PackageReader as the record reader of the ACL section. All members are static.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Serialization
{
    internal class SerializedServerObjectManager
    {
        internal static void SerializeACL(Acl acl, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(acl.AclId);
            SerializeACLCreatorSOT(acl.CreatorObject, writer);

            if (acl.Entries == null)
            {
                // A null array is written as a count of zero, so it reads back as an empty array,
                // not as null.
                writer.WriteInt16(0);
            }
            else
            {
                writer.WriteInt16((short)acl.Entries.Length);
                foreach (AclEntry entry in acl.Entries)
                    SerializeACLEntry(entry, writer);
            }

            if (acl.Inheritance == null)
            {
                writer.WriteInt16(0);
            }
            else
            {
                writer.WriteInt16((short)acl.Inheritance.Length);
                foreach (AclInheritanceEntry entry in acl.Inheritance)
                    SerializeACLInheritanceEntry(entry, writer);
            }
        }

        internal static object DeserializeACL(PlasticBinaryReader reader)
        {
            Acl acl = new Acl();

            acl.AclId = reader.ReadInt64();
            acl.CreatorObject = DeserializeACLCreatorSOT(reader);

            // The count decides the array size before any entry is read, so each entry is consumed
            // in stream order right after it.
            short count = reader.ReadInt16();
            acl.Entries = new AclEntry[count];
            for (int i = 0; i < count; i++)
                acl.Entries[i] = DeserializeACLEntry(reader);

            count = reader.ReadInt16();
            acl.Inheritance = new AclInheritanceEntry[count];
            for (int i = 0; i < count; i++)
                acl.Inheritance[i] = DeserializeACLInheritanceEntry(reader);

            return acl;
        }

        internal static void SerializeACLEntry(
            AclEntry entry, PlasticBinaryWriter writer)
        {
            SerializePermission(entry.Perm, writer);
            // The SEID text must parse as an Int64; Int64.Parse throws FormatException otherwise.
            writer.WriteInt64(Int64.Parse(entry.Seid.Data));
        }

        internal static AclEntry DeserializeACLEntry(PlasticBinaryReader reader)
        {
            AclEntry entry = new AclEntry();

            entry.Perm = DeserializePermission(reader);
            // No group flag is stored in the stream, so every entry read back is built with
            // isGroup false.
            entry.Seid = new SEID(reader.ReadInt64().ToString(), false /*isGroup*/);

            return entry;
        }

        internal static void SerializePermission(
            Permission perm, PlasticBinaryWriter writer)
        {
            // Denied is written before Granted, and DeserializePermission reads them in the same
            // order.
            writer.WriteInt64((Int64)perm.Denied);
            writer.WriteInt64((Int64)perm.Granted);
        }

        internal static Permission DeserializePermission(PlasticBinaryReader reader)
        {
            Permission perm = new Permission();

            perm.Denied = (Permissions)reader.ReadInt64();
            perm.Granted = (Permissions)reader.ReadInt64();

            return perm;
        }

        internal static void SerializeACLInheritanceEntry(
            AclInheritanceEntry entry, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(entry.AclId);
        }

        internal static AclInheritanceEntry DeserializeACLInheritanceEntry(
            PlasticBinaryReader reader)
        {
            AclInheritanceEntry entry = new AclInheritanceEntry();

            entry.AclId = reader.ReadInt64();

            return entry;
        }

        private static void SerializeACLCreatorSOT(SOT obj, PlasticBinaryWriter writer)
        {
            // The tag comes from the runtime type name of obj, for example an SOTRepository object
            // maps to EnumSOTClassType.SOTRepository.
            EnumSOTClassType classType = GetEnumSOTClassType(obj);

            writer.WriteInt16((short)classType);

            // Payloads per tag: SOTRepository writes its RepId, SOTRepObject writes ObjId then
            // RepId, and SOTReplicatedRepObject writes only ObjId. The creation data types throw,
            // so an ACL whose creator is one of them cannot be written.
            switch (classType)
            {
                case EnumSOTClassType.SOTRepository:
                    SerializedObjectManager.SerializeRepId(((SOTRepository)obj).RepId, writer);
                    break;
                case EnumSOTClassType.SOTRepObject:
                    SOTRepObject somRepObj = (SOTRepObject)obj;
                    writer.WriteInt64(somRepObj.ObjId);
                    SerializedObjectManager.SerializeRepId(somRepObj.RepId, writer);
                    break;
                case EnumSOTClassType.SOTReplicatedRepObject:
                    writer.WriteInt64(((SOTReplicatedRepObject)obj).ObjId);
                    break;
                case EnumSOTClassType.SOTCreationData:
                    throw new Exception(string.Format(
                        "SOTCreationData not supported for serialization"));
                case EnumSOTClassType.SOTRepositoryCreationData:
                    throw new Exception(string.Format(
                        "SOTRepositoryCreationData not supported for serialization"));
                case EnumSOTClassType.SOTRepObjectCreationData:
                    throw new Exception(string.Format(
                        "SOTRepObjectCreationData not supported for serialization"));
                case EnumSOTClassType.SOTItemInBranchCreationData:
                    throw new Exception(string.Format(
                        "SOTItemInBranchCreationData not supported for serialization"));
                // These types are rebuilt from the tag alone, so nothing follows it.
                case EnumSOTClassType.SOTRepositoryServer:
                case EnumSOTClassType.SOTReplicatedRepository:
                    break;
            }
        }

        internal static SOT DeserializeACLCreatorSOT(PlasticBinaryReader reader)
        {
            EnumSOTClassType classType = (EnumSOTClassType)reader.ReadInt16();

            RepId repId;

            SOT result = null;

            // A tag matching no case leaves result null.
            switch(classType)
            {
                case EnumSOTClassType.SOTRepositoryServer:
                    result = new SOTRepositoryServer();
                    break;
                case EnumSOTClassType.SOTRepository:
                    repId = SerializedObjectManager.DeserializeRepId(reader);
                    result = new SOTRepository(repId);
                    break;
                case EnumSOTClassType.SOTRepObject:
                    // ObjId is read before RepId because SerializeACLCreatorSOT writes them in
                    // that order.
                    long objId = reader.ReadInt64();
                    repId = SerializedObjectManager.DeserializeRepId(reader);
                    result = SOTRepObject.CreateAclCreatorSOT(repId, objId);
                    break;
                case EnumSOTClassType.SOTCreationData:
                    throw new Exception(string.Format(
                        "SOTCreationData not supported for serialization"));
                case EnumSOTClassType.SOTRepositoryCreationData:
                    throw new Exception(string.Format(
                        "SOTRepositoryCreationData not supported for serialization"));
                case EnumSOTClassType.SOTRepObjectCreationData:
                    throw new Exception(string.Format(
                        "SOTRepObjectCreationData not supported for serialization"));
                case EnumSOTClassType.SOTItemInBranchCreationData:
                    throw new Exception(string.Format(
                        "SOTItemInBranchCreationData not supported for serialization"));
                case EnumSOTClassType.SOTReplicatedRepository:
                    result = new SOTReplicatedRepository();
                    break;
                case EnumSOTClassType.SOTReplicatedRepObject:
                    result = new SOTReplicatedRepObject(reader.ReadInt64());
                    break;
            }

            return result;
        }

        private static EnumSOTClassType GetEnumSOTClassType(SOT obj)
        {
            // Enum.Parse throws ArgumentException when the type name has no matching enum member,
            // and a null obj fails earlier at GetType.
            return (EnumSOTClassType)Enum.Parse(typeof(EnumSOTClassType), obj.GetType().Name);
        }

        /// <summary>
        /// A private constructor keeps the class from being instantiated.
        /// </summary>
        private SerializedServerObjectManager()
        {
        }
   }
}

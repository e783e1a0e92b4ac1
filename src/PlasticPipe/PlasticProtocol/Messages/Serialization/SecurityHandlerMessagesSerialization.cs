/*
 * Writes and reads security-related protocol data: lists of secured paths, ACLs with their entries
 * and inherited ACLs, and object infos tagged by a leading type byte. SerializeObjectInfo and
 * DeserializeObjectInfo form a tag dispatcher. The ACL creator object and the link realization
 * endpoints go through it, so those fields can hold any supported type or null. Secured path lists
 * share one SerializedObjectManager and one owner cache across all items, and the owner table
 * follows the items, so owners are resolved only after every item is read. Each reader must
 * consume fields in exactly the order its writer emits them, because the stream carries no field
 * names.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class SecurityHandlerMessagesSerialization
    {
        /// <summary>
        /// Layout: item count, each secured path, then one owner table covering all items.
        /// DeserializeSecuredPathInfoList expects exactly this order.
        /// </summary>
        public static void SerializeSecuredPathInfoList(IList<SecuredPathInfo> pathInfos, PlasticBinaryWriter writer)
        {
            // One cache and one manager serve every item, so an owner repeated across paths is
            // collected once in the table.
            Hashtable objectsCache = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(objectsCache, true, true);

            writer.WriteInt32(pathInfos.Count);

            for (int i = 0; i < pathInfos.Count; i++)
                SerializeSecuredPathInfo(manager, pathInfos[i], writer);

            // Serialize the Hashtable with the unknown owners
            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(objectsCache, writer);
        }

        /// <summary>
        /// Reads in two passes. The first pass reads every item with placeholder owners. The table
        /// follows all items, so the second pass can only run once the first is done.
        /// </summary>
        public static IList<SecuredPathInfo> DeserializeSecuredPathInfoList(
            PlasticBinaryReader reader)
        {
            // No cache is given on the read side; owners are resolved from the table afterwards
            // instead.
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);
            int count = reader.ReadInt32();

            List<SecuredPathInfo> pathInfos = new List<SecuredPathInfo>();

            for (int i = 0; i < count; i++)
                pathInfos.Add(DeserializeSecuredPathInfo(manager, reader));

            // resolve the unknown SEIDs from the cache           
            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            // Items that came back null are skipped, so the list can hold null entries in their
            // original positions.
            for (int i = 0; i < count; i++)
            {
                if (pathInfos[i] == null)
                    continue;

                pathInfos[i].Owner = helper.ResolveSEIDField(pathInfos[i].Owner, seids);
            }

            return pathInfos;
        }

        /// <summary>
        /// Layout: AclId, tagged creator object, entry count and entries, an inheritance null flag
        /// with optional nested ACLs, then the creator flag. Nested ACLs are written by recursion
        /// in the same layout.
        /// </summary>
        public static void SerializeAclInfo(AclInfo aclInfo, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(aclInfo.AclId);

            SerializeObjectInfo(aclInfo.CreatorObject, writer);

            // The entry count comes first so the reader knows how many four-mask entries follow.
            writer.WriteInt32(aclInfo.Entries.Length);

            for (int i = 0; i < aclInfo.Entries.Length; i++)
                SerializeAclEntry(aclInfo.Entries[i], writer);

            // The flag is true when Inheritance is null. Example: one parent ACL writes false,
            // then 1, then the parent's full record. No parent writes only true.
            writer.WriteBool(aclInfo.Inheritance == null);

            if (aclInfo.Inheritance != null)
            {
                writer.WriteInt32(aclInfo.Inheritance.Length);

                for (int i = 0; i < aclInfo.Inheritance.Length; i++)
                    SerializeAclInfo(aclInfo.Inheritance[i], writer);
            }

            // Written after the nested ACLs, so the reader takes it only once the whole
            // inheritance tree has been read.
            writer.WriteBool(aclInfo.bSecuredObjectIsCreator);
        }

        /// <summary>
        /// Mirrors SerializeAclInfo field for field, recursing for each inherited ACL.
        /// </summary>
        public static AclInfo DeserializeAclInfo(PlasticBinaryReader reader)
        {
            AclInfo result = new AclInfo();

            result.AclId = reader.ReadInt64();

            result.CreatorObject = DeserializeObjectInfo(reader);

            int count = reader.ReadInt32();

            List<AclEntry> entries = new List<AclEntry>();

            for (int i = 0; i < count; i++)
                entries.Add(DeserializeAclEntry(reader));

            result.Entries = entries.ToArray();

            bool null_flag = reader.ReadBoolean();

            // When the flag is true, Inheritance keeps whatever value the new AclInfo starts with.
            if (!null_flag)
            {
                count = reader.ReadInt32();
                List<AclInfo> inheritance = new List<AclInfo>();

                for (int i = 0; i < count; i++)
                    inheritance.Add(DeserializeAclInfo(reader));

                result.Inheritance = inheritance.ToArray();
            }

            result.bSecuredObjectIsCreator = reader.ReadBoolean();

            return result;
        }

        /// <summary>
        /// Writes the SEID followed by the four permission masks as Int32 values. The reader casts
        /// them back to Permissions in the same order.
        /// </summary>
        public static void SerializeAclEntry(AclEntry aclEntry, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(aclEntry.Seid, writer);

            // Order is granted, denied, override granted, override denied; swapping any two would
            // swap their meaning on read.
            writer.WriteInt32((int)aclEntry.Perm.Granted);
            writer.WriteInt32((int)aclEntry.Perm.Denied);
            writer.WriteInt32((int)aclEntry.Perm.OverrideGranted);
            writer.WriteInt32((int)aclEntry.Perm.OverrideDenied);
        }

        public static AclEntry DeserializeAclEntry(PlasticBinaryReader reader)
        {
            AclEntry result = new AclEntry();

            result.Seid = SerializedSecurityObjectManager.DeserializeSEID(reader);
            result.Perm.Granted = (Permissions)reader.ReadInt32();
            result.Perm.Denied = (Permissions)reader.ReadInt32();
            result.Perm.OverrideGranted = (Permissions)reader.ReadInt32();
            result.Perm.OverrideDenied = (Permissions)reader.ReadInt32();

            return result;
        }

        /// <summary>
        /// Writes one type byte and then that type's own fields. DeserializeObjectInfo switches on
        /// the same byte to choose the reader, so each tag must stay paired with one type on both
        /// sides.
        /// </summary>
        public static void SerializeObjectInfo(
            ObjectInfo objInfo,
            PlasticBinaryWriter writer)
        {
            // Null is encoded as the tag alone, with no fields after it.
            if (objInfo == null)
            {
                writer.WriteByte(255);
                return;
            }

            // Checks run in order and the first match wins. A type that derives from another
            // checked type must therefore be tested before it, or it would be written under the
            // wrong tag.
            if (objInfo is RepositoryServerInfo)
            {
                writer.WriteByte(254);
                ObjectSerialization.SerializeRepositoryServerInfo(
                    objInfo as RepositoryServerInfo, writer);
                return;
            }

            if (objInfo is RepositoryInfo)
            {
                writer.WriteByte(17);

                ObjectSerialization.SerializeRepositoryInfo(
                    objInfo as RepositoryInfo, writer);

                return;
            }

            if (objInfo is BranchInfo)
            {
                writer.WriteByte(1);
                ObjectSerialization.SerializeSingleBranchInfo(
                    objInfo as BranchInfo, writer);
                return;
            }

            if (objInfo is ItemInfo)
            {
                writer.WriteByte(2);
                ObjectSerialization.SerializeSingleItemInfo(
                    objInfo as ItemInfo, writer);
                return;
            }

            if (objInfo is RevisionInfo)
            {
                writer.WriteByte(3);
                ObjectSerialization.SerializeSingleRevisionInfo(
                    objInfo as RevisionInfo, writer);
                return;
            }

            if (objInfo is MarkerInfo)
            {
                writer.WriteByte(8);
                ObjectSerialization.SerializeSingleMarkerInfo(
                    objInfo as MarkerInfo, writer);
                return;
            }

            if (objInfo is LinkInfo)
            {
                writer.WriteByte(9);
                ObjectSerialization.SerializeSingleLinkInfo(
                    objInfo as LinkInfo, writer);
                return;
            }

            if (objInfo is LinkRealizationInfo)
            {
                writer.WriteByte(10);
                SerializeSingleLinkRealizationInfo(
                    objInfo as LinkRealizationInfo, writer);
                return;
            }

            if (objInfo is AttributeInfo)
            {
                writer.WriteByte(11);
                ObjectSerialization.SerializeSingleAttributeInfo(
                    objInfo as AttributeInfo, writer);
                return;
            }

            if (objInfo is AttributeRealizationInfo)
            {
                writer.WriteByte(14);
                SerializeSingleAttributeRealizationInfo(
                    objInfo as AttributeRealizationInfo, writer);
                return;
            }

            if (objInfo is ChangesetInfo)
            {
                writer.WriteByte(15);
                ObjectSerialization.SerializeSingleChangesetInfo(
                    objInfo as ChangesetInfo, writer);
                return;
            }

            if (objInfo is MoveRealizationInfo)
            {
                writer.WriteByte(16);
                SerializeSingleMoveRealizationInfo(
                    objInfo as MoveRealizationInfo, writer);
                return;
            }

            if (objInfo is ReviewInfo)
            {
                writer.WriteByte(18);
                ObjectSerialization.SerializeSingleReviewInfo(
                    objInfo as ReviewInfo, writer);
                return;
            }

            if (objInfo is ReviewCommentInfo)
            {
                writer.WriteByte(19);
                ObjectSerialization.SerializeSingleReviewCommentInfo(
                    objInfo as ReviewCommentInfo, writer);
                return;
            }

            if (objInfo is SecuredPathInfo)
            {
                writer.WriteByte(20);
                ObjectSerialization.SerializeSingleSecuredPathInfo(
                    objInfo as SecuredPathInfo, writer);
                return;
            }

            // The general RepObjectInfo case comes after the specific types so that it only
            // catches objects none of them matched. It writes just the shared fields.
            if (objInfo is RepObjectInfo)
            {
                writer.WriteByte(0);
                ObjectSerialization.SerializeRepObjectInfoFields(
                    objInfo as RepObjectInfo, writer);
                return;
            }

            if (objInfo is TriggerInfo)
            {
                writer.WriteByte(253);
                TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                    objInfo as TriggerInfo, writer, false);
                return;
            }

            // Any type not listed above ends serialization with an exception naming the runtime
            // type.
            throw new System.NotImplementedException(
                string.Format("Can't serialize object {0}", objInfo.GetType().ToString()));
        }

        /// <summary>
        /// Reads the type byte and dispatches to the matching reader. Tag 255 gives null without
        /// reading more.
        /// </summary>
        public static ObjectInfo DeserializeObjectInfo(
            PlasticBinaryReader reader)
        {
            byte token = reader.ReadByte();

            switch (token)
            {
                case 255:
                    return null;
                case 254:
                    return ObjectSerialization.DeserializeRepositoryServerInfo(reader);
                case 17:
                    return ObjectSerialization.DeserializeRepositoryInfo(reader); 
                case 0:
                    // The general case fills only the shared RepObjectInfo fields into a plain
                    // instance.
                    RepObjectInfo result = new RepObjectInfo();
                    ObjectSerialization.DeserializeRepObjectInfoFields(result, reader);
                    return result;
                case 1:
                    return ObjectSerialization.DeserializeSingleBranchInfo(reader);
                case 2:
                    return ObjectSerialization.DeserializeSingleItemInfo(reader);
                case 3:
                    return ObjectSerialization.DeserializeSingleRevisionInfo(reader);
                case 8:
                    return ObjectSerialization.DeserializeSingleMarkerInfo(reader);
                case 9:
                    return ObjectSerialization.DeserializeSingleLinkInfo(reader);
                case 10:
                    return DeserializeSingleLinkRealizationInfo(reader);
                case 11:
                    return ObjectSerialization.DeserializeSingleAttributeInfo(reader);
                case 14:
                    return DeserializeSingleAttributeRealizationInfo(reader);
                case 15:
                    return ObjectSerialization.DeserializeSingleChangesetInfo(reader);
                case 16:
                    return DeserializeSingleMoveRealizationInfo(reader);
                case 18:
                    return ObjectSerialization.DeserializeSingleReviewInfo(reader);
                case 19:
                    return ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
                case 20:
                    return ObjectSerialization.DeserializeSingleSecuredPathInfo(reader);
                case 253:
                    return TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(reader, false);
            }

            // An unrecognized tag throws an exception naming the tag, leaving the reader
            // positioned just after that byte.
            throw new System.NotImplementedException(
                string.Format("Can't deserialize object of type {0}", token));
        }

        /// <summary>
        /// Writes the shared object fields through the manager so the owner goes into its cache. It
        /// then writes the path, tag and branch id list.
        /// </summary>
        internal static void SerializeSecuredPathInfo(
            SerializedObjectManager manager, SecuredPathInfo pathInfo, PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(pathInfo, writer);

            // A null path writes only what the manager produced. The reader returns null at that
            // point.
            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);

            // A null or empty tag is written as an empty string, so after reading Tag is never
            // null.
            if (string.IsNullOrEmpty(pathInfo.Tag))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(pathInfo.Tag);

            // Branch ids are count-prefixed Int64 values. Example: {4, 7} writes 2, 4, 7.
            writer.WriteInt32(pathInfo.BrIds.Length);

            for (int i = 0; i < pathInfo.BrIds.Length; i++)
                writer.WriteInt64(pathInfo.BrIds[i]);
        }

        /// <summary>
        /// Reads the shared fields first. Owner is left as a placeholder for the list reader to
        /// resolve.
        /// </summary>
        internal static SecuredPathInfo DeserializeSecuredPathInfo(
            SerializedObjectManager manager, PlasticBinaryReader reader)
        {
            SecuredPathInfo result = new SecuredPathInfo();
            manager.DeserializeRepObjectInfo(result, reader);

            // An Id of -5 ends the read with null, and no further fields are consumed.
            if (result.Id == -5)
                return null;

            result.Path = reader.ReadString();
            result.Tag = reader.ReadString();

            int count = reader.ReadInt32();

            List<long> brIds = new List<long>();

            for (int i = 0; i < count; i++)
                brIds.Add(reader.ReadInt64());

            result.BrIds = brIds.ToArray();

            return result;
        }

        /// <summary>
        /// Writes shared fields, the attribute id, only the shared fields of the source object,
        /// then name and value.
        /// </summary>
        static void SerializeSingleAttributeRealizationInfo(
            AttributeRealizationInfo attReInfo, PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(attReInfo, writer);

            if (attReInfo == null)
                return;

            writer.WriteInt64(attReInfo.IdAttribute);

            // Only the shared RepObjectInfo fields of the source are written, with no type tag.
            // The reader rebuilds it as a plain RepObjectInfo, so subtype details are not carried.
            ObjectSerialization.SerializeRepObjectInfoFields(attReInfo.SourceObject, writer);

            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        static AttributeRealizationInfo DeserializeSingleAttributeRealizationInfo
            (PlasticBinaryReader reader)
        {
            AttributeRealizationInfo result = new AttributeRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(result, reader);

            // An Id of -5 ends the read with null, so none of the attribute fields are consumed.
            if (result.Id == -5)
                return null;

            result.IdAttribute = reader.ReadInt64();

            result.SourceObject = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(result.SourceObject, reader);

            result.AttributeName = reader.ReadString();
            result.Value = reader.ReadString();

            return result;
        }

        /// <summary>
        /// Writes shared fields, link id and link name. Each endpoint then goes through the tagged
        /// dispatcher, so an endpoint can be any supported type or null.
        /// </summary>
        static void SerializeSingleLinkRealizationInfo(
            LinkRealizationInfo lnkInfo, PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteInt64(lnkInfo.IdLink);

            // A null or empty link name is written as an empty string, so LinkName is never null
            // after reading.
            if (string.IsNullOrEmpty(lnkInfo.LinkName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(lnkInfo.LinkName);

            // The tagged endpoint write recurses into SerializeObjectInfo, and the reader mirrors
            // it via DeserializeObjectInfo.
            SerializeObjectInfo(lnkInfo.SourceObject, writer);
            SerializeObjectInfo(lnkInfo.DestinationObject, writer);
        }

        static LinkRealizationInfo DeserializeSingleLinkRealizationInfo(PlasticBinaryReader reader)
        {
            LinkRealizationInfo result = new LinkRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == -5)
                return null;

            result.IdLink = reader.ReadInt64();
            result.LinkName = reader.ReadString();
            // Each endpoint is cast to RepObjectInfo. A null endpoint, tag 255, passes through the
            // cast as null.
            result.SourceObject = (RepObjectInfo)DeserializeObjectInfo(reader);
            result.DestinationObject = (RepObjectInfo)DeserializeObjectInfo(reader);

            return result;
        }

        /// <summary>
        /// Writes shared fields, the item id, then the source directory revision and path, followed
        /// by the destination directory revision and path.
        /// </summary>
        static void SerializeSingleMoveRealizationInfo(MoveRealizationInfo mvInfo, PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteInt64(mvInfo.ItemId);

            // Revisions go through the revision writer directly, with no type tag, so the reader
            // calls the revision reader in the same position.
            ObjectSerialization.SerializeSingleRevisionInfo(mvInfo.SrcDirRev, writer);
            writer.WriteString(mvInfo.SrcCmPath);

            ObjectSerialization.SerializeSingleRevisionInfo(mvInfo.DstDirRev, writer);
            writer.WriteString(mvInfo.DstCmPath);
        }

        /// <summary>
        /// Reads fields in the order SerializeSingleMoveRealizationInfo writes them. An Id of -5
        /// stops the read early with null.
        /// </summary>
        static MoveRealizationInfo DeserializeSingleMoveRealizationInfo(PlasticBinaryReader reader)
        {
            MoveRealizationInfo result = new MoveRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == -5)
                return null;

            result.ItemId = reader.ReadInt64();
            result.SrcDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
            result.SrcCmPath = reader.ReadString();
            result.DstDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
            result.DstCmPath = reader.ReadString();

            return result;
        }
    }
}

/*
 * Converts repository metadata objects to and from a PlasticBinaryWriter/PlasticBinaryReader
 * stream, with each reader consuming fields in exactly the order its writer produced them.
 * Single-object methods write the shared RepObjectInfo fields first through
 * SerializeRepObjectInfoFields, where a null object shrinks to the NULL_OBJECT_ID marker, and
 * their readers return null when they meet it. Array methods write an Int32 count and then each
 * item through a SerializedObjectManager built on a fresh owners Hashtable. That table follows as
 * one trailing block. Array readers take the items, then the owners array, and only then resolve
 * each item's Owner against it. Counts read back go through ReadCount, which rejects negatives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ObjectSerialization
    {
        /// <summary>
        /// Written in place of an object's Id to mark a null object. Every reader here that finds
        /// this value in the Id slot stops and returns null without reading the rest of the record.
        /// </summary>
        const long NULL_OBJECT_ID = -5L;

        #region RepositoryServerInfo

        /// <summary>
        /// Writes the server name and then the owner SEID. DeserializeRepositoryServerInfo reads
        /// them back in that order, so the two methods must change together.
        /// </summary>
        public static void SerializeRepositoryServerInfo(RepositoryServerInfo repServerInfo, PlasticBinaryWriter writer)
        {
            writer.WriteString(repServerInfo.ServerName);
            SerializedSecurityObjectManager.SerializeSEID(repServerInfo.Owner, writer);
        }

        public static RepositoryServerInfo DeserializeRepositoryServerInfo(PlasticBinaryReader reader)
        {
            RepositoryServerInfo repSrvInfo = new RepositoryServerInfo();

            repSrvInfo.ServerName = reader.ReadString();

            repSrvInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return repSrvInfo;
        }

        #endregion

        #region RepositoryInfo

        /// <summary>
        /// Field order is owner SEID, RepId, name, internal server name, then GUID.
        /// DeserializeRepositoryInfo reads in exactly this order.
        /// </summary>
        public static void SerializeRepositoryInfo(
            RepositoryInfo repInfo, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(
                repInfo.Owner, writer);

            SerializedObjectManager.SerializeRepId(repInfo.Id, writer);
            writer.WriteString(repInfo.Name);

            string internalServerName = repInfo.GetInternalServerName();

            // A null internal server name is sent as an empty string, so the reader gets "" rather
            // than null.
            if (internalServerName == null)
                internalServerName = string.Empty;

            writer.WriteString(internalServerName);

            SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);
        }

        /// <summary>
        /// Fields are read into locals first and handed to CreateRepositoryInfoFromNetwork in one
        /// call, rather than being set one by one on a new object.
        /// </summary>
        public static RepositoryInfo DeserializeRepositoryInfo(
            PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(
                reader);

            RepId repId = SerializedObjectManager.DeserializeRepId(reader);
            // The name comes before the server name, matching the order the writer used.
            string name = reader.ReadString(); string serverName = reader.ReadString();
            Guid guid = SerializedObjectManager.DeserializeGUID(reader);

            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                repId, name, serverName, guid, owner);
        }
        #endregion

        #region LinkInfo
        /// <summary>
        /// Layout is an Int32 count, each link through the manager, then the owners block. The
        /// manager shares ownersTable, and the table is written only after the loop. Whatever
        /// owners it collects while the items are written therefore go out once, after all of them.
        /// </summary>
        public static void SerializeLinkInfoArray(
            LinkInfo[] lnkInfos, PlasticBinaryWriter writer)
        {
            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            // A null or empty array is written as a bare 0 with no owners block.
            // DeserializeLinkInfoArray returns on 0 before reading owners, so both sides stay
            // aligned.
            if (lnkInfos == null || lnkInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(lnkInfos.Length);

            for (int i = 0; i < lnkInfos.Length; i++)
            {
                manager.SerializeLinkInfo(lnkInfos[i], writer);
            }

            SerializationHelper ownerHelper = new SerializationHelper();
            ownerHelper.SerializeSEIDHashtable(ownersTable, writer);
        }

        public static LinkInfo[] DeserializeLinkInfoArray(PlasticBinaryReader reader)
        {
            // A corrupt negative count throws InvalidDataException here instead of being treated
            // like an empty array.
            int count = ReadCount(reader);
            if (count == 0)
            {
                return new LinkInfo[0];
            }

            List<LinkInfo> lnkInfoList = new List<LinkInfo>();

            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            for (int i = 0; i < count; i++)
            {
                // The as cast turns a null from the manager, or anything that is not a LinkInfo,
                // into a null entry. Such entries stay in the array and are skipped when owners
                // are resolved.
                lnkInfoList.Add(manager.DeserializeLinkInfo(reader) as LinkInfo);
            }

            LinkInfo[] lnkInfos = lnkInfoList.ToArray();

            SerializationHelper ownerHelper = new SerializationHelper();
            // The owners array sits after every item in the stream, so it can only be read once
            // the loop has consumed all items. Reading it earlier would misalign everything after
            // it.
            SEID[] ownersArray = ownerHelper.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                // Each Owner read inside an item is passed with ownersArray to ResolveSEIDField,
                // and the returned SEID replaces it.
                if (lnkInfos[i] != null)
                    lnkInfos[i].Owner = ownerHelper.ResolveSEIDField(
                        lnkInfos[i].Owner, ownersArray);
            }
            return lnkInfos;
        }
        #endregion

        #region BranchInfo

        /// <summary>
        /// bSerializeGuid is written as a bool right after the count, and when set it adds a GUID
        /// after each non-null branch. Example with two branches and the flag set: Int32 2, bool
        /// true, branch 0, GUID 0, branch 1, GUID 1, owners block.
        /// </summary>
        public static void SerializeBranchInfoArray(
            BranchInfo[] branchInfos, PlasticBinaryWriter writer, bool bSerializeGuid)
        {
            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            // Null and empty arrays both write a lone 0, with neither the GUID flag nor an owners
            // block.
            if (branchInfos == null)
            {
                writer.WriteInt32(0);
                return;
            }

            int count = branchInfos.Length;

            if (count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(count);

            writer.WriteBool(bSerializeGuid);

            for (int i = 0; i < count; i++)
            {
                manager.SerializeBranchInfo(branchInfos[i], writer);

                // The GUID is skipped for a null branch. The reader mirrors this by reading a GUID
                // only for a non-null branch, so the two null checks must agree.
                if (bSerializeGuid && branchInfos[i] != null)
                    SerializedObjectManager.SerializeGUID(branchInfos[i].GUID, writer);
            }

            SerializationHelper ownerHelper = new SerializationHelper();
            ownerHelper.SerializeSEIDHashtable(ownersTable, writer);
        }

        public static BranchInfo[] DeserializeBranchInfoArray(PlasticBinaryReader reader)
        {
            int count = ReadCount(reader);
            if (count == 0)
            {
                return new BranchInfo[0];
            }

            // The flag exists in the stream only when the count is non-zero, which is why it is
            // read after the zero check.
            bool bIsGuidInfoIncluded = reader.ReadBoolean();

            List<BranchInfo> branchInfoList = new List<BranchInfo>();

            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            SerializationHelper ownerHelper = new SerializationHelper();

            for (int i = 0; i < count; i++)
            {
                // A null or non-BranchInfo result becomes a null entry, which gets no GUID and no
                // owner resolution.
                BranchInfo branchInfo = manager.DeserializeBranchInfo(reader) as BranchInfo;

                if (bIsGuidInfoIncluded && branchInfo != null)
                    branchInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);

                branchInfoList.Add(branchInfo);
            }

            BranchInfo[] branchInfos = branchInfoList.ToArray();

            // The owners block follows all branches and their GUIDs, so it is read only after the
            // loop.
            SEID[] ownersArray = ownerHelper.DeserializeSEIDArray(reader);

            foreach (BranchInfo branchInfo in branchInfos)
            {
                if (branchInfo != null)
                    branchInfo.Owner = ownerHelper.ResolveSEIDField(
                        branchInfo.Owner, ownersArray);
            }

            return branchInfos;
        }

        #endregion

        #region AttributeRealizationInfo

        /// <summary>
        /// Uses the same count, items, owners layout as the other arrays. Each item goes through
        /// SerializeAttributeRealizationInfo, which writes both the realization and its source
        /// object through the shared manager.
        /// </summary>
        public static void SerializeAttributeRealizationInfoArray(
            AttributeRealizationInfo[] attInfos,
            PlasticBinaryWriter writer)
        {
            // An empty or null array writes only 0 and no owners block, matching the early return
            // in the reader.
            if (attInfos == null || attInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(attInfos.Length);

            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            SerializationHelper ownerHelper = new SerializationHelper();

            foreach (AttributeRealizationInfo attInfo in attInfos)
            {
                SerializeAttributeRealizationInfo(manager, attInfo, writer);
            }

            ownerHelper.SerializeSEIDHashtable(ownersTable, writer);
        }

        public static AttributeRealizationInfo[] DeserializeAttributeRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            int count = ReadCount(reader);
            if (count == 0)
            {
                return new AttributeRealizationInfo[0];
            }

            List<AttributeRealizationInfo> attInfoList = new List<AttributeRealizationInfo>();

            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            SerializationHelper ownerHelper = new SerializationHelper();

            for (int i = 0; i < count; i++)
            {
                attInfoList.Add(DeserializeAttributeRealizationInfo(manager, reader));
            }

            AttributeRealizationInfo[] attInfos = attInfoList.ToArray();

            SEID[] ownersArray = ownerHelper.DeserializeSEIDArray(reader);

            // Both the realization's own Owner and its SourceObject's Owner are resolved, since
            // both were written through the manager against the same owners block.
            foreach (AttributeRealizationInfo attInfo in attInfos)
            {
                if (attInfo != null)
                {
                    attInfo.Owner = ownerHelper.ResolveSEIDField(
                        attInfo.Owner, ownersArray);
                    // DeserializeAttributeRealizationInfo sets SourceObject on every non-null
                    // result, so it can be dereferenced here.
                    attInfo.SourceObject.Owner = ownerHelper.ResolveSEIDField(
                        attInfo.SourceObject.Owner, ownersArray);
                }
            }

            return attInfos;
        }

        #endregion

        #region ReplicationSourceInfo

        /// <summary>
        /// Only a count and the entries are written, with no owners block. A null entry becomes a
        /// single NULL_OBJECT_ID.
        /// </summary>
        public static void SerializeReplicationSourceInfoArray(
            ReplicationSourceInfo[] repSrcInfos, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(repSrcInfos.Length);

            for (int i = 0; i < repSrcInfos.Length; i++)
            {
                SerializeReplicationSourceInfo(repSrcInfos[i], writer);
            }
        }

        public static ReplicationSourceInfo[] DeserializeReplicationSourceInfoArray(
            PlasticBinaryReader reader)
        {
            // No early return for zero is needed, because nothing follows the entries in this
            // layout.
            int count = ReadCount(reader);

            List<ReplicationSourceInfo> repSrcInfos = new
                List<ReplicationSourceInfo>();

            for (int i = 0; i < count; i++)
            {
                repSrcInfos.Add(DeserializeReplicationSourceInfo(reader));
            }

            return repSrcInfos.ToArray();
        }

        #endregion

        #region ChangesetInfo 

        /// <summary>
        /// Unlike the link and branch writers, this always writes the count and the owners block,
        /// even for an empty array. DeserializeChangesetInfoArray likewise always reads the owners
        /// block.
        /// </summary>
        public static void SerializeChangesetInfoArray(
            ChangesetInfo[] csetInfos, PlasticBinaryWriter writer)
        {
            Hashtable ownersTable = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            writer.WriteInt32(csetInfos.Length);

            for (int i = 0; i < csetInfos.Length; i++)
            {
                manager.SerializeChangesetInfo(csetInfos[i], writer);
            }

            SerializationHelper ownerHelper = new SerializationHelper();
            ownerHelper.SerializeSEIDHashtable(ownersTable, writer);
        }

        public static ChangesetInfo[] DeserializeChangesetInfoArray(PlasticBinaryReader reader)
        {
            int count = ReadCount(reader);

            List<ChangesetInfo> csetInfoList = new List<ChangesetInfo>();

            Hashtable ownersTable = null;
            SerializedObjectManager manager = new SerializedObjectManager(
                ownersTable, true, true);

            for (int i = 0; i < count; i++)
            {
                csetInfoList.Add(manager.DeserializeChangesetInfo(reader) as ChangesetInfo);
            }

            ChangesetInfo[] csetInfos = csetInfoList.ToArray();

            SerializationHelper ownerHelper = new SerializationHelper();
            // The owners block is read unconditionally, including when count is 0, because the
            // writer always emits it.
            SEID[] ownersArray = ownerHelper.DeserializeSEIDArray(reader);

            for (int i = 0; i < count; i++)
            {
                if (csetInfos[i] != null)
                    csetInfos[i].Owner = ownerHelper.ResolveSEIDField(
                        csetInfos[i].Owner, ownersArray);
            }

            return csetInfos;
        }

        #endregion

        #region RevInfo

        /// <summary>
        /// Layout is the common RepObjectInfo fields, then branch id, changeset, hash, item id,
        /// parent id, size, and type as Int16. For null, only the marker from
        /// SerializeRepObjectInfoFields goes out, so the early return must come after that call.
        /// </summary>
        public static void SerializeSingleRevisionInfo(RevisionInfo revInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(revInfo, writer);

            if (revInfo == null)
                return;

            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            // A null hash is sent as an empty string and reads back as "".
            if (revInfo.Hash == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revInfo.Hash);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.Size);
            // The type is narrowed to Int16, and the reader casts it back to EnumRevisionType.
            writer.WriteInt16((short)revInfo.Type);
        }

        /// <summary>
        /// The common fields are read into a new object first. When its Id is the null marker
        /// nothing else was written, so returning null here keeps the stream aligned for what
        /// follows.
        /// </summary>
        public static RevisionInfo DeserializeSingleRevisionInfo(PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = new RevisionInfo();

            DeserializeRepObjectInfoFields(revInfo, reader);

            if (revInfo.Id == NULL_OBJECT_ID)
                return null;

            revInfo.BranchId = reader.ReadInt64();
            revInfo.Changeset = reader.ReadInt64();
            revInfo.Hash = reader.ReadString();
            revInfo.ItemId = reader.ReadInt64();
            revInfo.ParentId = reader.ReadInt64();
            revInfo.Size = reader.ReadInt64();
            revInfo.Type = (EnumRevisionType)reader.ReadInt16();

            return revInfo;
        }

        #endregion

        /// <summary>
        /// Writes the shared prefix used by every single-object method: Id, RepId, comment, GUID,
        /// timestamp ticks, and owner SEID. A null object becomes only the Int64 marker.
        /// </summary>
        public static void SerializeRepObjectInfoFields(
            RepObjectInfo repObjInfo, PlasticBinaryWriter writer)
        {
            if (repObjInfo == null)
            {
                writer.WriteInt64(NULL_OBJECT_ID);
                return;
            }

            writer.WriteInt64(repObjInfo.Id);
            SerializedObjectManager.SerializeRepId(repObjInfo.RepId, writer);

            // A null comment is sent as an empty string, so it reads back as "".
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            SerializedObjectManager.SerializeGUID(repObjInfo.GUID, writer);
            // Only Ticks are written, so DateTimeKind is not carried. The reader builds new
            // DateTime(ticks), which has Kind Unspecified.
            writer.WriteInt64(repObjInfo.UtcTimeStamp.Ticks);

            SerializedSecurityObjectManager.SerializeSEID(
                repObjInfo.Owner, writer);
        }

        /// <summary>
        /// The object must be non-null and is filled in place. When Id equals the marker, the
        /// method returns with the other fields left as the new object had them, and callers test
        /// Id to detect this.
        /// </summary>
        public static void DeserializeRepObjectInfoFields(RepObjectInfo repObjInfo, PlasticBinaryReader reader)
        {
            repObjInfo.Id = reader.ReadInt64();

            if (repObjInfo.Id == NULL_OBJECT_ID)
                return;

            repObjInfo.RepId = SerializedObjectManager.DeserializeRepId(reader);

            repObjInfo.Comment = reader.ReadString();
            repObjInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            repObjInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());

            repObjInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }

        #region ChangesetInfo

        /// <summary>
        /// Layout after the common fields is branch id, root revision id, changeset id, parent id,
        /// then bIsComplete as a bool.
        /// </summary>
        public static void SerializeSingleChangesetInfo(
            ChangesetInfo csetInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(csetInfo, writer);

            if (csetInfo == null)
                return;

            writer.WriteInt64(csetInfo.BranchId);
            writer.WriteInt64(csetInfo.RootRevId);
            writer.WriteInt64(csetInfo.ChangesetId);
            writer.WriteInt64(csetInfo.ParentId);
            writer.WriteBool(csetInfo.bIsComplete);
        }

        public static ChangesetInfo DeserializeSingleChangesetInfo(PlasticBinaryReader reader)
        {
            ChangesetInfo csetInfo = new ChangesetInfo();

            DeserializeRepObjectInfoFields(csetInfo, reader);

            if (csetInfo.Id == NULL_OBJECT_ID)
                return null;

            // These are read in the writer's order, with the bool last.
            csetInfo.BranchId = reader.ReadInt64();
            csetInfo.RootRevId = reader.ReadInt64();
            csetInfo.ChangesetId = reader.ReadInt64();
            csetInfo.ParentId = reader.ReadInt64();
            csetInfo.bIsComplete = reader.ReadBoolean();

            return csetInfo;
        }
        #endregion

        #region BranchInfo

        /// <summary>
        /// Layout after the common fields is name, parent branch, then changeset.
        /// </summary>
        public static void SerializeSingleBranchInfo(
            BranchInfo branchInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(branchInfo, writer);

            if (branchInfo == null)
                return;

            writer.WriteString(branchInfo.Name);
            writer.WriteInt64(branchInfo.ParentBranch);
            writer.WriteInt64(branchInfo.Changeset);
        }

        public static BranchInfo DeserializeSingleBranchInfo(PlasticBinaryReader reader)
        {
            BranchInfo branchInfo = new BranchInfo();

            DeserializeRepObjectInfoFields(branchInfo, reader);

            if (branchInfo.Id == NULL_OBJECT_ID)
                return null;

            branchInfo.Name = reader.ReadString();
            branchInfo.ParentBranch = reader.ReadInt64();
            branchInfo.Changeset = reader.ReadInt64();

            return branchInfo;
        }

        #endregion

        #region LinkInfo

        /// <summary>
        /// A link carries only its name after the common fields.
        /// </summary>
        public static void SerializeSingleLinkInfo(
            LinkInfo lnkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        public static LinkInfo DeserializeSingleLinkInfo(PlasticBinaryReader reader)
        {
            LinkInfo lnkInfo = new LinkInfo();

            DeserializeRepObjectInfoFields(lnkInfo, reader);

            if (lnkInfo.Id == NULL_OBJECT_ID)
                return null;

            lnkInfo.Name = reader.ReadString();

            return lnkInfo;
        }

        #endregion

        #region ItemInfo

        /// <summary>
        /// An item carries its name and then its type as Int16 after the common fields.
        /// </summary>
        public static void SerializeSingleItemInfo(
            ItemInfo itemInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(itemInfo, writer);

            if (itemInfo == null)
                return;

            // A null name is sent as an empty string and reads back as "".
            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);

            writer.WriteInt16((short)itemInfo.Type);
        }

        public static ItemInfo DeserializeSingleItemInfo(PlasticBinaryReader reader)
        {
            ItemInfo itemInfo = new ItemInfo();

            DeserializeRepObjectInfoFields(itemInfo, reader);

            if (itemInfo.Id == NULL_OBJECT_ID)
                return null;

            itemInfo.Name = reader.ReadString();
            // The Int16 is cast back to EnumItemType.
            itemInfo.Type = (EnumItemType)reader.ReadInt16();

            return itemInfo;
        }

        #endregion

        #region MarkerInfo

        /// <summary>
        /// For markers the changeset comes before the name, and the reader follows the same order.
        /// </summary>
        public static void SerializeSingleMarkerInfo(MarkerInfo mkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(mkInfo, writer);

            if (mkInfo == null)
                return;

            writer.WriteInt64(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        public static MarkerInfo DeserializeSingleMarkerInfo(PlasticBinaryReader reader)
        {
            MarkerInfo mkInfo = new MarkerInfo();

            DeserializeRepObjectInfoFields(mkInfo, reader);

            if (mkInfo.Id == NULL_OBJECT_ID)
                return null;

            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();

            return mkInfo;
        }

        #endregion

        #region AttributeInfo

        /// <summary>
        /// An attribute carries only its name after the common fields.
        /// </summary>
        public static void SerializeSingleAttributeInfo(
            AttributeInfo attInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(attInfo, writer);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        public static AttributeInfo DeserializeSingleAttributeInfo(
            PlasticBinaryReader reader)
        {
            AttributeInfo attInfo = new AttributeInfo();

            DeserializeRepObjectInfoFields(attInfo, reader);

            if (attInfo.Id == NULL_OBJECT_ID)
                return null;

            attInfo.Name = reader.ReadString();

            return attInfo;
        }

        #endregion

        #region ReviewInfo

        /// <summary>
        /// Layout after the common fields is title, assignee SEID, FIdAssignee, status as Int32,
        /// target id, target type as Int32, modified timestamp ticks, then mDateClosed as UInt64.
        /// </summary>
        public static void SerializeSingleReviewInfo(
            ReviewInfo rvwInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(rvwInfo, writer);

            if (rvwInfo == null)
                return;

            writer.WriteString(rvwInfo.Title);
            SerializedSecurityObjectManager.SerializeSEID(
                rvwInfo.Assignee, writer);
            writer.WriteInt64(rvwInfo.FIdAssignee);
            writer.WriteInt32(rvwInfo.StatusId);
            writer.WriteInt64(rvwInfo.TargetId);
            writer.WriteInt32((int)rvwInfo.TargetType);
            // Only Ticks are sent, as with UtcTimeStamp, so the read-back DateTime has Kind
            // Unspecified.
            writer.WriteInt64(rvwInfo.UtcModifiedTimeStamp.Ticks);
            // mDateClosed goes out as a raw UInt64, not through DateTime.
            writer.WriteUInt64(rvwInfo.mDateClosed);
        }

        public static ReviewInfo DeserializeSingleReviewInfo(
            PlasticBinaryReader reader)
        {
            ReviewInfo rvwInfo = new ReviewInfo();

            DeserializeRepObjectInfoFields(rvwInfo, reader);

            if (rvwInfo.Id == NULL_OBJECT_ID)
                return null;

            rvwInfo.Title = reader.ReadString();
            rvwInfo.Assignee = SerializedSecurityObjectManager.DeserializeSEID(
                reader);
            rvwInfo.FIdAssignee = reader.ReadInt64();
            rvwInfo.StatusId = reader.ReadInt32();
            rvwInfo.TargetId = reader.ReadInt64();
            // The Int32 is cast back to ObjectType.
            rvwInfo.TargetType = (ObjectType)reader.ReadInt32();
            rvwInfo.UtcModifiedTimeStamp = new DateTime(reader.ReadInt64());
            rvwInfo.mDateClosed = reader.ReadUInt64();

            return rvwInfo;
        }
        #endregion

        #region ReviewCommentInfo

        /// <summary>
        /// A review comment carries review id, revision id, then location spec after the common
        /// fields.
        /// </summary>
        public static void SerializeSingleReviewCommentInfo(
            ReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(commentInfo, writer);

            if (commentInfo == null)
                return;

            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        public static ReviewCommentInfo DeserializeSingleReviewCommentInfo(
            PlasticBinaryReader reader)
        {
            ReviewCommentInfo commentInfo = new ReviewCommentInfo();

            DeserializeRepObjectInfoFields(commentInfo, reader);

            if (commentInfo.Id == NULL_OBJECT_ID)
                return null;

            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();

            return commentInfo;
        }
        #endregion

        #region SecuredPathInfo

        /// <summary>
        /// Layout after the common fields is path, tag, an Int32 count of branch ids, then each id
        /// as Int64. Example: BrIds {7, 9} writes 2, 7, 9.
        /// </summary>
        public static void SerializeSingleSecuredPathInfo(SecuredPathInfo pathInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);
            // A null or empty tag is written as "", so the reader always gets "" in either case.
            if (string.IsNullOrEmpty(pathInfo.Tag))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(pathInfo.Tag);

            // BrIds is dereferenced here, so a non-null path info needs a non-null BrIds array.
            writer.WriteInt32(pathInfo.BrIds.Length);

            for (int i = 0; i < pathInfo.BrIds.Length; i++)
            {
                writer.WriteInt64(pathInfo.BrIds[i]);
            }
        }

        public static SecuredPathInfo DeserializeSingleSecuredPathInfo(
            PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = new SecuredPathInfo();

            DeserializeRepObjectInfoFields(pathInfo, reader);

            if (pathInfo.Id == NULL_OBJECT_ID)
                return null;

            pathInfo.Path = reader.ReadString();
            pathInfo.Tag = reader.ReadString();
            // ReadCount rejects a negative count before any branch ids are read.
            int count = ReadCount(reader);

            List<long> brIds = new List<long>();

            for (int i = 0; i < count; i++)
            {
                brIds.Add(reader.ReadInt64());
            }

            pathInfo.BrIds = brIds.ToArray();

            return pathInfo;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads an Int32 and returns it unless it is negative. For example, 0 returns 0, while -1
        /// throws InvalidDataException with message "Invalid element count: -1".
        /// </summary>
        static int ReadCount(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count < 0)
                throw new InvalidDataException(
                    "Invalid element count: " + count);

            return count;
        }

        /// <summary>
        /// Writes Id, server, repository name, then GUID. A null entry becomes only the marker.
        /// </summary>
        internal static void SerializeReplicationSourceInfo(
            ReplicationSourceInfo repSrcInfo, PlasticBinaryWriter writer)
        {
            if (repSrcInfo == null)
            {
                writer.WriteInt64(NULL_OBJECT_ID);
                return;
            }

            writer.WriteInt64(repSrcInfo.Id);
            writer.WriteString(repSrcInfo.Server);
            writer.WriteString(repSrcInfo.RepositoryName);
            SerializedObjectManager.SerializeGUID(
                repSrcInfo.GUID, writer);
        }

        internal static ReplicationSourceInfo DeserializeReplicationSourceInfo(
            PlasticBinaryReader reader)
        {
            // The Id is read into a local before any object is created, so a null entry allocates
            // nothing and reads nothing more.
            long id = reader.ReadInt64();

            if (id == NULL_OBJECT_ID)
                return null;

            ReplicationSourceInfo repSrcInfo = new ReplicationSourceInfo();

            repSrcInfo.Id = id;
            repSrcInfo.Server = reader.ReadString();
            repSrcInfo.RepositoryName = reader.ReadString();
            repSrcInfo.GUID = SerializedObjectManager.DeserializeGUID(
                reader);

            return repSrcInfo;
        }

        /// <summary>
        /// Uses the manager's SerializeRepObjectInfo instead of SerializeRepObjectInfoFields, so
        /// the common fields of both the realization and its source object go through the manager
        /// tied to the array's owners table. Layout is realization fields, IdAttribute, source
        /// object fields, attribute name, then value.
        /// </summary>
        static void SerializeAttributeRealizationInfo(
            SerializedObjectManager manager,
            AttributeRealizationInfo attReInfo,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(attReInfo, writer);

            // For a null realization only what the manager writes for it goes out. The reader
            // detects this case through the Id.
            if (attReInfo == null)
                return;

            writer.WriteInt64(attReInfo.IdAttribute);

            manager.SerializeRepObjectInfo(attReInfo.SourceObject, writer);
            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        /// <summary>
        /// Reads in the writer's order. SourceObject is created as a plain RepObjectInfo before
        /// being filled, so on the read side its type is RepObjectInfo whatever it was when
        /// written.
        /// </summary>
        static AttributeRealizationInfo DeserializeAttributeRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            AttributeRealizationInfo attInfo = new AttributeRealizationInfo();

            manager.DeserializeRepObjectInfo(attInfo, reader);

            if (attInfo.Id == NULL_OBJECT_ID)
                return null;

            attInfo.IdAttribute = reader.ReadInt64();

            attInfo.SourceObject = new RepObjectInfo();

            manager.DeserializeRepObjectInfo(
                attInfo.SourceObject, reader);

            attInfo.AttributeName = reader.ReadString();
            attInfo.Value = reader.ReadString();

            return attInfo;
        }
        #endregion
    }
}

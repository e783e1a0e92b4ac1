/*
 * Writes repository objects, xlinks, diffs and merge conflicts to a binary writer and reads them
 * back in the same field order, so each Serialize method and its Deserialize partner must change
 * together. The object records share one header written by SerializeRepObjectInfo: a null object
 * becomes the lone Int64 ID_FOR_NULL_OBJECT, and each reader returns null when its header read
 * yields that id. Constructor settings decide whether owners go out as Int16 indexes from the SEID
 * cache and whether the RepId is on the wire, so writer and reader need matching settings. Merge
 * conflicts nest diffs, which nest revisions or xlinks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Locks;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Triggers;
using Codice.CM.Common.Xml;

using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Class to manage the serialization and deserialization of objects.
    /// </summary>
    public class SerializedObjectManager
    {
        /////////////////////////////////////////////////////////////////////

        enum MergeConflictSerializedType : byte
        {
            /// <summary>
            /// Type tags written as the first byte of a merge conflict record by
            /// MergeConflictBuilder.GetTypeToSerialize and mapped back by
            /// GetMergeConflictFromSerializedType; changing a value makes data already written
            /// under the old value decode as a different conflict type or fail.
            /// </summary>
            IntermediateFileConflict = 201,
            FileConflict = 202,
            EvilTwinConflict = 203,
            AddMoveConflict = 204,
            WritableXlinkConflict = 205,
            ReadonlyXlinkConflict = 206,
            DivergentMoveConflict = 207,
            CycleMoveConflict = 208,
            ChangeDeleteConflict = 209,
            LoadedTwiceConflict = 210,
            MoveSourceDeleteConflict = 211,
            MoveDeleteConflict = 212
        }

        /// <summary>
        /// Status bytes written instead of the plain DiffNodeStatus value when the diff is a
        /// DiffXlinkChanged. GetSerializedStatus treats a byte as one of these only when it is not
        /// a defined DiffNodeStatus value, so these codes must stay outside that enum's values.
        /// </summary>
        private enum DiffSerializedNodeStatus : byte
        {
            AddedXlink = 201,
            DeletedXlink = 202,
            ChangedXlink = 203
        }

        /////////////////////////////////////////////////////////////////////

        public const long ID_FOR_NULL_OBJECT = -5;
        public const long ID_FOR_NONNULL_OBJECT = -7;

        /// <summary>
        /// Sentinel GUID written in place of a null xlink; DeserializeXlink returns null when its
        /// leading GUID equals it, so a real xlink cannot carry this GUID and still read back as an
        /// xlink.
        /// </summary>
        internal static Guid GUID_FOR_NULL_OBJECT = Guid.Empty;

        /// <summary>
        /// Written in the file revision id slot of a ChildItem to mark that an xlink record follows
        /// instead of a name and directory flag; DeserializeChildItem switches on it, so no real
        /// file revision id may equal it.
        /// </summary>
        private const long CHILD_XLINK_ID = -123;

        /// <summary>
        /// Maps SEIDs to Int16 indexes through SerializationHelper; when null, owners and assignees
        /// are not written as indexes.
        /// </summary>
        private System.Collections.Hashtable mSeidCache;
        /// <summary>
        /// Controls whether SerializeRepObjectInfo writes and DeserializeRepObjectInfo reads the
        /// RepId; both ends must agree or every later field is shifted by the two UInt32 values of
        /// the RepId.
        /// </summary>
        private bool mbSerializeRepId = true;
        /// <summary>
        /// Read-side switch: DeserializeRepObjectInfo and DeserializeReviewInfo read an Int16 owner
        /// or assignee index when this is true.
        /// </summary>
        private bool mbSerializeSeid = true;

        /////////////////////////////////////////////////////////////////////


        public SerializedObjectManager(System.Collections.Hashtable seidCache,
            bool bSerializeRepId,
            bool bSerializeSeid)
        {
            // Writing decides on the owner index by whether this cache is null, while reading
            // decides by bSerializeSeid, so an instance that writes with a cache must be matched
            // by a reading instance built with bSerializeSeid true.
            mSeidCache = seidCache;

            mbSerializeRepId = bSerializeRepId;
            mbSerializeSeid = bSerializeSeid;
        }


        /////////////////////////////////////////////////////////////////////
        public bool HasToSerializeSeid()
        {
            return mbSerializeSeid;
        }


        /////////////////////////////////////////////////////////////////////
        public short GetSeidIndex(SEID seid)
        {
            // Without a cache no index can be resolved, so -1 is returned in place of a cache
            // slot.
            if (mSeidCache == null)
                return -1;

            return SerializationHelper.GetObjectIdFromCache(seid, mSeidCache);
        }


        #region RepObject management

        /////////////////////////////////////////////////////////////////////

        public void SerializeRepObjectInfo(RepObjectInfo repObjInfo, PlasticBinaryWriter writer)
        {
            // Uses the object's own UtcTimeStamp (DateTime.MinValue for null, which is never
            // written); the overload below lets a caller put a different timestamp on the wire.
            SerializeRepObjectInfo(repObjInfo, GetTimeStamp(repObjInfo), writer);
        }

        /////////////////////////////////////////////////////////////////////
        public void SerializeRepObjectInfo(
            RepObjectInfo repObjInfo, DateTime timestamp, PlasticBinaryWriter writer)
        {
            // A null object is encoded as the single Int64 sentinel and nothing else; each derived
            // Serialize method checks for null after this call so it writes no further fields.
            // Example: a null BranchInfo produces one Int64 of -5, and DeserializeBranchInfo
            // returns null after reading it.
            if (repObjInfo == null)
            {
                writer.WriteInt64(ID_FOR_NULL_OBJECT);
                return;
            }

            writer.WriteInt64(repObjInfo.Id);

            // A null comment is written as an empty string, so it reads back as empty, not null.
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            // The owner index is written only when a cache was supplied; the reader decides by
            // mbSerializeSeid, so the two settings must line up.
            if (mSeidCache != null)
            {
                writer.WriteInt16(
                    SerializationHelper.GetObjectIdFromCache(repObjInfo.Owner, mSeidCache));
            }

            // RepId goes out as two UInt32 values, Id then ModuleId.
            if (mbSerializeRepId)
                SerializeRepId(repObjInfo.RepId, writer);

            // Ticks are written as an unsigned 64-bit value; the reader takes the same 64 bits
            // back as Int64 and rebuilds the DateTime from the tick count alone, so the DateTime
            // Kind is not carried.
            writer.WriteUInt64((UInt64)timestamp.Ticks);
        }

        /////////////////////////////////////////////////////////////////////

        public void DeserializeRepObjectInfo(RepObjectInfo repObjInfo, PlasticBinaryReader reader)
        {
            // The id is read first so the sentinel can end the record early; callers then check Id
            // to return null, and the other fields of repObjInfo keep whatever they held.
            repObjInfo.Id = reader.ReadInt64();
            if (repObjInfo.Id == ID_FOR_NULL_OBJECT)
                return;

            repObjInfo.Comment = reader.ReadString();

            // Owner is rebuilt from the Int16 index turned into text, not from the SEID that was
            // written out.
            if (mbSerializeSeid)
                repObjInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

            // When RepIds are not on the wire the object gets RepId.Invalid rather than a default
            // value.
            if (mbSerializeRepId)
                repObjInfo.RepId = DeserializeRepId(reader);
            else
                repObjInfo.RepId = RepId.Invalid;

            Int64 tickstamp = reader.ReadInt64();
            repObjInfo.UtcTimeStamp = new DateTime(tickstamp);
        }

        /////////////////////////////////////////////////////////////////////

        public static void CopyRepObject(RepObjectInfo repObjInfo, RepObjectInfo target)
        {
            // Copies only the shared header fields; a null source leaves the target unchanged.
            if (repObjInfo == null)
                return;

            target.Comment = repObjInfo.Comment;
            target.Id = repObjInfo.Id;
            target.Owner = repObjInfo.Owner;

            target.RepId = repObjInfo.RepId;
            target.UtcTimeStamp = repObjInfo.UtcTimeStamp;
        }

        /// <summary>
        /// Writes Id then ModuleId, the order DeserializeRepId reads them.
        /// </summary>
        public static void SerializeRepId(RepId repId, PlasticBinaryWriter writer)
        {
            writer.WriteUInt32(repId.Id);
            writer.WriteUInt32(repId.ModuleId);
        }

        public static RepId DeserializeRepId(PlasticBinaryReader reader)
        {
            // C# evaluates arguments left to right, so the first UInt32 read becomes the first
            // constructor argument, matching the Id-then-ModuleId write order.
            return new RepId(reader.ReadUInt32(), reader.ReadUInt32());
        }

        #endregion

        #region RevisionInfo management

        /////////////////////////////////////////////////////////////////////

        public void SerializeRevisionInfo(RevisionInfo revInfo, PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(revInfo, GetTimeStamp(revInfo), writer);
        }

        /// <summary>
        /// DateTime.MinValue for null is a placeholder only, because SerializeRepObjectInfo writes
        /// nothing but the sentinel for a null object.
        /// </summary>
        DateTime GetTimeStamp(RepObjectInfo repObjInfo)
        {
            if (repObjInfo == null)
                return DateTime.MinValue;

            return repObjInfo.UtcTimeStamp;
        }

        /////////////////////////////////////////////////////////////////////

        public void SerializeRevisionInfo(
            RevisionInfo revInfo, DateTime timestamp, PlasticBinaryWriter writer)
        {
            // The shared header comes first and handles null; revision fields follow only for a
            // non-null revision.
            SerializeRepObjectInfo(revInfo, timestamp, writer);
            if (revInfo == null)
                return;

            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);

            // A null hash is written as an empty string and reads back as empty.
            if (revInfo.Hash == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revInfo.Hash);

            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.Size);
            // The revision type is narrowed to Int16 on the wire and cast back to EnumRevisionType
            // on read.
            writer.WriteInt16((short)revInfo.Type);
        }

        /////////////////////////////////////////////////////////////////////

        public RevisionInfo DeserializeRevisionInfo(PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = new RevisionInfo();

            DeserializeRepObjectInfo(revInfo, reader);

            // The header sentinel means no revision fields were written, so reading stops here and
            // null is returned.
            if (revInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            // Field order BranchId, Changeset, Hash, ItemId, ParentId, Size, Type must mirror
            // SerializeRevisionInfo exactly.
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

        #region RepositoryInfo management

        /////////////////////////////////////////////////////////////////////

        public static void SerializeClientSideRepositoryInfo(
            RepositoryInfo repInfo, PlasticBinaryWriter writer)
        {
            // Unlike the instance methods, this record has no null sentinel and no SEID cache: the
            // owner goes out as a full SEID through SerializedSecurityObjectManager, so repInfo
            // must be non-null.
            SerializedSecurityObjectManager.SerializeSEID(repInfo.Owner, writer);
            SerializeRepId(repInfo.Id, writer);
            writer.WriteString(repInfo.Name);
            string output = repInfo.Server;
            writer.WriteString(output);
            // The GUID is the 16 bytes from SerializeGUID and closes the record.
            SerializeGUID(repInfo.GUID, writer);
        }

        /////////////////////////////////////////////////////////////////////

        public static RepositoryInfo DeserializeClientSideRepositoryInfo(PlasticBinaryReader reader)
        {
            // Fields are read in write order (owner, RepId, name, server, GUID) and only then
            // handed to the constructor in its own argument order.
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
            RepId repId = DeserializeRepId(reader);
            string name = reader.ReadString();
            string server = reader.ReadString();
            Guid repGuid = DeserializeGUID(reader);
            RepositoryInfo repInfo = new RepositoryInfo(
                repId, name, server, repGuid, owner);

            return repInfo;
        }

        /////////////////////////////////////////////////////////////////////

        public static void SerializeRepSpec(RepositorySpec repSpec, PlasticBinaryWriter writer)
        {
            // No null handling: repSpec must be non-null, and the reader always builds a
            // RepositorySpec from two strings.
            writer.WriteString(repSpec.Name);
            writer.WriteString(repSpec.Server);
        }

        public static RepositorySpec DeserializeRepSpec(PlasticBinaryReader reader)
        {
            RepositorySpec repSpec = new RepositorySpec();
            repSpec.Name = reader.ReadString();
            repSpec.Server = reader.ReadString();
            return repSpec;
        }

        #endregion

        #region ChangesetInfo management

        /////////////////////////////////////////////////////////////////////

        public void SerializeChangesetInfo(
            ChangesetInfo csetinfo, PlasticBinaryWriter writer)
        {
            // Header first, including the null sentinel; the changeset fields follow only for a
            // non-null changeset.
            SerializeRepObjectInfo(csetinfo, GetTimeStamp(csetinfo), writer);
            if (csetinfo == null)
                return;

            // The GUID sits right after the header and before the numeric ids;
            // DeserializeChangesetInfo reads it in the same position.
            SerializeGUID(csetinfo.GUID, writer);

            writer.WriteInt64(csetinfo.BranchId);
            writer.WriteInt64(csetinfo.RootRevId);
            writer.WriteInt64(csetinfo.ChangesetId);
            writer.WriteInt64(csetinfo.ParentId);

            // The completeness flag is the last field of the changeset record.
            writer.WriteBool(csetinfo.bIsComplete);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeChangesetInfo(
            PlasticBinaryReader reader)
        {
            ChangesetInfo csetinfo = new ChangesetInfo();

            DeserializeRepObjectInfo(csetinfo, reader);

            // Sentinel header means nothing else was written for this changeset.
            if (csetinfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            csetinfo.GUID = DeserializeGUID(reader);
            csetinfo.BranchId = reader.ReadInt64();
            csetinfo.RootRevId = reader.ReadInt64();
            csetinfo.ChangesetId = reader.ReadInt64();
            csetinfo.ParentId = reader.ReadInt64();

            csetinfo.bIsComplete = reader.ReadBoolean();

            return csetinfo;
        }

        /////////////////////////////////////////////////////////////////////

        public void DeserializeChangesetInfo(ChangesetInfo chInfo, PlasticBinaryReader reader)
        {
            // Reads a full changeset record into a fresh object and copies its fields onto chInfo,
            // so an existing instance is filled in place; if the record was the null sentinel,
            // chInfo is left unchanged.
            ChangesetInfo lnkInfo = (ChangesetInfo)DeserializeChangesetInfo(reader);

            if (lnkInfo == null)
                return;

            chInfo.BranchId = lnkInfo.BranchId;
            chInfo.ChangesetId = lnkInfo.ChangesetId;
            chInfo.ParentId = lnkInfo.ParentId;
            chInfo.Comment = lnkInfo.Comment;
            chInfo.Id = lnkInfo.Id;
            chInfo.ParentId = lnkInfo.ParentId;
            chInfo.Owner = lnkInfo.Owner;
            chInfo.RepId = lnkInfo.RepId;
            chInfo.UtcTimeStamp = lnkInfo.UtcTimeStamp;
            chInfo.GUID = lnkInfo.GUID;
            chInfo.bIsComplete = lnkInfo.bIsComplete;
            chInfo.RootRevId = lnkInfo.RootRevId;
        }

        #endregion

        #region BranchInfo management

        /////////////////////////////////////////////////////////////////////
        public void SerializeBranchInfo(BranchInfo brInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(brInfo, GetTimeStamp(brInfo), writer);
            if (brInfo == null)
                return;

            // Branch fields follow the header in the order Name, ParentBranch, Changeset.
            writer.WriteString(brInfo.Name);
            writer.WriteInt64(brInfo.ParentBranch);
            writer.WriteInt64(brInfo.Changeset);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeBranchInfo(PlasticBinaryReader reader)
        {
            BranchInfo brInfo = new BranchInfo();

            DeserializeRepObjectInfo(brInfo, reader);

            if (brInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            // Must mirror SerializeBranchInfo's field order.
            brInfo.Name = reader.ReadString();
            brInfo.ParentBranch = reader.ReadInt64();
            brInfo.Changeset = reader.ReadInt64();

            return brInfo;
        }

        #endregion

        #region LinkInfo management

        /////////////////////////////////////////////////////////////////////
        public void SerializeLinkInfo(LinkInfo lnkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(lnkInfo, GetTimeStamp(lnkInfo), writer);
            if (lnkInfo == null)
                return;

            // A link record is the shared header plus its name.
            writer.WriteString(lnkInfo.Name);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeLinkInfo(PlasticBinaryReader reader)
        {
            LinkInfo lnkInfo = new LinkInfo();

            DeserializeRepObjectInfo(lnkInfo, reader);

            if (lnkInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            lnkInfo.Name = reader.ReadString();

            return lnkInfo;
        }

        #endregion

        #region ItemInfo management

        /////////////////////////////////////////////////////////////////////
        public void SerializeItemInfo(ItemInfo itemInfo, PlasticBinaryWriter writer)
        {
            // Header first; the item name and type follow only for a non-null item.
            SerializeRepObjectInfo(itemInfo, GetTimeStamp(itemInfo), writer);
            if (itemInfo == null)
                return;

            // A null item name is written as an empty string.
            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);

            // Item type is narrowed to Int16 and cast back to EnumItemType on read.
            writer.WriteInt16((short)itemInfo.Type);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeItemInfo(PlasticBinaryReader reader)
        {
            ItemInfo itemInfo = new ItemInfo();

            DeserializeRepObjectInfo(itemInfo, reader);

            if (itemInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            itemInfo.Name = reader.ReadString();
            itemInfo.Type = (EnumItemType)reader.ReadInt16();

            return itemInfo;
        }

        #endregion

        #region MarkerInfo management

        /////////////////////////////////////////////////////////////////////
        public void SerializeMarkerInfo(
            MarkerInfo mkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(mkInfo, GetTimeStamp(mkInfo), writer);

            if (mkInfo == null)
                return;

            // Changeset precedes Name here, the reverse of the branch record, so the two readers
            // are not interchangeable.
            writer.WriteInt64(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeMarkerInfo(
            PlasticBinaryReader reader)
        {
            MarkerInfo mkInfo = new MarkerInfo();

            DeserializeRepObjectInfo(mkInfo, reader);

            if (mkInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            // Must mirror the Changeset-then-Name order written above.
            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();

            return mkInfo;
        }

        /////////////////////////////////////////////////////////////////////

        public void DeserializeMarkerInfoFields(MarkerInfo markerInfo, PlasticBinaryReader reader)
        {
            // Same read-then-copy pattern as the ChangesetInfo overload: the marker is read in
            // full and its fields copied onto markerInfo; a null record leaves markerInfo
            // untouched.
            MarkerInfo markerInfoRead = (MarkerInfo)DeserializeMarkerInfo(reader);

            if (markerInfoRead == null)
                return;

            markerInfo.Changeset = markerInfoRead.Changeset;
            markerInfo.Comment = markerInfoRead.Comment;
            markerInfo.GUID = markerInfoRead.GUID;
            markerInfo.Id = markerInfoRead.Id;
            markerInfo.Name = markerInfoRead.Name;
            markerInfo.Owner = markerInfoRead.Owner;
            markerInfo.RepId = markerInfoRead.RepId;
            markerInfo.UtcTimeStamp = markerInfoRead.UtcTimeStamp;
        }

        #endregion

        #region ChildInfo management

        /// <summary>
        /// Static and without the shared header: a ChildItem record has no RepObjectInfo prefix.
        /// The first Int64 is either the file revision id or CHILD_XLINK_ID, and the middle part
        /// differs, with an xlink record replacing the name and directory flag.
        /// </summary>
        public static void SerializeChildItem(ChildItem childInfo, PlasticBinaryWriter writer)
        {
            bool bChildXlink = ChildXlink.IsChildXlinkInfo(childInfo);

            // in case of a xlink we write a constant id to be able to identify it and deserialize it
            // the id serialized remains unused actually but needed for the deserialization to work
            long fId = bChildXlink ? CHILD_XLINK_ID : childInfo.FileRevisionId;
            writer.WriteInt64(fId);

            if (bChildXlink)
                SerializeXlink(ChildXlink.GetXlink(childInfo), writer);
            else
            {
                writer.WriteString(childInfo.Name);
                writer.WriteBool(childInfo.IsDirectory);
            }

            // DirectoryRevisionId and ItemFSProtection are written for both kinds, after the
            // variable part.
            writer.WriteInt64(childInfo.DirectoryRevisionId);
            writer.WriteInt32(childInfo.ItemFSProtection);
        }

        public static object DeserializeChildItem(PlasticBinaryReader reader)
        {
            ChildItem childInfo;

            // The leading id decides which layout follows.
            long fId = reader.ReadInt64();

            if (fId == CHILD_XLINK_ID)
            {
                Xlink xlink = DeserializeXlink(reader);
                // No file revision id is read for an xlink child, since the stream held
                // CHILD_XLINK_ID in that slot.
                childInfo = new ChildXlink(xlink, -1, -1);
            }
            else
            {
                childInfo = new ChildItem();
                childInfo.FileRevisionId = fId;

                childInfo.Name = reader.ReadString();
                childInfo.IsDirectory = reader.ReadBoolean();
            }

            // Read for both kinds, matching the common tail written by SerializeChildItem.
            childInfo.DirectoryRevisionId = reader.ReadInt64();
            childInfo.ItemFSProtection = reader.ReadInt32();

            return childInfo;
        }

        #endregion

        #region AttributeInfo management

        /////////////////////////////////////////////////////////////////////
        public void SerializeAttributeInfo(AttributeInfo attInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(attInfo, GetTimeStamp(attInfo), writer);
            if (attInfo == null)
                return;

            // An attribute record is the shared header plus its name.
            writer.WriteString(attInfo.Name);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeAttributeInfo(PlasticBinaryReader reader)
        {
            AttributeInfo attInfo = new AttributeInfo();

            DeserializeRepObjectInfo(attInfo, reader);

            if (attInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            attInfo.Name = reader.ReadString();

            return attInfo;
        }

        #endregion

        #region ReviewInfo management

        /////////////////////////////////////////////////////////////////////

        public void SerializeReviewInfo(
            ReviewInfo rvwInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(rvwInfo, GetTimeStamp(rvwInfo), writer);
            if (rvwInfo == null)
                return;

            // Title follows the header, then the assignee in one of two widths.
            writer.WriteString(rvwInfo.Title);

            // With a cache the assignee is an Int16 index; without one it is the Int64
            // FIdAssignee, so the record length depends on whether a cache was supplied.
            if (mSeidCache != null)
            {
                writer.WriteInt16(
                    SerializationHelper.GetObjectIdFromCache(rvwInfo.Assignee, mSeidCache));
            }
            else
                writer.WriteInt64(rvwInfo.FIdAssignee);

            writer.WriteInt32(rvwInfo.StatusId);
            writer.WriteInt64(rvwInfo.TargetId);
            writer.WriteInt16((short)rvwInfo.TargetType);
            // The modified time goes out as ticks; mDateClosed is written as its raw UInt64 value.
            writer.WriteUInt64((UInt64)rvwInfo.UtcModifiedTimeStamp.Ticks);
            writer.WriteUInt64(rvwInfo.mDateClosed);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeReviewInfo(
            PlasticBinaryReader reader)
        {
            ReviewInfo rvwInfo = new ReviewInfo();

            DeserializeRepObjectInfo(rvwInfo, reader);

            if (rvwInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            rvwInfo.Title = reader.ReadString();

            // The reader picks the assignee width by mbSerializeSeid: Int16 index when true, Int64
            // FIdAssignee otherwise.
            if (mbSerializeSeid)
                rvwInfo.Assignee = new SEID(reader.ReadInt16().ToString(), false);
            else
                rvwInfo.FIdAssignee = reader.ReadInt64();

            rvwInfo.StatusId = reader.ReadInt32();
            rvwInfo.TargetId = reader.ReadInt64();
            rvwInfo.TargetType = (ObjectType)reader.ReadInt16();
            // Both 64-bit values are read as Int64; the closed date is cast back to UInt64 with
            // its bits unchanged.
            rvwInfo.UtcModifiedTimeStamp = new DateTime(reader.ReadInt64());
            rvwInfo.mDateClosed = (UInt64)reader.ReadInt64();

            return rvwInfo;
        }

        #endregion

        #region ReviewCommentInfo management

        /////////////////////////////////////////////////////////////////////
        public void SerializeReviewCommentInfo(ReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(commentInfo, GetTimeStamp(commentInfo), writer);
            if (commentInfo == null)
                return;

            // Review id, revision id and location spec follow the header in that order.
            writer.WriteInt64(commentInfo.ReviewId);

            writer.WriteInt64(commentInfo.RevisionId);

            writer.WriteString(commentInfo.LocationSpec);
        }

        /////////////////////////////////////////////////////////////////////

        public object DeserializeReviewCommentInfo(
            PlasticBinaryReader reader)
        {
            ReviewCommentInfo commentInfo = new ReviewCommentInfo();

            DeserializeRepObjectInfo(commentInfo, reader);

            if (commentInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();

            return commentInfo;
        }

        /////////////////////////////////////////////////////////////////////

        public void SerializeCodeReviewCommentInfo(CodeReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            // Extends the review comment layout with a GUID right after the header and with type,
            // parent comment and changeset ids at the end; it is a separate record, not readable
            // by DeserializeReviewCommentInfo.
            SerializeRepObjectInfo(commentInfo, GetTimeStamp(commentInfo), writer);

            if (commentInfo == null)
                return;

            SerializeGUID(commentInfo.GUID, writer);

            writer.WriteInt64(commentInfo.ReviewId);

            writer.WriteInt64(commentInfo.RevisionId);

            writer.WriteString(commentInfo.LocationSpec);

            // The comment type is narrowed to one byte, so only values that fit in a byte
            // round-trip.
            writer.WriteByte((byte)commentInfo.Type);

            writer.WriteInt64(commentInfo.ParentCommentId);

            writer.WriteInt64(commentInfo.ChangesetId);

            writer.WriteInt64(commentInfo.AppliedInChangesetId);
        }

        /////////////////////////////////////////////////////////////////////
        public object DeserializeCodeReviewCommentInfo(PlasticBinaryReader reader)
        {
            CodeReviewCommentInfo commentInfo = new CodeReviewCommentInfo();

            DeserializeRepObjectInfo(commentInfo, reader);

            if (commentInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            // Order must mirror SerializeCodeReviewCommentInfo: GUID, review id, revision id,
            // location spec, type byte, then the three ids.
            commentInfo.GUID = DeserializeGUID(reader);
            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();
            commentInfo.Type = (CodeReviewCommentType)reader.ReadByte();
            commentInfo.ParentCommentId = reader.ReadInt64();
            commentInfo.ChangesetId = reader.ReadInt64();
            commentInfo.AppliedInChangesetId = reader.ReadInt64();

            return commentInfo;
        }
        #endregion

        #region Xlink management

        /////////////////////////////////////////////////////////////////////

        public static void SerializeXlink(Xlink xlink, PlasticBinaryWriter writer)
        {
            // A null xlink is only the sentinel GUID; the reader uses that first GUID to decide
            // whether anything follows.
            if (xlink == null)
            {
                SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            // Field order GUID, Writable, Root, Name, ChangesetGuid, RepSpec, the two relative
            // flags, then expansion rules must match DeserializeXlink.
            SerializeGUID(xlink.GUID, writer);
            writer.WriteBool(xlink.Writable);
            writer.WriteString(xlink.Root);
            writer.WriteString(xlink.Name);

            SerializeGUID(xlink.ChangesetGuid, writer);
            // RepSpec is written without a presence marker, so xlink.RepSpec must be set.
            SerializeRepSpec(xlink.RepSpec, writer);

            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);
            SerializeExpansionRules(xlink.ExpansionRules, writer);
        }

        /////////////////////////////////////////////////////////////////////

        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            // The leading GUID doubles as the null marker.
            Guid guid = DeserializeGUID(reader);
            if (guid == GUID_FOR_NULL_OBJECT)
                return null;

            Xlink xlink = new Xlink();

            xlink.GUID = guid;
            xlink.Writable = reader.ReadBoolean();
            xlink.Root = reader.ReadString();
            xlink.Name = reader.ReadString();

            xlink.ChangesetGuid = DeserializeGUID(reader);
            xlink.RepSpec = DeserializeRepSpec(reader);
            xlink.RelativeRepository = reader.ReadBoolean();
            xlink.RelativeServer = reader.ReadBoolean();
            xlink.ExpansionRules = DeserializeExpansionRules(reader);

            return xlink;
        }

        /// <summary>
        /// A null list is encoded as count -1 and an empty list as 0, so null and empty stay
        /// distinct after a round trip.
        /// </summary>
        private static void SerializeExpansionRules(
            IList<ExpansionRule> expansionRules, PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                writer.WriteInt16(-1);
                return;
            }

            // Each rule follows the count as branch GUID, target branch GUID and user-defined
            // flag.
            writer.WriteInt16((short)expansionRules.Count);
            foreach(ExpansionRule rule in expansionRules)
            {
                SerializeGUID(rule.Branch, writer);
                SerializeGUID(rule.TargetBranch, writer);
                writer.WriteBool(rule.bIsUserDefined);
            }
        }

        private static IList<ExpansionRule> DeserializeExpansionRules(PlasticBinaryReader reader)
        {
            Int16 count = reader.ReadInt16();

            // Any negative count means null. Example: a count of 3 makes the loop read three rules
            // of two GUIDs and a flag each.
            if (count < 0)
                return null;

            IList<ExpansionRule> expansionRules = new List<ExpansionRule>(count);
            for (int i = 0; i < count; ++i)
            {
                ExpansionRule rule = new ExpansionRule();
                rule.Branch = DeserializeGUID(reader);
                rule.TargetBranch = DeserializeGUID(reader);
                rule.bIsUserDefined = reader.ReadBoolean();
                expansionRules.Add(rule);
            }

            return expansionRules;
        }
        #endregion

        #region Guid management
        /// <summary>
        /// Guid.ToByteArray gives 16 bytes, the fixed count DeserializeGUID reads back and hands to
        /// the Guid(byte[]) constructor, which uses the same byte order.
        /// </summary>
        public static void SerializeGUID(Guid guid, PlasticBinaryWriter writer)
        {
            writer.WriteBytes(guid.ToByteArray());
        }

        public static Guid DeserializeGUID(PlasticBinaryReader reader)
        {
            byte[] guidBytes = reader.ReadBytes(16);
            return new Guid(guidBytes);
        }
        #endregion

        #region TwoWayDifference management

        /////////////////////////////////////////////////////////////////////
        public void SerializeDifference(Difference diff, PlasticBinaryWriter writer)
        {
            // A null diff writes nothing, not even a marker, so callers that allow null must write
            // their own presence flag, as SerializeMergeConflictBase does for DstDiff.
            if (diff == null)
                return;

            // The status byte comes first so the reader can pick the layout before reading
            // anything else.
            writer.WriteByte(GetStatusToSerialize(diff));

            // DiffMoved and DiffXlinkChanged are tested first; anything else is cast to
            // DiffChanged, which throws InvalidCastException for any other Difference type.
            if (diff is Codice.CM.Common.Merge.DiffMoved)
            {
                SerializeDiffMoved((Codice.CM.Common.Merge.DiffMoved)diff, writer);
                return;
            }

            if (diff is Codice.CM.Common.Merge.DiffXlinkChanged)
            {
                SerializeDiffXlinkChanged((Codice.CM.Common.Merge.DiffXlinkChanged)diff, writer);
                return;
            }

            SerializeDiffChanged((Codice.CM.Common.Merge.DiffChanged)diff, writer);
        }

        /// <summary>
        /// Layout: revision, protection, path, parent item id, base revision, base protection; a
        /// null revision or base survives through the RevisionInfo sentinel.
        /// </summary>
        void SerializeDiffChanged(Codice.CM.Common.Merge.DiffChanged diff, PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(diff.RevInfo, writer);
            writer.WriteInt32(diff.ItemFSProtection);
            writer.WriteString(diff.Path);
            writer.WriteInt64(diff.ParentItemId);
            SerializeRevisionInfo(diff.Base, writer);
            writer.WriteInt32(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// One protection value is written for both sides, and no status is repeated because the
        /// reader infers Moved from the leading byte.
        /// </summary>
        void SerializeDiffMoved(Codice.CM.Common.Merge.DiffMoved diff, PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(diff.SrcRevInfo, writer);
            SerializeRevisionInfo(diff.DstRevInfo, writer);
            writer.WriteInt32(diff.ItemFSProtection);
            writer.WriteString(diff.SrcPath);
            writer.WriteInt64(diff.SrcParentItemId);
            writer.WriteString(diff.DstPath);
            writer.WriteInt64(diff.DstParentItemId);
        }

        /// <summary>
        /// Same slots as DiffChanged but with xlinks in place of revisions; a null xlink or base
        /// xlink survives through the sentinel GUID.
        /// </summary>
        void SerializeDiffXlinkChanged(Codice.CM.Common.Merge.DiffXlinkChanged diff, PlasticBinaryWriter writer)
        {
            SerializeXlink(diff.Xlink, writer);
            writer.WriteInt32(diff.ItemFSProtection);
            writer.WriteString(diff.Path);
            writer.WriteInt64(diff.ParentItemId);
            SerializeXlink(diff.BaseXlink, writer);
            writer.WriteInt32(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// Plain diffs write their DiffNodeStatus as a byte; xlink diffs remap Added, Deleted and
        /// Changed to the DiffSerializedNodeStatus codes so the reader can tell the layouts apart.
        /// Example: a DiffXlinkChanged with status Deleted writes DeletedXlink, 202. Any other
        /// xlink status throws NotImplementedException.
        /// </summary>
        byte GetStatusToSerialize(Codice.CM.Common.Merge.Difference diff)
        {
            if (!(diff is Codice.CM.Common.Merge.DiffXlinkChanged))
                return (byte)diff.Status;

            Codice.CM.Common.Merge.Difference.DiffNodeStatus status = diff.Status;
            switch(status)
            {
                case Difference.DiffNodeStatus.Added:
                    return (byte)DiffSerializedNodeStatus.AddedXlink;
                case Difference.DiffNodeStatus.Deleted:
                    return (byte)DiffSerializedNodeStatus.DeletedXlink;
                case Difference.DiffNodeStatus.Changed:
                    return (byte)DiffSerializedNodeStatus.ChangedXlink;
                default:
                    throw new NotImplementedException(string.Format(
                        "The status {0} is not supported for xlinks",
                        diff.Status.ToString()));
            }
        }

        /////////////////////////////////////////////////////////////////////
        public object DeserializeDifference(PlasticBinaryReader reader)
        {
            bool bSerializedAsXlink;

            Codice.CM.Common.Merge.Difference.DiffNodeStatus status;

            // Any exception while decoding the status, such as an unknown xlink code, makes the
            // method return null; the bytes after the status are then left unread.
            try
            {
                status = GetSerializedStatus(reader.ReadByte(), out bSerializedAsXlink);
            }
            catch
            {
                return null;
            }

            // Moved is checked before the xlink flag, so a Moved status always selects the
            // DiffMoved layout.
            if (status == Codice.CM.Common.Merge.Difference.DiffNodeStatus.Moved)
                return DeserializeDiffMoved(reader);

            if (bSerializedAsXlink)
                return DeserializeDiffXlinkChanged(reader, status);

            return DeserializeDiffChanged(reader, status);
        }

        object DeserializeDiffChanged(PlasticBinaryReader reader,
            Codice.CM.Common.Merge.Difference.DiffNodeStatus status)
        {
            // Reads the DiffChanged slots in write order; the status comes from the leading byte,
            // not from this part.
            RevisionInfo revInfo = DeserializeRevisionInfo(reader);
            Int32 iItemFSProtection = reader.ReadInt32();
            string path = reader.ReadString();
            long itemId = reader.ReadInt64();
            RevisionInfo baseRevInfo = DeserializeRevisionInfo(reader);
            int iBaseItemFSProtection = reader.ReadInt32();

            return new DiffChanged(revInfo, iItemFSProtection, path, itemId,
                status, baseRevInfo, iBaseItemFSProtection);
            }

        object DeserializeDiffXlinkChanged(PlasticBinaryReader reader,
            Codice.CM.Common.Merge.Difference.DiffNodeStatus status)
        {
            // Same slot order as DeserializeDiffChanged, with xlinks read where revisions would
            // be.
            Xlink xlink = DeserializeXlink(reader);
            Int32 iItemFSProtection = reader.ReadInt32();
            string path = reader.ReadString();
            long itemId = reader.ReadInt64();
            Xlink baseXlink = DeserializeXlink(reader);
            int iBaseItemFSProtection = reader.ReadInt32();

            return new DiffXlinkChanged(xlink, iItemFSProtection, path, itemId,
                status, baseXlink, iBaseItemFSProtection);
        }

        private object DeserializeDiffMoved(PlasticBinaryReader reader)
        {
            // Reads source and destination revisions first, then the single protection value, then
            // the two path and parent id pairs.
            RevisionInfo srcRevInfo = DeserializeRevisionInfo(reader);
            RevisionInfo dstRevInfo = DeserializeRevisionInfo(reader);
            int iItemFSProtection = reader.ReadInt32();
            string srcPath = reader.ReadString();
            long srcItemId = reader.ReadInt64();
            string dstPath = reader.ReadString();
            long dstItemId = reader.ReadInt64();

            return new DiffMoved(srcRevInfo, dstRevInfo, iItemFSProtection,
                srcPath, srcItemId, dstPath, dstItemId);
        }

        Codice.CM.Common.Merge.Difference.DiffNodeStatus GetSerializedStatus(
            byte bstatus, out bool bXlink)
        {
            // A byte that names a defined DiffNodeStatus is a plain diff; only bytes outside that
            // enum are read as xlink codes. Example: if 203 is not a defined DiffNodeStatus value,
            // it becomes ChangedXlink and is returned as Changed with bXlink set to true.
            bool bDefined = Enum.IsDefined(typeof(Difference.DiffNodeStatus), bstatus);
            if (bDefined)
            {
                bXlink = false;
                return (Codice.CM.Common.Merge.Difference.DiffNodeStatus)bstatus;
            }

            // bXlink is set before the switch, so it is already true when the default branch
            // throws; DeserializeDifference then returns null and ignores it.
            DiffSerializedNodeStatus status = (DiffSerializedNodeStatus)bstatus;
            bXlink = true;

            switch (status)
            {
                case DiffSerializedNodeStatus.ChangedXlink:
                    return Difference.DiffNodeStatus.Changed;

                case DiffSerializedNodeStatus.AddedXlink:
                    return Difference.DiffNodeStatus.Added;

                case DiffSerializedNodeStatus.DeletedXlink:
                    return Difference.DiffNodeStatus.Deleted;
                default:
                    throw new NotImplementedException(string.Format(
                        "The status {0} is not supported for xlinks",
                        status.ToString()));
            }
        }

        #endregion

        #region MergeConflict management

        /// <summary>
        /// Record layout: type byte from MergeConflictBuilder, then the source diff, a flag and the
        /// optional destination diff, then the subtype-specific tail. A null conflict writes
        /// nothing.
        /// </summary>
        internal void SerializeMergeConflict(
            Codice.CM.Common.Merge.MergeConflict conflict, PlasticBinaryWriter writer)
        {
            if (conflict == null)
                return;

            writer.WriteByte(
                MergeConflictBuilder.GetTypeToSerialize(conflict));

            // IntermediateFileConflict is tested before FileConflict because it is also a
            // FileConflict, being passed to SerializeFileConflict below; reversing the checks
            // would drop its result revision. RenameResolutionConflict likewise comes before the
            // DirectoryConflict fallback.
            if (conflict is Codice.CM.Common.Merge.IntermediateFileConflict)
            {
                SerializeIntermediateFileConflict(
                    (Codice.CM.Common.Merge.IntermediateFileConflict)conflict, writer);
                return;
            }

            if (conflict is Codice.CM.Common.Merge.FileConflict)
            {
                SerializeFileConflict(
                    (Codice.CM.Common.Merge.FileConflict)conflict, writer);
                return;
            }

            if (conflict is Codice.CM.Common.Merge.RenameResolutionConflict)
            {
                SerializeRenameResolutionConflict(
                    (Codice.CM.Common.Merge.RenameResolutionConflict)conflict, writer);
                return;
            }

            // Every remaining conflict type is treated as a DirectoryConflict.
            SerializeDirectoryConflict(
                (Codice.CM.Common.Merge.DirectoryConflict)conflict, writer);
        }

        void SerializeIntermediateFileConflict(
            Codice.CM.Common.Merge.IntermediateFileConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeFileConflict(conflict, writer);
            // A flag marks whether a result revision follows, so a null ResultRevision stays null
            // on read.
            bool bHasResultRevision = conflict.ResultRevision != null;
            writer.WriteBool(bHasResultRevision);
            if (!bHasResultRevision)
                return;

            SerializeRevisionInfo(conflict.ResultRevision, writer);
        }

        void SerializeFileConflict(
            Codice.CM.Common.Merge.FileConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeMergeConflictBase(conflict, writer);

            // A composed conflict is written as a complete nested record with its own type byte,
            // so DeserializeFileConflict can read it with a recursive DeserializeMergeConflict
            // call.
            bool bHasComposedConflict = conflict.Composed != null;
            writer.WriteBool(bHasComposedConflict);
            if (!bHasComposedConflict)
                return;

            SerializeMergeConflict(conflict.Composed, writer);
        }

        void SerializeRenameResolutionConflict(
            Codice.CM.Common.Merge.RenameResolutionConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeDirectoryConflict(conflict, writer);
            // The destination rename is a diff, written only when present and marked by a flag.
            bool bHasDestinationRenameToApply = conflict.DestinationRenameToApply != null;
            writer.WriteBool(bHasDestinationRenameToApply);
            if (!bHasDestinationRenameToApply)
                return;

            SerializeDifference(conflict.DestinationRenameToApply, writer);
        }

        void SerializeDirectoryConflict(
            Codice.CM.Common.Merge.DirectoryConflict conflict, PlasticBinaryWriter writer)
        {
            // Only whether OpToApply and OpToUndo are set is stored, not their values;
            // DeserializeDirectoryConflict restores them from SrcDiff and DstDiff.
            bool bOpToApplySet = conflict.OpToApply != null;
            bool bOpToUndoSet = conflict.OpToUndo != null;
            // The base part goes before the flags because DeserializeMergeConflict reads both
            // diffs before it builds the conflict and calls the subtype reader.
            SerializeMergeConflictBase(conflict, writer);

            writer.WriteBool(bOpToApplySet);
            writer.WriteBool(bOpToUndoSet);
            // The resolved state is the last field of the directory conflict tail.
            writer.WriteBool(conflict.IsResolved());
        }

        void SerializeMergeConflictBase(
            Codice.CM.Common.Merge.MergeConflict conflict, PlasticBinaryWriter writer)
        {
            // SrcDiff has no presence flag, so it must be non-null: SerializeDifference writes
            // nothing for null, while DeserializeMergeConflict always reads a source diff.
            SerializeDifference(conflict.SrcDiff, writer);
            bool bDstDiffSet = conflict.DstDiff != null;

            writer.WriteBool(bDstDiffSet);
            if (!bDstDiffSet)
                return;

            SerializeDifference(conflict.DstDiff, writer);
        }

        internal object DeserializeMergeConflict(PlasticBinaryReader reader)
        {
            // The type byte is read first but used only after both diffs are read, because the
            // builder takes them as constructor arguments.
            byte serializedStatus = reader.ReadByte();
            Codice.CM.Common.Merge.Difference srcDiff = (Codice.CM.Common.Merge.Difference)DeserializeDifference(reader);
            Codice.CM.Common.Merge.Difference dstDiff = null;

            bool bHasDstDiff = reader.ReadBoolean();
            if (bHasDstDiff)
                dstDiff = (Codice.CM.Common.Merge.Difference)DeserializeDifference(reader);

            Codice.CM.Common.Merge.MergeConflict conflict = null;

            // An unknown type byte or a diff of the wrong kind for the conflict type throws inside
            // the builder and the method returns null; the subtype tail is then not read.
            try
            {
                conflict = MergeConflictBuilder.GetMergeConflictFromSerializedType(
                    serializedStatus, srcDiff, dstDiff);
            }
            catch
            {
                return null;
            }

            // Subtypes must be tested before their bases here too, mirroring
            // SerializeMergeConflict, so each conflict reads the tail that was written for it.
            if (conflict is Codice.CM.Common.Merge.IntermediateFileConflict)
            {
                DeserializeIntermediateFileConflict(
                    (Codice.CM.Common.Merge.IntermediateFileConflict)conflict, reader);
                return conflict;
            }

            if (conflict is Codice.CM.Common.Merge.FileConflict)
            {
                DeserializeFileConflict(
                    (Codice.CM.Common.Merge.FileConflict)conflict, reader);
                return conflict;
            }

            if (conflict is Codice.CM.Common.Merge.RenameResolutionConflict)
            {
                DeserializeRenameResolutionConflict(
                    (Codice.CM.Common.Merge.RenameResolutionConflict)conflict, reader);
                return conflict;
            }

            DeserializeDirectoryConflict(
                (Codice.CM.Common.Merge.DirectoryConflict)conflict, reader);
            return conflict;
        }

        void DeserializeIntermediateFileConflict(
            Codice.CM.Common.Merge.IntermediateFileConflict conflict, PlasticBinaryReader reader)
        {
            // The FileConflict part was written first, so it is read first, before the result
            // revision flag.
            DeserializeFileConflict(conflict, reader);
            bool bHasResultRevision = reader.ReadBoolean();

            if (!bHasResultRevision)
                return;

            conflict.SetResultRevision(DeserializeRevisionInfo(reader));
        }

        void DeserializeFileConflict(
            Codice.CM.Common.Merge.FileConflict conflict, PlasticBinaryReader reader)
        {
            // Reads the presence flag written by SerializeFileConflict; with no flag set there is
            // no nested record.
            bool bHasComposedConflict = reader.ReadBoolean();

            if (!bHasComposedConflict)
                return;

            // The nested record carries its own type byte and diffs, read by a recursive call.
            object composedConflict = DeserializeMergeConflict(reader);

            // Only a FileConflict, including an IntermediateFileConflict, is accepted as a
            // composed conflict; a null from a failed nested read also fails this check and throws
            // CmException.
            if (!(composedConflict is Codice.CM.Common.Merge.FileConflict))
                throw new CmException(string.Format("The merge conflict composed type {0} is not supported.",
                    conflict.GetType()));

            conflict.SetComposedConflict(
                (Codice.CM.Common.Merge.FileConflict)composedConflict);
        }

        void DeserializeRenameResolutionConflict(
            Codice.CM.Common.Merge.RenameResolutionConflict conflict, PlasticBinaryReader reader)
        {
            // The DirectoryConflict flags were written first, so they are read first, before the
            // rename flag.
            DeserializeDirectoryConflict(conflict, reader);
            bool bHasDestinationRenameToApply = reader.ReadBoolean();

            if (!bHasDestinationRenameToApply)
                return;

            // The destination rename is cast to DiffMoved, so it must have been written with Moved
            // status or the cast throws.
            conflict.DestinationRenameToApply =
                    (Codice.CM.Common.Merge.DiffMoved)DeserializeDifference(reader);
        }

        void DeserializeDirectoryConflict(
            Codice.CM.Common.Merge.DirectoryConflict conflict, PlasticBinaryReader reader)
        {
            // Values are rebuilt from the diffs already on the conflict: OpToApply from SrcDiff
            // and OpToUndo from DstDiff.
            bool bOpToApplySet = reader.ReadBoolean();
            if (bOpToApplySet)
                conflict.OpToApply = conflict.SrcDiff;

            bool bOpToUndoSet = reader.ReadBoolean();
            if (bOpToUndoSet)
                conflict.OpToUndo = conflict.DstDiff;

            // The resolved flag is restored through SetIsResolved, mirroring the IsResolved value
            // written last.
            conflict.SetIsResolved(reader.ReadBoolean());
        }
        #endregion

        ////////////////////////////////////////////////////////////////

        class MergeConflictBuilder
        {
            /// <summary>
            /// Maps a conflict to its MergeConflictSerializedType tag by type tests in order;
            /// subclasses must be tested before their base classes, as IntermediateFileConflict is
            /// before FileConflict. An unlisted type throws CmException, so adding a conflict type
            /// needs a tag here and a case below.
            /// </summary>
            internal static byte GetTypeToSerialize(Codice.CM.Common.Merge.MergeConflict conflict)
            {
                if (conflict is Codice.CM.Common.Merge.IntermediateFileConflict)
                    return (byte)MergeConflictSerializedType.IntermediateFileConflict;

                if (conflict is Codice.CM.Common.Merge.FileConflict)
                    return (byte)MergeConflictSerializedType.FileConflict;

                if (conflict is Codice.CM.Common.Merge.EvilTwinConflict)
                    return (byte)MergeConflictSerializedType.EvilTwinConflict;

                if (conflict is Codice.CM.Common.Merge.AddMoveConflict)
                    return (byte)MergeConflictSerializedType.AddMoveConflict;

                if (conflict is Codice.CM.Common.Merge.WritableXlinkConflict)
                    return (byte)MergeConflictSerializedType.WritableXlinkConflict;

                if (conflict is Codice.CM.Common.Merge.ReadonlyXlinkConflict)
                    return (byte)MergeConflictSerializedType.ReadonlyXlinkConflict;

                if (conflict is Codice.CM.Common.Merge.DivergentMoveConflict)
                    return (byte)MergeConflictSerializedType.DivergentMoveConflict;

                if (conflict is Codice.CM.Common.Merge.CycleMoveConflict)
                    return (byte)MergeConflictSerializedType.CycleMoveConflict;

                if (conflict is Codice.CM.Common.Merge.ChangeDeleteConflict)
                    return (byte)MergeConflictSerializedType.ChangeDeleteConflict;

                if (conflict is Codice.CM.Common.Merge.LoadedTwiceConflict)
                    return (byte)MergeConflictSerializedType.LoadedTwiceConflict;

                if (conflict is Codice.CM.Common.Merge.MoveSourceDeleteConflict)
                    return (byte)MergeConflictSerializedType.MoveSourceDeleteConflict;

                if (conflict is Codice.CM.Common.Merge.MoveDeleteConflict)
                    return (byte)MergeConflictSerializedType.MoveDeleteConflict;

                throw new CmException(string.Format(
                    "The merge conflict type {0} is not supported for serialization",
                    conflict.GetType()));
            }

            /// <summary>
            /// Builds the conflict from the tag and the two diffs already read; each case casts the
            /// diffs to the kind that conflict takes, so a mismatch throws InvalidCastException,
            /// which DeserializeMergeConflict turns into a null result. Example: tag 207 yields a
            /// DivergentMoveConflict from two DiffMoved values.
            /// </summary>
            internal static Codice.CM.Common.Merge.MergeConflict GetMergeConflictFromSerializedType(
                byte bType,
                Codice.CM.Common.Merge.Difference srcDiff,
                Codice.CM.Common.Merge.Difference dstDiff)
            {
                switch((MergeConflictSerializedType)bType)
                {
                    case MergeConflictSerializedType.IntermediateFileConflict:
                        return new Codice.CM.Common.Merge.IntermediateFileConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);

                    case MergeConflictSerializedType.FileConflict:
                        return new Codice.CM.Common.Merge.FileConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);

                    case MergeConflictSerializedType.EvilTwinConflict:
                        return new Codice.CM.Common.Merge.EvilTwinConflict(srcDiff, dstDiff);

                    case MergeConflictSerializedType.AddMoveConflict:
                        return new Codice.CM.Common.Merge.AddMoveConflict(srcDiff, dstDiff);

                    case MergeConflictSerializedType.WritableXlinkConflict:
                        return new Codice.CM.Common.Merge.WritableXlinkConflict(
                            (DiffXlinkChanged)srcDiff, (DiffXlinkChanged)dstDiff);

                    case MergeConflictSerializedType.ReadonlyXlinkConflict:
                        return new Codice.CM.Common.Merge.ReadonlyXlinkConflict(
                            (DiffXlinkChanged)srcDiff, (DiffXlinkChanged)dstDiff);

                    case MergeConflictSerializedType.DivergentMoveConflict:
                        return new Codice.CM.Common.Merge.DivergentMoveConflict(
                            (DiffMoved)srcDiff, (DiffMoved)dstDiff);

                    case MergeConflictSerializedType.CycleMoveConflict:
                        return new Codice.CM.Common.Merge.CycleMoveConflict(
                            (DiffMoved)srcDiff, (DiffMoved)dstDiff);

                    case MergeConflictSerializedType.ChangeDeleteConflict:
                        return new Codice.CM.Common.Merge.ChangeDeleteConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);

                    case MergeConflictSerializedType.LoadedTwiceConflict:
                        return new Codice.CM.Common.Merge.LoadedTwiceConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);

                    case MergeConflictSerializedType.MoveSourceDeleteConflict:
                        return new Codice.CM.Common.Merge.MoveSourceDeleteConflict(srcDiff, dstDiff);

                    case MergeConflictSerializedType.MoveDeleteConflict:
                        return new Codice.CM.Common.Merge.MoveDeleteConflict(srcDiff, dstDiff);
                    // An unknown tag throws CmException, which the caller also turns into a null
                    // result.
                    default:
                        throw new CmException(string.Format(
                            "The merge conflict type {0} is not supported for serialization",
                            bType.ToString()));
                }
            }
        }
    }
}

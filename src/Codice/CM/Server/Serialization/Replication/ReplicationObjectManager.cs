/*
 * Writes and reads replication-specific records in matching pairs on the package's binary writer
 * and reader. Each Deserialize method has to read the same fields in the same order and with the
 * same types as its Serialize counterpart, or every later field in the stream is misread. The
 * realization records begin with the common RepObjectInfo data written through
 * SerializedObjectManager, followed by their own ids and strings. Readers return an object, and
 * for link, move and attribute realizations they return null when the common header carries id -5.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;

using Codice.LogWrapper;

namespace Codice.CM.Server.Serialization.Replication
{
    public class ReplicationObjectManager
    {
        public ReplicationObjectManager()
        {
            // The embedded SerializedObjectManager handles the shared RepObjectInfo header of the
            // realization records.
            mSerializator = new SerializedObjectManager(null, false, false);
        }

        /// <summary>
        /// Layout: Int64 object id, GUID, Bool reference flag, and for non-references two more
        /// Int64 values, the ACL id and then the SEID id.
        /// </summary>
        internal void SerializeReplicatedObjectInfoPusher(
            ReplicatedObjectInfoPusher replicObjInfo,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt64(replicObjInfo.ObjectId);
            SerializedObjectManager.SerializeGUID(replicObjInfo.GUID, writer);
            writer.WriteBool(replicObjInfo.bIsReference);

            // Reference objects omit the two ids. The reader below skips them for every
            // reference, so writing them for a reference would leave 16 bytes unread and
            // misalign the stream.
            if (replicObjInfo.bIsReference)
                return;

            writer.WriteInt64(replicObjInfo.aclId);
            writer.WriteInt64(replicObjInfo.seidId);
        }

        /// <summary>
        /// Rebuilds a pusher record; the ACL and SEID ids are present in the stream only when the
        /// reference flag is false.
        /// </summary>
        internal object DeserializeReplicatedObjectInfoPusher(PlasticBinaryReader reader)
        {
            ReplicatedObjectInfoPusher result = new ReplicatedObjectInfoPusher();
            result.ObjectId = reader.ReadInt64();
            result.GUID = SerializedObjectManager.DeserializeGUID(reader);
            result.bIsReference = reader.ReadBoolean();
            // References keep -1 for both ids because the stream has no values for them; bExists
            // always starts false.
            result.aclId = -1;
            result.seidId = -1;
            result.bExists = false;

            if (result.bIsReference)
                return result;

            result.aclId = reader.ReadInt64();
            result.seidId = reader.ReadInt64();

            return result;
        }

        /// <summary>
        /// Layout: the RepObjectInfo header, then DstId, LinkId and SrcId as Int64 values in that
        /// order.
        /// </summary>
        internal void SerializeReplicatedLinkRealization(
            ReplicatedLinkRealization repLinkReal,
            PlasticBinaryWriter writer)
        {
            mSerializator.SerializeRepObjectInfo((RepObjectInfo)repLinkReal, writer);

            writer.WriteInt64(repLinkReal.DstId);
            writer.WriteInt64(repLinkReal.LinkId);
            writer.WriteInt64(repLinkReal.SrcId);
        }

        internal object DeserializeReplicatedLinkRealization(PlasticBinaryReader reader)
        {
            ReplicatedLinkRealization repLinkReal = new ReplicatedLinkRealization();
            mSerializator.DeserializeRepObjectInfo(repLinkReal, reader);

            // For header id -5 the reader stops after the header and returns null, without reading
            // the three link ids.
            if (repLinkReal.Id == -5)
                return null;

            repLinkReal.DstId = reader.ReadInt64();
            repLinkReal.LinkId = reader.ReadInt64();
            repLinkReal.SrcId = reader.ReadInt64();

            return repLinkReal;
        }

        /// <summary>
        /// Layout: the header, ItemId, source directory revision and path, then destination
        /// directory revision and path.
        /// </summary>
        internal void SerializeReplicatedMoveRealization(
            ReplicatedMoveRealization repMoveReal,
            PlasticBinaryWriter writer)
        {
            mSerializator.SerializeRepObjectInfo((RepObjectInfo)repMoveReal, writer);

            writer.WriteInt64(repMoveReal.ItemId);
            writer.WriteInt64(repMoveReal.SrcDirRevId);
            writer.WriteString(repMoveReal.SrcCMPath);
            writer.WriteInt64(repMoveReal.DstDirRevId);
            writer.WriteString(repMoveReal.DstCMPath);
        }

        /// <summary>
        /// Fields are read back in write order: Int64, Int64, string, Int64, string after the
        /// header.
        /// </summary>
        internal object DeserializeReplicatedMoveRealization(PlasticBinaryReader reader)
        {
            ReplicatedMoveRealization repMoveReal = new ReplicatedMoveRealization();
            mSerializator.DeserializeRepObjectInfo(repMoveReal, reader);

            if (repMoveReal.Id == -5)
                return null;

            repMoveReal.ItemId = reader.ReadInt64();
            repMoveReal.SrcDirRevId = reader.ReadInt64();
            repMoveReal.SrcCMPath = reader.ReadString();
            repMoveReal.DstDirRevId = reader.ReadInt64();
            repMoveReal.DstCMPath = reader.ReadString();

            return repMoveReal;
        }

        /// <summary>
        /// Unlike the realizations, this record has no RepObjectInfo header: only source and
        /// destination revision ids, type and link realization id.
        /// </summary>
        internal void SerializeReplicatedRevisionMerge(
            ReplicatedRevisionMerge revMerge,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt64(revMerge.SrcRevId);
            writer.WriteInt64(revMerge.DstRevId);
            // The type is stored in 16 bits and has to be read back with ReadInt16 to keep the
            // following Int64 aligned.
            writer.WriteInt16(revMerge.Type);
            writer.WriteInt64(revMerge.LinkRealId);
        }

        /// <summary>
        /// The reader has no early null return, because this record has no header id to test.
        /// </summary>
        internal object DeserializeReplicatedRevisionMerge(PlasticBinaryReader reader)
        {
            ReplicatedRevisionMerge result = new ReplicatedRevisionMerge();

            result.SrcRevId = reader.ReadInt64();
            result.DstRevId = reader.ReadInt64();
            result.Type = reader.ReadInt16();
            result.LinkRealId = reader.ReadInt64();

            return result;
        }

        /// <summary>
        /// Layout: the header, the attribute id, the source object id and the value string.
        /// </summary>
        internal void SerializeReplicatedAttributeRealization(
            ReplicatedAttributeRealization repAttReal, PlasticBinaryWriter writer)
        {
            mSerializator.SerializeRepObjectInfo((RepObjectInfo)repAttReal, writer);

            writer.WriteInt64(repAttReal.AttributeId);
            writer.WriteInt64(repAttReal.SourceObject);
            writer.WriteString(repAttReal.Value);
        }

        internal object DeserializeReplicatedAttributeRealization(PlasticBinaryReader reader)
        {
            ReplicatedAttributeRealization repAttReal = new ReplicatedAttributeRealization();
            mSerializator.DeserializeRepObjectInfo(repAttReal, reader);

            if (repAttReal.Id == -5)
                return null;

            repAttReal.AttributeId = reader.ReadInt64();
            repAttReal.SourceObject = reader.ReadInt64();
            repAttReal.Value = reader.ReadString();

            return repAttReal;
        }

        /// <summary>
        /// Layout: Bool group flag, data string, Int64 id, name string, with no RepObjectInfo
        /// header.
        /// </summary>
        internal void SerializeReplicatedSEID(
            ReplicatedSEID repSEID, PlasticBinaryWriter writer)
        {
            writer.WriteBool(repSEID.bIsGroup);
            writer.WriteString(repSEID.data);
            writer.WriteInt64(repSEID.Id);
            writer.WriteString(repSEID.name);
        }

        internal object DeserializeReplicatedSEID(PlasticBinaryReader reader)
        {
            // The constructor arguments are only initial values; all four stored fields are
            // overwritten from the stream straight after.
            ReplicatedSEID repSEID = new ReplicatedSEID(-1, new SEID(), "");
            repSEID.bIsGroup = reader.ReadBoolean();
            repSEID.data = reader.ReadString();
            repSEID.Id = reader.ReadInt64();
            repSEID.name = reader.ReadString();

            return repSEID;
        }

        /// <summary>
        /// Assigned once in the constructor and shared by every realization serializer and
        /// deserializer of this instance.
        /// </summary>
        SerializedObjectManager mSerializator;
    }
}

/*
 * Defines the messages for code reviews and their comments. They cover create, edit and delete
 * requests for reviews and comments, and responses that return a single review or comment. They
 * also cover requests that add a code review comment, reply to one, or record the changeset where
 * one was applied. Each message writes Version through MethodVersion first and then its fields in
 * a fixed order that Deserialize mirrors exactly. Every request leads with a RepId naming the
 * repository, while the two response messages carry only the info object.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Sends the full ReviewInfo after the RepId; EditReviewMessage produces the same bytes, so the
    /// class chosen to read them decides whether it is a create or an edit.
    /// </summary>
    public class CreateReviewMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public ReviewInfo ReviewInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ObjectSerialization.SerializeSingleReviewInfo(ReviewInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ReviewInfo = Serialization.ObjectSerialization.DeserializeSingleReviewInfo(reader);
        }
    }

    /// <summary>
    /// Unlike create and edit, only the numeric ReviewId follows the RepId here, not a whole
    /// ReviewInfo.
    /// </summary>
    public class DeleteReviewMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long ReviewId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
        }
    }

    public class EditReviewMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public ReviewInfo EditedReview;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ObjectSerialization.
                SerializeSingleReviewInfo(EditedReview, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            EditedReview = Serialization.ObjectSerialization.
                DeserializeSingleReviewInfo(reader);
        }
    }

    /// <summary>
    /// Create and edit comment requests share one layout, RepId then a ReviewCommentInfo, both
    /// encoded by the same helpers.
    /// </summary>
    public class CreateCommentMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public ReviewCommentInfo CommentInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ObjectSerialization.
                SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CommentInfo = Serialization.ObjectSerialization.
                DeserializeSingleReviewCommentInfo(reader);
        }
    }

    /// <summary>
    /// Mirrors DeleteReviewMessage: the RepId followed by one 8-byte id, here the comment's.
    /// </summary>
    public class DeleteCommentMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long CommentId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CommentId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CommentId = reader.ReadInt64();
        }
    }

    public class EditCommentMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public ReviewCommentInfo EditedComment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            Serialization.ObjectSerialization.
                SerializeSingleReviewCommentInfo(EditedComment, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            EditedComment = Serialization.ObjectSerialization.
                DeserializeSingleReviewCommentInfo(reader);
        }
    }

    /// <summary>
    /// Response carrying one ReviewInfo with no RepId, encoded by the same helper the create and
    /// edit requests use.
    /// </summary>
    public class ReviewInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public ReviewInfo ReviewInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.ObjectSerialization.SerializeSingleReviewInfo(ReviewInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ReviewInfo = Serialization.ObjectSerialization.DeserializeSingleReviewInfo(reader);
        }
    }

    /// <summary>
    /// Response carrying one ReviewCommentInfo, encoded like the comment in the create and edit
    /// comment requests.
    /// </summary>
    public class ReviewCommentInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public ReviewCommentInfo CommentInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Serialization.ObjectSerialization.
                SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            CommentInfo = Serialization.ObjectSerialization.
                DeserializeSingleReviewCommentInfo(reader);
        }
    }

    /// <summary>
    /// Fields go out as RepId, ReviewId, Comment, a one-byte Type, RevisionId, LocationSpec and
    /// ChangesetId. Deserialize must keep exactly this order: there are two strings and three
    /// longs, and a swap between fields of the same type would not fail, only mix up their values.
    /// </summary>
    public class CreateCodeReviewCommentMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long ReviewId;

        public string Comment;
        public CodeReviewCommentType Type;
        public long RevisionId;
        public string LocationSpec;

        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ReviewId);

            writer.WriteString(Comment);
            // Type is sent as one byte; on read any byte is cast back to CodeReviewCommentType,
            // including values that name no defined member.
            writer.WriteByte((byte)Type);
            writer.WriteInt64(RevisionId);
            writer.WriteString(LocationSpec);

            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // ReviewId is read straight after the RepId, before the comment text, matching the
            // order Serialize writes them.
            ReviewId = reader.ReadInt64();

            Comment = reader.ReadString();
            Type = (CodeReviewCommentType)reader.ReadByte();
            RevisionId = reader.ReadInt64();
            LocationSpec = reader.ReadString();

            ChangesetId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// A reply carries ParentCommentId where the top-level comment carries ReviewId, and has no
    /// revision, location or changeset fields.
    /// </summary>
    public class CreateCodeReviewCommentReplyMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long ParentCommentId;

        public string Comment;
        public CodeReviewCommentType Type;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ParentCommentId);

            writer.WriteString(Comment);
            writer.WriteByte((byte)Type);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ParentCommentId = reader.ReadInt64();

            Comment = reader.ReadString();
            Type = (CodeReviewCommentType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Links a code review comment to a changeset by their two ids.
    /// </summary>
    public class SetCodeReviewCommentAppliedInChangesetMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public long CodeReviewCommentId;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Both ids are 8-byte integers, so their order is the only thing that tells them apart
            // on the wire; CodeReviewCommentId always comes first.
            writer.WriteInt64(CodeReviewCommentId);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            CodeReviewCommentId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }
}

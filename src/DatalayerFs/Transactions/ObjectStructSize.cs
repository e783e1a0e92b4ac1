/*
 * Gives the fixed size in bytes of one row for each transacted object type, so that rows can be
 * stepped through at a constant stride. Revision and Reference take their sizes from the
 * serializer constants; every other size is written out here. The 56 for Review matches
 * ReviewRow_Version2.StructSize, and the 10 for ReviewUser matches
 * ReviewUserRow_Version1.StructSize in the review upgrade. These values must change together with
 * the row layouts. An unlisted type throws NotSupportedException.
 */
using System;

namespace DatalayerFs.Transactions
{
    class ObjectStructSize
    {
        internal static int GetSize(TransactionFiles.ObjectType type)
        {
            switch (type)
            {
                case TransactionFiles.ObjectType.Item:
                    return 33;
                case TransactionFiles.ObjectType.Revision:
                    // This size comes from the serializer, so a change to RevisionRow's layout is
                    // picked up here with no edit.
                    return Serializers.RevisionRow.StructSize;
                case TransactionFiles.ObjectType.Branch:
                    return 52;
                case TransactionFiles.ObjectType.Changeset:
                    return 53;
                case TransactionFiles.ObjectType.Label:
                    return 48;
                case TransactionFiles.ObjectType.Link:
                    return 44;
                case TransactionFiles.ObjectType.LinkRealization:
                    return 44;
                case TransactionFiles.ObjectType.RevisionMerge:
                    return 18;
                case TransactionFiles.ObjectType.Attribute:
                    return 44;
                case TransactionFiles.ObjectType.AttributeRealization:
                    return 52;
                case TransactionFiles.ObjectType.Review:
                // An update row has the same size as the entity row it changes.
                case TransactionFiles.ObjectType.ReviewUpdate:
                    return 56;
                case TransactionFiles.ObjectType.ReviewComment:
                case TransactionFiles.ObjectType.ReviewCommentUpdate:
                    return 61;
                case TransactionFiles.ObjectType.ReviewUser:
                case TransactionFiles.ObjectType.ReviewUserDelete:
                    return 10;
                case TransactionFiles.ObjectType.Reference:
                    return Serializers.ReferenceRow.StructSize;
                case TransactionFiles.ObjectType.ReplicationLog:
                    return 21;
                case TransactionFiles.ObjectType.Acl:
                    return 8;
                case TransactionFiles.ObjectType.AclEntry:
                    return 28;
                case TransactionFiles.ObjectType.AclInheritanceEntry:
                    return 12;
                default:
                    throw new NotSupportedException(string.Format(
                        "transacted type '{0}' unsupported", type));
            }
        }
    }
}

/*
 * Maps each transacted object type to the format version number of its rows. Review, ReviewUpdate,
 * ReviewComment and ReviewCommentUpdate give 2, and every other listed type gives 1. A type not
 * listed throws NotSupportedException, so any new ObjectType needs a case here. The value 2 for
 * Review rows matches REVIEW_TARGET_FILE_VERSION, the version that
 * UpgradeCodeReviewFromVersion1ToVersion2 writes to the review file.
 */
using System;

namespace DatalayerFs.Transactions
{
    class ObjectFsVersion
    {
        internal static short GetFsVersion(TransactionFiles.ObjectType type)
        {
            switch (type)
            {
                case TransactionFiles.ObjectType.Item:
                    return 1;
                case TransactionFiles.ObjectType.Revision:
                    return 1;
                case TransactionFiles.ObjectType.Branch:
                    return 1;
                case TransactionFiles.ObjectType.Changeset:
                    return 1;
                case TransactionFiles.ObjectType.Label:
                    return 1;
                case TransactionFiles.ObjectType.Link:
                    return 1;
                case TransactionFiles.ObjectType.LinkRealization:
                    return 1;
                case TransactionFiles.ObjectType.RevisionMerge:
                    return 1;
                case TransactionFiles.ObjectType.Attribute:
                    return 1;
                case TransactionFiles.ObjectType.AttributeRealization:
                    return 1;
                case TransactionFiles.ObjectType.Review:
                // An entity and its update share one case, so both are written with the same
                // version.
                case TransactionFiles.ObjectType.ReviewUpdate:
                    return 2;
                case TransactionFiles.ObjectType.ReviewComment:
                case TransactionFiles.ObjectType.ReviewCommentUpdate:
                    return 2;
                case TransactionFiles.ObjectType.ReviewUser:
                case TransactionFiles.ObjectType.ReviewUserDelete:
                    return 1;
                case TransactionFiles.ObjectType.Reference:
                    return 1;
                case TransactionFiles.ObjectType.ReplicationLog:
                    return 1;
                case TransactionFiles.ObjectType.Acl:
                    return 1;
                case TransactionFiles.ObjectType.AclEntry:
                    return 1;
                case TransactionFiles.ObjectType.AclInheritanceEntry:
                    return 1;
                default:
                    // This default is reached for any enum value without a case, including values
                    // cast from unchecked integers.
                    throw new NotSupportedException(string.Format(
                        "transacted type '{0}' unsupported", type));
            }
        }
    }
}

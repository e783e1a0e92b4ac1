/*
 * Maps a transaction id and an object kind to a file under a per-transaction folder,
 * transaction/<guid> below the storage path. It opens or creates memory-mapped storage files
 * there. Overloads without a transaction id take it from the call context, while the others take
 * it explicitly. Every path getter goes through GetFilePath, which creates the transaction folder
 * if it is missing. ClearFiles deletes that folder with everything inside. GetExistingTransactions
 * recovers transaction ids by parsing the folder names. A per-transaction "committed" file holds
 * one 8-byte record.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Transactions
{
    internal class TransactionFiles
    {
        /// <summary>
        /// Each value resolves to its own file name in GetTransactedFilePath. Its fs version and
        /// record size come from ObjectFsVersion and ObjectStructSize.
        /// </summary>
        internal enum ObjectType
        {
            Item,
            Revision,
            Branch,
            Changeset,
            Label,
            Link,
            LinkRealization,
            RevisionMerge,
            Attribute,
            AttributeRealization,
            Review,
            ReviewUpdate,
            ReviewComment,
            ReviewCommentUpdate,
            Reference,
            ReplicationLog,
            Acl,
            AclUpdate,
            AclEntry,
            AclInheritanceEntry,
            ReviewUser,
            ReviewUserDelete
        }

        internal TransactionFiles(string storagePath)
        {
            // All transaction folders live under this one root, for example
            // <storagePath>/transaction/<guid>/items.dat.
            mTransactionsPath = Path.Combine(storagePath, TRANSACTION_FOLDER);
        }

        /// <summary>
        /// Uses the transaction id from the current call context.
        /// </summary>
        internal IMemoryMappedStorageFile GetTransactedFile(ObjectType type)
        {
            return GetTransactedFile(GetCurrentTransaction(), type);
        }

        internal IMemoryMappedStorageFile GetTransactedFile(
            Guid trId, ObjectType type)
        {
            // Resolving the path creates the transaction folder even when the file turns out not
            // to exist.
            string transactedFilePath = GetTransactedFilePath(trId, type);
            // A missing file yields null rather than an empty file, and callers must check for it.
            if (!File.Exists(transactedFilePath))
                return null;

            return StandardPerfMemoryMappedFile.Build(
                transactedFilePath,
                ObjectFsVersion.GetFsVersion(type),
                ObjectStructSize.GetSize(type));
        }

        /// <summary>
        /// Creates the file without checking whether one exists, unlike BuildOrGetTransactedFile.
        /// The data size is count times the record size: 3 rows of 40 bytes give 120.
        /// </summary>
        internal IMemoryMappedStorageFile BuildTransactedFile(
            int count, ObjectType type)
        {
            string transactedFile = GetTransactedFilePath(
                GetCurrentTransaction(), type);

            short fsVersion = ObjectFsVersion.GetFsVersion(type);
            int structSize = ObjectStructSize.GetSize(type);

            return BuildMemoryMappedFile(
                transactedFile, fsVersion,
                structSize, count * structSize);
        }

        internal IMemoryMappedStorageFile BuildOrGetTransactedFile(
            int count, ObjectType type)
        {
            string transactedFile = GetTransactedFilePath(
                GetCurrentTransaction(), type);

            short fsVersion = ObjectFsVersion.GetFsVersion(type);
            int structSize = ObjectStructSize.GetSize(type);

            // An existing file is reopened as it is, and count is ignored. The count only sizes a
            // newly created file.
            if (File.Exists(transactedFile))
                return StandardPerfMemoryMappedFile.Build(
                    transactedFile, fsVersion, structSize);

            return BuildMemoryMappedFile(
                transactedFile, fsVersion,
                structSize, count * structSize);
        }

        /// <summary>
        /// This and the following getters only build paths for files written by the serializer
        /// classes and ensure the folder exists. They open nothing.
        /// </summary>
        internal string GetTransactedFixedReferencesFilePath(Guid trId)
        {
            return GetFilePath(trId, FIXED_REFS_FILE);
        }

        internal string GetTransactedRevisionReferencesFilePath(Guid trId)
        {
            return GetFilePath(trId, REVISION_REFS_FILE);
        }

        internal string GetTransactedChangesetReferencesFilePath(Guid trId)
        {
            return GetFilePath(trId, CHANGESET_REFS_FILE);
        }

        internal string GetTransactedBranchHeadsFilePath(Guid trId)
        {
            return GetFilePath(trId, BRANCH_HEADS_FILE);
        }

        internal string GetTransactedChangesetAsCompleteFilePath(Guid trId)
        {
            return GetFilePath(trId, COMPLETE_CSETS_FILE);
        }

        internal string GetTransactedLabeledCsetsToUpdate(Guid trId)
        {
            return GetFilePath(trId, LABELED_CSETS_FILE);
        }

        internal string GetTransactedAttributeRealizationUpdate(Guid trId)
        {
            return GetFilePath(trId, ATTR_REAL_UPDATE_FILE);
        }

        internal string GetTransactedMoveRealizationsFilePath(Guid trId)
        {
            return GetFilePath(trId, MOVE_REALIZATIONS_FILE);
        }

        internal string GetTransactedAclUpdatesFilePath(Guid trId)
        {
            return GetFilePath(trId, ACL_UPDATE_FILE);
        }

        /// <summary>
        /// Recursive delete of the whole transaction folder. It does nothing when the folder was
        /// never created.
        /// </summary>
        internal void ClearFiles(Guid trId)
        {
            string transactionPath = Path.Combine(
                mTransactionsPath, trId.ToString());

            if (!Directory.Exists(transactionPath))
                return;

            Directory.Delete(transactionPath, true);
        }

        internal List<Guid> GetExistingTransactions()
        {
            // Before any transaction folder has been made, there are no transactions to report.
            if (!Directory.Exists(mTransactionsPath))
                return new List<Guid>(0);

            string[] transactionDirectories = Directory.GetDirectories(mTransactionsPath);
            List<Guid> result = new List<Guid>(transactionDirectories.Length);

            foreach (string transactionDirectory in transactionDirectories)
            {
                // The folder name is the Guid's string form, as GetFilePath writes it. A folder
                // with any other name makes Guid.Parse throw.
                result.Add(Guid.Parse(Path.GetFileName(transactionDirectory)));
            }

            return result;
        }

        internal IMemoryMappedStorageFile CreateTransactionRepFile(Guid trId)
        {
            string transactionRepFile = GetFilePath(trId, TRANSACTION_REP_FILE);

            // Version 0, with an 8-byte record and 8 bytes of data: room for exactly one record.
            return BuildMemoryMappedFile(transactionRepFile, 0, REP_ID_SIZE, REP_ID_SIZE);
        }

        internal IMemoryMappedStorageFile GetTransactionRepFile(Guid trId)
        {
            string transactionRepFile = GetFilePath(trId, TRANSACTION_REP_FILE);

            // Null signals that this transaction has no committed file.
            if (!File.Exists(transactionRepFile))
                return null;

            return StandardPerfMemoryMappedFile.Build(transactionRepFile, 0, REP_ID_SIZE);
        }

        IMemoryMappedStorageFile BuildMemoryMappedFile(
            string path,
            short fsVersion, int structSize, int dataSize)
        {
            // Requests 10 bytes beyond the data size, so 120 bytes of data give a 130-byte file.
            // The file is then reopened through StandardPerfMemoryMappedFile.
            MemoryMappedStorageFile.Create(path, fsVersion, 10 + dataSize);

            return StandardPerfMemoryMappedFile.Build(
                path, fsVersion, structSize);
        }

        /// <summary>
        /// Every ObjectType member has a case here. A new member added to the enum without a case
        /// falls to the default and throws.
        /// </summary>
        string GetTransactedFilePath(Guid trId, ObjectType type)
        {
            switch (type)
            {
                case ObjectType.Item:
                    return GetFilePath(trId, ITEMS_FILE);

                case ObjectType.Revision:
                    return GetFilePath(trId, REVISIONS_FILE);

                case ObjectType.Branch:
                    return GetFilePath(trId, BRANCHES_FILE);

                case ObjectType.Changeset:
                    return GetFilePath(trId, CHANGESETS_FILE);

                case ObjectType.Label:
                    return GetFilePath(trId, LABELS_FILE);

                case ObjectType.Link:
                    return GetFilePath(trId, LINKS_FILE);
                    
                case ObjectType.LinkRealization:
                    return GetFilePath(trId, LINKREALIZATIONS_FILE);
                    
                case ObjectType.RevisionMerge:
                    return GetFilePath(trId, REVISION_MERGES_FILE);

                case ObjectType.Attribute:
                    return GetFilePath(trId, ATTRIBUTES_FILE);

                case ObjectType.AttributeRealization:
                    return GetFilePath(trId, ATTRIBUTE_REAL_FILE);

                case ObjectType.Review:
                    return GetFilePath(trId, REVIEWS_FILE);

                case ObjectType.ReviewUpdate:
                    return GetFilePath(trId, REVIEW_UPDATE_FILE);

                case ObjectType.ReviewComment:
                    return GetFilePath(trId, REVIEW_COMMENTS_FILE);

                case ObjectType.ReviewCommentUpdate:
                    return GetFilePath(trId, REVIEW_COMMENT_UPDATE_FILE);

                case ObjectType.ReviewUser:
                    return GetFilePath(trId, REVIEW_USERS_FILE);

                case ObjectType.ReviewUserDelete:
                    return GetFilePath(trId, REVIEW_USERS_DELETE_FILE);

                case ObjectType.Reference:
                    return GetFilePath(trId, REFERENCES_FILE);

                case ObjectType.ReplicationLog:
                    return GetFilePath(trId, REPLICATION_LOGS_FILE);

                case ObjectType.Acl:
                    return GetFilePath(trId, ACL_FILE);

                case ObjectType.AclUpdate:
                    // AclUpdate resolves to updateacl.dat, the same name that
                    // GetTransactedAclUpdatesFilePath returns.
                    return GetFilePath(trId, ACL_UPDATE_FILE);
                        
                case ObjectType.AclEntry:
                    return GetFilePath(trId, ACL_ENTRIES_FILE);

                case ObjectType.AclInheritanceEntry:
                    return GetFilePath(trId, ACL_INH_ENTRIES_FILE);

                // Reached only by an enum value with no case above, such as a new member or a cast
                // integer.
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "transacted type '{0}' unsupported", type));
            }
        }

        /// <summary>
        /// Shared by every path getter. It guarantees the folder exists before a caller creates a
        /// file inside it.
        /// </summary>
        string GetFilePath(Guid trId, string fileName)
        {
            string transactionDir = Path.Combine(
                mTransactionsPath, trId.ToString());

            if (!Directory.Exists(transactionDir))
                Directory.CreateDirectory(transactionDir);

            return Path.Combine(transactionDir, fileName);
        }

        /// <summary>
        /// The transaction id comes from the ambient CmCallContext, so these overloads act on
        /// whatever transaction the current call is running.
        /// </summary>
        Guid GetCurrentTransaction()
        {
            return CmCallContext.Current.GetCurrentTransaction();
        }

        /// <summary>
        /// Set once in the constructor, and never changed afterwards.
        /// </summary>
        string mTransactionsPath;

        const string TRANSACTION_FOLDER = "transaction";

        const string ITEMS_FILE = "items.dat";
        const string REVISIONS_FILE = "revisions.dat";
        const string BRANCHES_FILE = "branches.dat";
        const string CHANGESETS_FILE = "changesets.dat";
        const string LABELS_FILE = "labels.dat";
        const string LINKS_FILE = "links.dat";
        const string LINKREALIZATIONS_FILE = "linkrealizations.dat";
        const string REVISION_MERGES_FILE = "revisionmerges.dat";
        const string ATTRIBUTES_FILE = "attributes.dat";
        const string ATTRIBUTE_REAL_FILE = "attributereals.dat";
        const string REVIEWS_FILE = "reviews.dat";
        const string REVIEW_COMMENTS_FILE = "reviewcomments.dat";
        const string REVIEW_USERS_FILE = "reviewusers.dat";
        const string REFERENCES_FILE = "references.dat";
        const string REPLICATION_LOGS_FILE = "replicationlogs.dat";
        const string ACL_FILE = "acls.dat";
        const string ACL_ENTRIES_FILE = "aclentries.dat";
        const string ACL_INH_ENTRIES_FILE = "aclinhentries.dat";
        const string MOVE_REALIZATIONS_FILE = "moverealizations.dat";

        const string FIXED_REFS_FILE = "fixedreferences.dat";
        const string REVISION_REFS_FILE = "revisionreferences.dat";
        const string CHANGESET_REFS_FILE = "changesetreferences.dat";
        const string BRANCH_HEADS_FILE = "branchheads.dat";
        const string COMPLETE_CSETS_FILE = "completecsets.dat";
        const string LABELED_CSETS_FILE = "labeledcsets.dat";
        const string ATTR_REAL_UPDATE_FILE = "updatedattreals.dat";
        const string REVIEW_UPDATE_FILE = "updatereview.dat";
        const string REVIEW_COMMENT_UPDATE_FILE = "updatereviewcomment.dat";
        const string REVIEW_USERS_DELETE_FILE = "deletereviewusers.dat";
        const string ACL_UPDATE_FILE = "updateacl.dat";
        /// <summary>
        /// No extension. It is opened through GetTransactionRepFile and CreateTransactionRepFile.
        /// </summary>
        const string TRANSACTION_REP_FILE = "committed";

        /// <summary>
        /// Byte size of the single record in the committed file. It is also used as that file's
        /// data size.
        /// </summary>
        const int REP_ID_SIZE = 8;
    }
}

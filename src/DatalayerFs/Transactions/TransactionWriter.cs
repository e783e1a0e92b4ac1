/*
 * Records the rows and pending updates of the current transaction in that transaction's own files,
 * taking the transaction id from the call context. Row data goes to per-type memory-mapped files
 * from TransactionFiles, filled by the type-specific writers and closed in a finally block. Most
 * methods reuse an existing file. Branches, labels and revision merges are written through
 * BuildTransactedFile, which creates the file without checking for one. Follow-up work is appended
 * as small fixed-size records through the serializer classes. Move realizations use a locked
 * storage file instead.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Serializers;

namespace DatalayerFs.Transactions
{
    internal static class TransactionWriter
    {
        internal static void WriteItems(
            List<ItemInfo> items,
            TransactionFiles transactedFiles)
        {
            // items.Count only sizes the file when it is first created. A file left by an earlier
            // call in this transaction is reopened unchanged.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(
                    items.Count,
                    TransactionFiles.ObjectType.Item);

            try
            {
                ItemWriter.Write(items, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteRevisions(
            List<RevisionInfo> revs,
            TransactionFiles transactedFiles)
        {
            // As with items, the count applies only when the revisions file does not exist yet.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(
                    revs.Count,
                    TransactionFiles.ObjectType.Revision);

            try
            {
                RevisionWriter.WriteRevisionData(revs, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteChangesets(
            List<ChangesetInfo> changesets,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(
                    changesets.Count,
                    TransactionFiles.ObjectType.Changeset);

            try
            {
                ChangesetWriter.Write(changesets, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteBranches(
            List<BranchInfo> branches,
            List<long> nameOffsets,
            TransactionFiles transactedFiles)
        {
            // BuildTransactedFile does not look for an existing branch file, so every call goes
            // through file creation with branches.Count rows.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildTransactedFile(
                    branches.Count,
                    TransactionFiles.ObjectType.Branch);

            try
            {
                BranchWriter.WriteBranches(branches, nameOffsets, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteLabels(
            List<MarkerInfo> labels,
            List<long> nameOffsets,
            TransactionFiles transactedFiles)
        {
            // Labels follow the same create-without-checking path as branches.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildTransactedFile(
                    labels.Count,
                    TransactionFiles.ObjectType.Label);

            try
            {
                LabelWriter.WriteLabels(labels, nameOffsets, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteAttribute(
            AttributeInfo info,
            long nameOffset,
            TransactionFiles transactedFiles)
        {
            // A count of 1 sizes a new file for a single attribute row. An existing file is
            // reopened as it is.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1,
                    TransactionFiles.ObjectType.Attribute);

            try
            {
                AttributeWriter.Write(info, nameOffset, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteAttributeRealization(
            int id,
            Guid guid,
            int ownerId,
            long timestamp,
            int attributeId,
            int sourceObjectId,
            long valueOffset,
            TransactionFiles transactedFiles)
        {
            // Realization fields are passed one by one rather than as a row, and
            // AttributeRealizationWriter lays them out.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1,
                    TransactionFiles.ObjectType.AttributeRealization);

            try
            {
                AttributeRealizationWriter.Write(
                    id, guid, ownerId, timestamp,
                    attributeId, sourceObjectId, valueOffset,
                    transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteLink(
            LinkInfo link,
            long nameOffset,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1,
                    TransactionFiles.ObjectType.Link);

            try
            {
                LinkWriter.Write(link, nameOffset, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteLinkRealization(
            LinkRealizationRow linkReal,
            TransactionFiles transactedFiles)
        {
            // Sized for one row when the file is created.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1,
                    TransactionFiles.ObjectType.LinkRealization);

            try
            {
                LinkRealizationWriter.Write(ref linkReal, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteRevisionMerges(
            IList<RevisionMergeData> revisionmerges,
            TransactionFiles transactedFiles)
        {
            // Revision merges always go through BuildTransactedFile, sized from
            // revisionmerges.Count.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildTransactedFile(
                    revisionmerges.Count,
                    TransactionFiles.ObjectType.RevisionMerge);

            try
            {
                RevisionMergeWriter.Write(revisionmerges, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteReview(
            ReviewRow review,
            TransactionFiles transactedFiles,
            TransactionFiles.ObjectType type)
        {
            // The caller picks the target file through type, for example Review or ReviewUpdate,
            // which resolve to different file names.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1, type);

            try
            {
                ReviewWriter.Write(ref review, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteReviewUser(
            ReviewUserRow user,
            TransactionFiles transactedFiles,
            TransactionFiles.ObjectType type)
        {
            // Like WriteReview, the file depends on the type passed in, for example ReviewUser or
            // ReviewUserDelete.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1, type);

            try
            {
                ReviewUserWriter.Write(ref user, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteReviewComment(
            ReviewCommentRow reviewComment,
            TransactionFiles transactedFiles,
            TransactionFiles.ObjectType type)
        {
            // Type selects between files such as ReviewComment and ReviewCommentUpdate.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1, type);

            try
            {
                ReviewCommentWriter.Write(ref reviewComment, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteReplicationLog(
            ReplicationLogRow replLog,
            TransactionFiles transactedFiles)
        {
            // Replication logs are written one row per call into a file sized for one row when
            // first created.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1,
                    TransactionFiles.ObjectType.ReplicationLog);

            try
            {
                ReplicationLogWriter.Write(ref replLog, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteMoveRealization(
            MoveRealizationRow moveRealization,
            TransactionFiles transactedFiles)
        {
            // This path is resolved directly and does not go through an ObjectType.
            string transactedFilePath = transactedFiles.GetTransactedMoveRealizationsFilePath(
                CmCallContext.Current.GetCurrentTransaction());

            // The locked file is created only on first use. Later calls in the same transaction
            // build over the existing one.
            if (!File.Exists(transactedFilePath))
                LockedStorageFile.Create(transactedFilePath, 1);

            MoveRealizationWriter.Write(
                moveRealization, LockedStorageFile.Build(transactedFilePath, 1));
        }

        /// <summary>
        /// Ids are appended as 4-byte values, so several calls accumulate in the fixed-references
        /// file, duplicates included.
        /// </summary>
        internal static void WriteReferencesToFix(
            ICollection<int> ids,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedFixedReferencesFilePath(
                    CmCallContext.Current.GetCurrentTransaction());

            ReferenceIdsSerializer.Serialize(ids, transactedFile);
        }

        internal static void WriteReferences(
            List<DataObjectBase> references,
            TransactionFiles transactedFiles)
        {
            // The count sizes only a new references file, and an existing one is reopened.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(
                    references.Count,
                    TransactionFiles.ObjectType.Reference);

            try
            {
                ReferenceWriter.Write(references, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteAcl(
            ref AclRow aclRow,
            TransactionFiles transactedFiles)
        {
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(1,
                    TransactionFiles.ObjectType.Acl);

            try
            {
                AclWriter.Write(ref aclRow, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteAclEntries(
            int aclId,
            int newObjectIds,
            AclEntry [] aclEntries,
            int [] seidIds,
            TransactionFiles transactedFiles)
        {
            // The entry count sizes a newly created file. aclId, newObjectIds and seidIds are
            // passed through to AclEntryWriter unchanged.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(aclEntries.Length,
                    TransactionFiles.ObjectType.AclEntry);

            try
            {
                AclEntryWriter.Write(aclId, newObjectIds, aclEntries, seidIds, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        internal static void WriteAclInheritanceEntries(
            int aclId,
            int newObjectIds,
            AclInheritanceEntry [] aclInheritanceEntries,
            TransactionFiles transactedFiles)
        {
            // Sized from the number of inheritance entries when the file is first created.
            IMemoryMappedStorageFile transactedFile =
                transactedFiles.BuildOrGetTransactedFile(aclInheritanceEntries.Length,
                    TransactionFiles.ObjectType.AclInheritanceEntry);

            try
            {
                AclInheritanceEntryWriter.Write(aclId, newObjectIds, aclInheritanceEntries, transactedFile);
            }
            finally
            {
                transactedFile.Close();
            }
        }

        /// <summary>
        /// Appends one 8-byte aclId to creatorId pair to the ACL updates file.
        /// </summary>
        internal static void WriteAclUpdate(
            int aclId,
            int creatorId,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedAclUpdatesFilePath(
                    CmCallContext.Current.GetCurrentTransaction());

            KeyValuePairSerializer.Serialize(aclId, creatorId, transactedFile);
        }


        /// <summary>
        /// Revision ids are appended to the revision-references file as 4-byte values.
        /// </summary>
        internal static void WriteParentRevReferencesToFix(
            List<int> revIds,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedRevisionReferencesFilePath(
                    CmCallContext.Current.GetCurrentTransaction());

            ReferenceIdsSerializer.Serialize(revIds, transactedFile);
        }

        /// <summary>
        /// Each dictionary pair becomes one 8-byte record appended to the changeset-references
        /// file.
        /// </summary>
        internal static void WriteParentChangesetReferencesToFix(
            Dictionary<int, int> csetsIds,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedChangesetReferencesFilePath(
                    CmCallContext.Current.GetCurrentTransaction());

            KeyValuePairSerializer.Serialize(csetsIds, transactedFile);
        }

        /// <summary>
        /// TransactionReader.GetBranchHeads loads this file with Dictionary.Add. Each branch may
        /// therefore appear once per transaction, and a second update for the same brId makes that
        /// read throw.
        /// </summary>
        internal static void WriteBranchHeadUpdate(
            int brId,
            int csetId,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedBranchHeadsFilePath(
                    CmCallContext.Current.GetCurrentTransaction());

            KeyValuePairSerializer.Serialize(brId, csetId, transactedFile);
        }

        /// <summary>
        /// Appends one csetObjId to rootRevId pair to the complete-changesets file.
        /// </summary>
        internal static void WriteChangesetAsComplete(                       
            int csetObjId,
            int rootRevId,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedChangesetAsCompleteFilePath(
                    CmCallContext.Current.GetCurrentTransaction());

            KeyValuePairSerializer.Serialize(
                csetObjId, rootRevId,
                transactedFile);
        }

        internal static void WriteLabeledCsetsToUpdate(
            IList<LabeledCset> labeledCsets,
            TransactionFiles transactedFiles)
        {
            // Building a dictionary first means a repeated LabelId throws here, before anything is
            // written to the file.
            Dictionary<int, int> labelsCsets = new Dictionary<int, int>();

            foreach (LabeledCset labeledCset in labeledCsets)
                labelsCsets.Add((int)labeledCset.LabelId, (int)labeledCset.ChangesetId);

            string transactedFile = transactedFiles.
                GetTransactedLabeledCsetsToUpdate(
                    CmCallContext.Current.GetCurrentTransaction());

            KeyValuePairSerializer.Serialize(labelsCsets, transactedFile);
        }

        /// <summary>
        /// Appends one 20-byte record: the id, then the value offset, then the UTC ticks.
        /// </summary>
        internal static void WriteAttributeRealizationUpdate(
            int id,
            long valueOffset,
            long utcTimeTicks,
            TransactionFiles transactedFiles)
        {
            string transactedFile = transactedFiles.
                GetTransactedAttributeRealizationUpdate(
                    CmCallContext.Current.GetCurrentTransaction());

            AttributeRealizationUpdateSerializer.Serialize(
                id, valueOffset, utcTimeTicks, transactedFile);
        }
    }
}

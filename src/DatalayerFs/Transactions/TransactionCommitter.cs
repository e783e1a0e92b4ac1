/*
 * Applies a finished transaction's staged files to a repository's permanent storage files. Commit
 * drives every step in a fixed order. Each staged file is either appended byte for byte after its
 * first DATA_OFFSET bytes, or read as a list of id or key-value operations that are applied in
 * place; the staged file is deleted once its step succeeds. The replication log is appended first,
 * and the offset where it landed is passed to most later steps, so the ids of the objects they
 * append are recorded in the replication log mappings file. ACL id, ACL and revision index caches
 * and per-organization usage counters are updated only after the matching storage write has
 * finished.
 */
using System;
using System.IO;
using System.Collections.Generic;

using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;
using DatalayerFs.Caches;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using MoveRealizationReader = DatalayerFs.Serializers.MoveRealizationReader;
using ReviewCommentReader = DatalayerFs.Serializers.ReviewCommentReader;
using ReviewReader = DatalayerFs.Serializers.ReviewReader;

namespace DatalayerFs.Transactions
{
    /// <summary>
    /// Stateless helper: all storage, cache and path objects come in as arguments, so this class
    /// keeps no state of its own between commits.
    /// </summary>
    internal static class TransactionCommitter
    {
        /// <summary>
        /// Number of leading bytes in every staged transaction file that are never copied. Row data
        /// starts at this offset, and CleanRevisions also starts scanning the revisions data file
        /// at it.
        /// </summary>
        const int DATA_OFFSET = 10;

        /// <summary>
        /// Runs every commit step for one transaction in a fixed order; each step returns early
        /// when its staged file does not exist. Appends run first and in-place updates (attribute
        /// realizations, reviews, deleted review users, changeset completion, branch heads, labeled
        /// changesets) run last, so an update can address a row appended earlier in this same
        /// commit. An exception from any step stops the remaining steps, and steps already done are
        /// not undone here.
        /// </summary>
        internal unsafe static void Commit(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            AclCache aclCache,
            List<Acl> transactedAcls,
            RevisionIndexCache revisionIndexCache)
        {
            // Must come first: its return value is the replication log offset that later appends
            // record against their object ids, or -1 when the transaction staged no replication
            // log.
            long reploffset = CommitReplicationLog(orgId, trId, trFiles,
                TransactionFiles.ObjectType.ReplicationLog,
                storageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            // the replication log is special, because it's like an intermediate
            // index that doesn't have to be stored as is. More, the other object
            // types need this index to optimize the replication.
            IMemoryMappedStorageFile mappingsFile = reploffset == -1 ?
                null : storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId);

            // References and their fix-ups are applied before any object rows are appended.
            CommitReferences(orgId, repId, trId, trFiles, storageFiles);

            // Items get the mappings file and offset, so their ids go into the replication log
            // mappings; compare RevisionMerge and ReviewUser below, which pass null and -1 and are
            // never mapped.
            CommitObject(trId, trFiles, TransactionFiles.ObjectType.Item,
                storageFiles.GetRepositoryItemsFile(orgId, repId), mappingsFile, reploffset);

            // ACL rows are committed before the attribute, link, branch, changeset, label and
            // review objects that carry ACL ids.
            CommitAcls(orgId, repId, trId, trFiles, storageFiles, aclCache, transactedAcls);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.Attribute,
                storageFiles.GetRepositoryAttributesFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.Link,
                storageFiles.GetRepositoryLinksFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.AttributeRealization,
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            // Move realizations are addressed by a staged file path and a LockedStorageFile, not
            // by ObjectType, and they are read and written as whole rows rather than raw bytes.
            CommitMoveRealizations(trFiles.GetTransactedMoveRealizationsFilePath(trId),
                storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId),
                mappingsFile,
                reploffset);

            // Revisions go through their own path because they need a data append followed by an
            // index write, not a single byte copy.
            CommitRevisions(orgId, repId, trId, trFiles, storageFiles, revisionIndexCache, mappingsFile, reploffset);

            CommitObject(trId, trFiles, TransactionFiles.ObjectType.RevisionMerge,
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId), null, -1);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.LinkRealization,
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.Branch,
                storageFiles.GetRepositoryBranchesFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.Changeset,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.Label,
                storageFiles.GetRepositoryLabelsFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.Review,
                storageFiles.GetRepositoryReviewsFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            CommitObject(trId, trFiles, TransactionFiles.ObjectType.ReviewUser,
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId), null, -1);

            CommitObjectWithAcl(orgId, repId, trId, trFiles, TransactionFiles.ObjectType.ReviewComment,
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId), aclIdCache, mappingsFile, reploffset);

            // The remaining steps modify rows in place by id instead of appending, which is why
            // they come after all the appends above.
            CommitAttributeRealizationsUpdate(orgId, repId, trId, trFiles, storageFiles);

            CommitReviewsUpdate(orgId, repId, trId, trFiles, storageFiles);

            CommitDeletedReviewUsers(orgId, repId, trId, trFiles, storageFiles);

            CommitChangesetAsComplete(orgId, repId, trId, trFiles, storageFiles);

            CommitBranchHeads(orgId, repId, trId, trFiles, storageFiles);

            CommitLabeledCsets(orgId, repId, trId, trFiles, storageFiles);
        }

        /// <summary>
        /// Applies staged ACL creator changes, appends new ACL, entry and inheritance rows, and
        /// then refreshes the in-memory ACL cache.
        /// </summary>
        static void CommitAcls(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            AclCache aclCache,
            List<Acl> transactedAcls)
        {
            string aclsUpdateFile = trFiles.GetTransactedAclUpdatesFilePath(trId);
            if (File.Exists(aclsUpdateFile))
            {
                // Maps an ACL id (key) to its new creator value; the dictionary cannot hold the
                // same ACL id twice.
                Dictionary<int, int> aclAssignations = KeyValuePairSerializer.Deserialize(aclsUpdateFile);
                IMemoryMappedStorageFile aclsFile = storageFiles.GetRepositoryAclFile(orgId, repId);
                IMemoryMappedStorageFile aclEntriesFile = storageFiles.GetRepositoryAclEntryFile(orgId, repId);
                IMemoryMappedStorageFile aclInheritanceEntryFile = storageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId);

                // The stored entries and inherited entries of each reassigned ACL are deleted
                // before the transaction's AclEntry and AclInheritanceEntry rows are appended
                // below. That order means only rows already in storage are removed, and the
                // transaction's new rows take their place.
                foreach (KeyValuePair<int, int> assignation in aclAssignations)
                {
                    AclWriter.UpdateCreator(assignation.Key, assignation.Value, aclsFile);
                    AclStore.DeleteAclEntries(assignation.Key, aclEntriesFile);
                    AclStore.DeleteAclInheritedEntries(assignation.Key, aclInheritanceEntryFile);
                }
            }

            // All three ACL file types pass null and -1, so ACL ids are never recorded in the
            // replication log mappings.
            CommitObject(trId, trFiles, TransactionFiles.ObjectType.Acl,
                storageFiles.GetRepositoryAclFile(orgId, repId), null, -1);

            CommitObject(trId, trFiles, TransactionFiles.ObjectType.AclEntry,
                storageFiles.GetRepositoryAclEntryFile(orgId, repId), null, -1);

            CommitObject(trId, trFiles, TransactionFiles.ObjectType.AclInheritanceEntry,
                storageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId), null, -1);

            // Cache refresh is optional: a null cache or a null list skips it, while the storage
            // commit above has already happened either way.
            if (transactedAcls == null || aclCache == null)
                return;

            foreach (Acl acl in transactedAcls)
                aclCache.UpdateRepositoryAcl(orgId, repId, acl);
        }

        /// <summary>
        /// Appends one staged object file to its storage file and deletes the staged file. When a
        /// mappings file is given, the id at the start of each fixed-size row is read first and
        /// recorded against the replication log offset.
        /// </summary>
        static void CommitObject(
            Guid trId,
            TransactionFiles trFiles,
            TransactionFiles.ObjectType type,
            IMemoryMappedStorageFile storageFile,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(trId, type);
            // No staged file for this type means the transaction has no such objects; nothing is
            // written or deleted.
            if (trFile == null)
                return;

            try
            {
                if (replLogMappingsFile != null)
                {
                    // The ids are read before the bytes are copied, while the staged file is still
                    // open; the row size comes from the object type.
                    List<int> objectIds = ReadObjectIds(trFile, ObjectStructSize.GetSize(type));
                    CommitReplicatedObjectIds(objectIds, replLogOffset, replLogMappingsFile);
                }

                CommitBytes(trFile, storageFile);
            }
            finally
            {
                // Closing in finally releases the staged file even when the append throws; in that
                // case the delete below is skipped, so the staged file remains on disk.
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
        }

        /// <summary>
        /// Like CommitObject, but it always reads the object ids, because branch and changeset
        /// usage counts need them even without replication. It also stores each row's ACL id in the
        /// ACL id cache.
        /// </summary>
        static void CommitObjectWithAcl(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            TransactionFiles.ObjectType type,
            IMemoryMappedStorageFile storageFile,
            AclIdCache aclIdCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(trId, type);
            if (trFile == null)
                return;

            List<int> objIds = null;
            try
            {
                int objStructSize = ObjectStructSize.GetSize(type);

                // Read unconditionally: objIds.Count feeds the Branch and Changeset usage counters
                // after the file is closed.
                objIds = ReadObjectIds(trFile, objStructSize);

                if (replLogMappingsFile != null)
                    CommitReplicatedObjectIds(objIds, replLogOffset, replLogMappingsFile);

                CommitBytes(trFile, storageFile);

                // Called after CommitBytes, so the cache only learns ACL ids for rows already
                // appended to storage.
                CacheAclIds(orgId, repId, trFile, ObjectStructSize.GetSize(type), aclIdCache);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);

            // Usage counters are updated only after the staged file is deleted, and only for
            // Branch and Changeset; every other type ends here without touching them. The current
            // organization comes from OrganizationContext, not from orgId.
            if (type == TransactionFiles.ObjectType.Branch)
            {
                ServerPartialUsage.AddBranches(
                    OrganizationContext.GetCurrentOrganization(), repId, objIds.Count);
                return;
            }

            if (type == TransactionFiles.ObjectType.Changeset)
            {
                ServerPartialUsage.AddChangesets(
                    OrganizationContext.GetCurrentOrganization(), repId, objIds.Count);
                return;
            }
        }

        /// <summary>
        /// Appends staged revision rows to the revisions data file, then writes one index record
        /// per revision using the data offset where the append started. It also adds the revision
        /// count and the count of large files to the organization's usage counters.
        /// </summary>
        static unsafe void CommitRevisions(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(trId, TransactionFiles.ObjectType.Revision);
            if (trFile == null)
                return;

            int filesBigger100MBCount;
            List<int> revids;
            long revsDataOffset;
            IMemoryMappedStorageFile storageFile;

            try
            {
                storageFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);

                // Returns the appended revision ids in file order, and through out parameters the
                // data append offset and the number of large revisions.
                revids = CommitRevisionsData(trFile, storageFile, out revsDataOffset, out filesBigger100MBCount);
            }
            finally
            {
                trFile.Close();
            }

            // Unlike CommitObject, ids are mapped after the staged file is closed, because they
            // were already collected while copying.
            if (replLogMappingsFile != null)
                CommitReplicatedObjectIds(revids, replLogOffset, replLogMappingsFile);

            storageFile = storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId);

            // The index cache is optional; with null, only the on-disk index is written.
            ThreadSafeCache<int, long> revisionIndexCacheToUpdate = (revisionIndexCache == null) ?
                null : revisionIndexCache.GetRepositoryCacheToUpdate(orgId, repId);

            // Receives the same revsDataOffset the data append reported, so index records are
            // derived from where the rows actually landed in the data file.
            RevisionWriter.WriteRevisionIndexes(revids, revsDataOffset, storageFile, revisionIndexCacheToUpdate);

            // The staged file is deleted only after both the data and the index writes succeed.
            File.Delete(trFile.FilePath);

            ServerPartialUsage.AddRevisions(
                OrganizationContext.GetCurrentOrganization(), repId, revids.Count);
            ServerPartialUsage.AddFilesOver100Mb(
                OrganizationContext.GetCurrentOrganization(), repId, filesBigger100MBCount);
        }

        /// <summary>
        /// Copies staged revisions one RevisionRow at a time instead of as raw bytes, collecting
        /// each row's Id and counting rows whose Size exceeds 104857600 bytes (100 × 1024 × 1024).
        /// Example: a staged file of DATA_OFFSET + 3 rows yields three ids and three rows appended
        /// at revsDataOffset.
        /// </summary>
        static unsafe List<int> CommitRevisionsData(
            IMemoryMappedStorageFile trFile,
            IMemoryMappedStorageFile storageFile,
            out long revsDataOffset,
            out int filesBigger100MBCount)
        {
            filesBigger100MBCount = 0;

            long trFileLength;
            byte* trPointer = trFile.AcquireReadPointer(out trFileLength);

            try
            {
                // The leading DATA_OFFSET bytes are not copied, so the append reserves only the
                // row bytes.
                long commitFileLength = trFileLength - DATA_OFFSET;

                // Capacity is the number of whole rows after the leading bytes; the loop below
                // assumes that region holds only whole RevisionRow structs.
                List<int> result = new List<int>((int)(commitFileLength / RevisionRow.StructSize));

                byte* dstPointer = storageFile.AcquireAppendPointer(commitFileLength, out revsDataOffset);

                try
                {
                    // The append pointer is the mapping base, so the destination is base plus the
                    // returned append offset.
                    RevisionRow* dst = (RevisionRow*)(dstPointer + revsDataOffset);

                    long srcOffset = DATA_OFFSET;
                    while (srcOffset < trFileLength)
                    {
                        RevisionRow* trRevRow = (RevisionRow*)(trPointer + srcOffset);

                        *dst = *trRevRow;
                        dst++;

                        result.Add(trRevRow->Id);

                        // Strictly greater: a revision of exactly 104857600 bytes is not counted.
                        if (trRevRow->Size > 104857600L)
                            filesBigger100MBCount++;

                        srcOffset += RevisionRow.StructSize;
                    }

                    return result;
                }
                catch
                {
                    // On failure the append is released with length 0 instead of the reserved
                    // length, and the exception is rethrown.
                    commitFileLength = 0;
                    throw;
                }
                finally
                {
                    storageFile.ReleaseAppendPointer(commitFileLength);
                }
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Appends staged references, then applies three optional id-based fix-up files: fixed
        /// references, revision parent references and changeset parent references. Each file is
        /// deleted once its own fix-up is applied.
        /// </summary>
        static void CommitReferences(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(trId, TransactionFiles.ObjectType.Reference);
            if (trFile != null)
            {
                try
                {
                    CommitBytes(trFile, storageFiles.GetRepositoryReferencesFile(orgId, repId));
                }
                finally
                {
                    trFile.Close();
                }

                File.Delete(trFile.FilePath);
            }

            string fixedRefFilePath = trFiles.GetTransactedFixedReferencesFilePath(trId);
            if (File.Exists(fixedRefFilePath))
            {
                List<int> fixedRefIds = ReferenceIdsSerializer.Deserialize(fixedRefFilePath);
                // Fixes apply to the references file after the staged references have been
                // appended to it.
                ReferenceWriter.Fix(fixedRefIds, storageFiles.GetRepositoryReferencesFile(orgId, repId));
                File.Delete(fixedRefFilePath);
            }

            string revRefFilePath = trFiles.GetTransactedRevisionReferencesFilePath(trId);
            if (File.Exists(revRefFilePath))
            {
                List<int> revRefIds = ReferenceIdsSerializer.Deserialize(revRefFilePath);
                RevisionWriter.FixParentReferences(revRefIds, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
                File.Delete(revRefFilePath);
            }

            string changesetRefFilePath = trFiles.GetTransactedChangesetReferencesFilePath(trId);
            if (!File.Exists(changesetRefFilePath))
                return;

            // Keys and values are passed straight to the changeset writer; a missing file ends the
            // method early, with the earlier steps already done.
            Dictionary<int, int> changesetRefs = KeyValuePairSerializer.Deserialize(changesetRefFilePath);
            ChangesetWriter.FixParentReferences(changesetRefs, storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            File.Delete(changesetRefFilePath);
        }

        /// <summary>
        /// Sets each branch's head from a staged map of branch id (key) to head value, in the
        /// branches file. It runs after the branch append, so branches created by this transaction
        /// can be updated.
        /// </summary>
        static void CommitBranchHeads(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string branchHeadsFilePath = trFiles.GetTransactedBranchHeadsFilePath(trId);
            if (!File.Exists(branchHeadsFilePath))
                return;

            Dictionary<int, int> branchHeads = KeyValuePairSerializer.Deserialize(branchHeadsFilePath);
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryBranchesFile(orgId, repId);

            foreach (KeyValuePair<int, int> branchHead in branchHeads)
                BranchWriter.UpdateBranchHead(branchHead.Key, branchHead.Value, storageFile);

            File.Delete(branchHeadsFilePath);
        }

        /// <summary>
        /// Applies staged changeset completion values by changeset id, after the changeset append
        /// in Commit.
        /// </summary>
        static void CommitChangesetAsComplete(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string changesetAsCompleteFilePath = trFiles.GetTransactedChangesetAsCompleteFilePath(trId);
            if (!File.Exists(changesetAsCompleteFilePath))
                return;

            Dictionary<int, int> changesetsAsComplete = KeyValuePairSerializer.Deserialize(changesetAsCompleteFilePath);
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryChangesetsFile(orgId, repId);

            foreach (KeyValuePair<int, int> changesetAsComplete in changesetsAsComplete)
                ChangesetWriter.UpdateChangesetAsComplete(changesetAsComplete.Key, changesetAsComplete.Value, storageFile);

            File.Delete(changesetAsCompleteFilePath);
        }

        /// <summary>
        /// Re-points labels to changesets: each key is a label id and each value the changeset it
        /// now marks. The pairs are converted to LabeledCset rows and written in one call.
        /// </summary>
        static void CommitLabeledCsets(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string labeledCsetsFilePath = trFiles.GetTransactedLabeledCsetsToUpdate(trId);
            if (!File.Exists(labeledCsetsFilePath))
                return;

            Dictionary<int, int> labeledCsets = KeyValuePairSerializer.Deserialize(labeledCsetsFilePath);

            List<LabeledCset> labeledCsetList = new List<LabeledCset>();
            foreach (KeyValuePair<int, int> labeledCset in labeledCsets)
                labeledCsetList.Add(new LabeledCset() { LabelId = labeledCset.Key, ChangesetId = labeledCset.Value});

            LabelWriter.UpdateLabelChangesets(
                labeledCsetList, 
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            File.Delete(labeledCsetsFilePath);
        }

        /// <summary>
        /// Applies staged in-place updates (value offset and UTC ticks) to attribute realization
        /// rows by id, after the attribute realization append in Commit.
        /// </summary>
        static void CommitAttributeRealizationsUpdate(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            string attrRealUpdFilePath = trFiles.GetTransactedAttributeRealizationUpdate(trId);
            if (!File.Exists(attrRealUpdFilePath))
                return;

            IMemoryMappedStorageFile storageFile =
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId);

            List<AttributeRealizationUpdateSerializer.UpdateOperation> updOpers =
                AttributeRealizationUpdateSerializer.Deserialize(attrRealUpdFilePath);

            foreach (AttributeRealizationUpdateSerializer.UpdateOperation updOper in updOpers)
            {
                AttributeRealizationWriter.UpdateAttributeRealization(
                        updOper.Id, updOper.ValueOffset, updOper.UtcTimeTicks, storageFile);
            }

            File.Delete(attrRealUpdFilePath);
        }

        /// <summary>
        /// Reads every staged move realization row, maps their ids into the replication log when a
        /// mappings file is given, and writes the rows to the move realizations storage file.
        /// </summary>
        static void CommitMoveRealizations(
            string trFilePath,
            LockedStorageFile storageFile,
            IMemoryMappedStorageFile replLogMappingsFile,
            long replLogOffset)
        {
            // Existence is checked by path because this staged file is not obtained through
            // GetTransactedFile.
            if (!File.Exists(trFilePath))
                return;

            LockedStorageFile trFile = LockedStorageFile.Build(trFilePath);
            List<MoveRealizationRow> moveRealizations = MoveRealizationReader.ReadAll(trFile);

            if (replLogMappingsFile != null)
            {
                var objectIds = new List<int>(moveRealizations.Count);

                foreach (MoveRealizationRow moveRealization in moveRealizations)
                    objectIds.Add(moveRealization.Id);

                CommitReplicatedObjectIds(objectIds, replLogOffset, replLogMappingsFile);
            }

            MoveRealizationWriter.Write(moveRealizations, storageFile);

            File.Delete(trFilePath);
        }

        /// <summary>
        /// Rewrites existing review rows, then review comment rows, from two independent staged
        /// files; a missing review update file does not stop the comment updates.
        /// </summary>
        static void CommitReviewsUpdate(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryReviewsFile(orgId, repId);

            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(
                trId, TransactionFiles.ObjectType.ReviewUpdate);
            if (trFile != null)
            {
                try
                {
                    List<ReviewRow> reviews = ReviewReader.ReadAll(trFile);

                    foreach (ReviewRow review in reviews)
                    {
                        // A foreach iteration variable cannot be passed by ref, so each row is
                        // copied to a local first.
                        ReviewRow updatedReview = review;
                        ReviewWriter.Update(ref updatedReview, storageFile);
                    }
                }
                finally
                {
                    trFile.Close();
                }

                File.Delete(trFile.FilePath);
            }

            // The review comments storage file is fetched even when no comment update file exists;
            // the null check follows it.
            storageFile = storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

            trFile = trFiles.GetTransactedFile(trId, TransactionFiles.ObjectType.ReviewCommentUpdate);
            if (trFile == null)
                return;

            try
            {
                List<ReviewCommentRow> comments = ReviewCommentReader.ReadAll(trFile);

                foreach (ReviewCommentRow comment in comments)
                {
                    ReviewCommentRow updatedComment = comment;
                    ReviewCommentWriter.Update(ref updatedComment, storageFile);
                }
            }
            finally
            {
                trFile.Close();
            }
            File.Delete(trFile.FilePath);        
        }

        /// <summary>
        /// Deletes review user rows matching each staged row from the review users file. An empty
        /// staged file ends the method before the storage file is fetched.
        /// </summary>
        static void CommitDeletedReviewUsers(
            uint orgId,
            RepId repId,
            Guid trId,
            TransactionFiles trFiles,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(
                trId, TransactionFiles.ObjectType.ReviewUserDelete);
            if (trFile == null)
                return;

            List<ReviewUserRow> reviews;

            try
            {
                // Rows are fully read before close, so the deletes below run with the staged file
                // already closed.
                reviews = ReviewUserReader.ReadAll(trFile);
            }
            finally
            {
                trFile.Close();
            }

            if (reviews.Count == 0)
                return;

            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryReviewUsersFile(orgId, repId);

            foreach (ReviewUserRow reviewUser in reviews)
            {
                FindByReviewUserRow condition = new FindByReviewUserRow(reviewUser);
                ReviewUserWriter.Delete(condition, storageFile, true);
            }
        }

        /// <summary>
        /// Appends the staged replication log and returns the storage offset where its bytes begin,
        /// or -1 when there is no staged file; later steps use that -1 to skip mapping.
        /// </summary>
        static long CommitReplicationLog(
            uint orgId,
            Guid trId,
            TransactionFiles trFiles,
            TransactionFiles.ObjectType type,
            IMemoryMappedStorageFile storageFile)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(trId, type);
            if (trFile == null)
                return -1;

            long commitOffset;
            try
            {
                commitOffset = CommitBytes(trFile, storageFile);
            }
            finally
            {
                trFile.Close();
            }

            File.Delete(trFile.FilePath);
            return commitOffset;
        }

        /// <summary>
        /// Appends every byte of the staged file after its first DATA_OFFSET bytes to the storage
        /// file and returns the offset where they begin. Example: a 110-byte staged file reserves
        /// 100 bytes and copies bytes 10 to 109 to base + appendOffset.
        /// </summary>
        static unsafe long CommitBytes(
            IMemoryMappedStorageFile trFile, IMemoryMappedStorageFile storageFile)
        {
            long trFileLength;
            byte* trPointer = trFile.AcquireReadPointer(out trFileLength);

            try
            {
                long commitFileLength = trFileLength - DATA_OFFSET;
                long appendOffset;

                byte* dstPointer = storageFile.AcquireAppendPointer(commitFileLength, out appendOffset);

                try
                {
                    byte* dst = dstPointer + appendOffset;
                    // The source pointer is advanced by the same DATA_OFFSET the loop index starts
                    // from, so the index only counts the bytes left to copy.
                    trPointer += DATA_OFFSET;

                    for (int i = DATA_OFFSET; i < trFileLength; i++)
                    {
                        *dst = *trPointer;

                        dst++;
                        trPointer++;
                    }

                    return appendOffset;
                }
                catch
                {
                    // Releasing with 0 after a failed copy keeps the reserved length from being
                    // reported for a partial write; the exception still propagates.
                    commitFileLength = 0;
                    throw;
                }
                finally
                {
                    storageFile.ReleaseAppendPointer(commitFileLength);
                }
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Collects the distinct ids of a transaction's staged revisions for CleanRevisions. It
        /// returns null both when no staged file exists and when it holds no rows, so callers need
        /// only a null check.
        /// </summary>
        static HashSet<int> GetRevisionIdsToClean(
            Guid trId,
            TransactionFiles trFiles)
        {
            IMemoryMappedStorageFile trFile = trFiles.GetTransactedFile(trId, TransactionFiles.ObjectType.Revision);

            if (trFile == null)
                return null;

            try
            {
                List<int> revIds = ReadObjectIds(trFile, ObjectStructSize.GetSize(TransactionFiles.ObjectType.Revision));

                if (revIds.Count == 0)
                    return null;

                return new HashSet<int>(revIds);
            }
            finally
            {
                trFile.Close();
            }
        }

        /// <summary>
        /// Marks revisions in the stored revisions data file as cleaned by overwriting the first
        /// int of each row, read as the revision id, with -1 when that id is in revIds.
        /// </summary>
        static unsafe void CleanRevisions(uint orgId, RepId repId, HashSet<int> revIds, StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);

            long trFileLength;
            byte* trPointer = storageFile.AcquireEditPointer(out trFileLength);

            try
            {
                // Rows are walked at fixed RevisionRow.StructSize steps from DATA_OFFSET, the same
                // layout CommitRevisionsData appends.
                for (long offset = DATA_OFFSET;
                    offset < trFileLength;
                    offset += RevisionRow.StructSize)
                {
                    int* revId = (int*)(trPointer + offset);

                    // Rows already at -1 are skipped, so repeated cleaning leaves them unchanged.
                    if (*revId == -1 || !revIds.Contains(*revId))
                        continue;

                    *revId = -1;
                }
            }
            finally
            {
                storageFile.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Stores the Id and AclId of each staged row in the ACL id cache, reading every row as an
        /// AclObjectRow while stepping by the real row size of its object type. This relies on
        /// those two fields sitting at the start of every ACL-bearing row type.
        /// </summary>
        static unsafe void CacheAclIds(
            uint orgId,
            RepId repId,
            IMemoryMappedStorageFile trFile,
            int structSize,
            AclIdCache aclIdCAche)
        {
            // Skipping on a null cache happens before the read pointer is acquired, so nothing
            // needs releasing.
            if (aclIdCAche == null)
                return;

            long trFileLength;
            byte* trPointer = trFile.AcquireReadPointer(out trFileLength);

            try
            {
                for (long offset = DATA_OFFSET;
                    offset < trFileLength; 
                    offset += structSize)
                {
                    AclObjectRow* aclObjectRow = (AclObjectRow*)(trPointer + offset);
                    aclIdCAche.UpdateRepositoryObjectAclId(orgId, repId, aclObjectRow->Id, aclObjectRow->AclId);
                }
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Returns the int at the start of each fixed-size row after DATA_OFFSET. Example: length
        /// 82 and structSize 24 give capacity (82 - 10) / 24 = 3 and reads at offsets 10, 34 and
        /// 58.
        /// </summary>
        static unsafe List<int> ReadObjectIds(IMemoryMappedStorageFile trFile, int structSize)
        {
            long trFileLength = 0;
            byte* trPointer = trFile.AcquireReadPointer(out trFileLength);

            try
            {
                List<int> objIds = new List<int>((int)((trFileLength - DATA_OFFSET) / structSize));

                for (long offset = DATA_OFFSET;
                    offset < trFileLength;
                    offset += structSize)
                {
                    int* objIdPointer = (int*)(trPointer + offset);
                    objIds.Add(*objIdPointer);
                }

                return objIds;
            }
            finally
            {
                trFile.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Records the given object ids against the replication log offset in the mappings file.
        /// </summary>
        static void CommitReplicatedObjectIds(
            List<int> ids,
            long replicationLogOffset,
            IMemoryMappedStorageFile mappingsFile)
        {
            // -1 means no replication log was appended in this commit, so there is nothing to map
            // against even if a mappings file was supplied.
            if (replicationLogOffset == -1)
                return;

            ReplicationLogWriter.WriteReplicationLogMappings(ids, replicationLogOffset, mappingsFile);
        }
    }
}

/*
 * Writes repository metadata (attributes, changesets, branches, markers, links, realizations, code
 * reviews, triggers, replication data) into per-organization storage files. Most operations
 * resolve the organization id on each call, register writing activity for the repository, take new
 * object ids from ISequences and map owner SEIDs to integer ids through a SeidStore. Many of them
 * then branch: if an explicit transaction is open on the repository, rows go to the transaction
 * files; otherwise they go straight to the repository files, and the ACL id, blob index, child
 * item or tree caches are updated. Comments go to the blob index, and some objects are linked to a
 * replication log entry.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Transactions;
using DatalayerFs.WritingActivity;
using NamesSerializer = DatalayerFs.Serializers.Names;
using StaticNamesSerializer = DatalayerFs.Serializers.Names.NameWriter;
using StaticTransactionWriterSerializer = DatalayerFs.Transactions.TransactionWriter;

namespace DatalayerFs
{
    /// <summary>
    /// Holds no per-call state; every field is set once in the constructor, so all methods share
    /// the same sequences, storage files, transactions and caches.
    /// </summary>
    internal class DataStore : IDataStore
    {
        /// <summary>
        /// Every dependency is stored as given except the SEID ones, which are passed straight into
        /// a new SeidStore that later handles owner and assignee resolution.
        /// </summary>
        internal DataStore(
            ISequences sequences,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclIdCache aclIdCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            TreeCache treeCache,
            ILockPerOrganization seidCreationLock,
            IDeleteChangesetFileBlobs deleteChangesetFileBlobs,
            IGetOrganizationId getOrganizationId,
            RegisterWritingActivity registerWritingActivity)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mTransactions = transactions;
            // seidCache, seidActivator and seidCreationLock are not kept as fields; they reach the
            // rest of the class only through mSeidStore.
            mSeidStore = new SeidStore(sequences, storageFiles, seidCache, seidActivator, seidCreationLock, getOrganizationId);
            mAclIdCache = aclIdCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mBlobIndexCache = blobIndexCache;
            mTreeCache = treeCache;
            mDeleteChangesetFileBlobs = deleteChangesetFileBlobs;
            mGetOrganizationId = getOrganizationId;
            mRegisterWritingActivity = registerWritingActivity;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////

        #region IDataStore

        AttributeInfo IDataStore.CreateAttribute(
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            Guid guid,
            long aclId,
            SEID owner,
            long replicationLogId)
        {
            // Resolved on every call from mGetOrganizationId rather than cached, so each write
            // goes to the files of whatever organization is current at that moment.
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            // Registration comes before any id is allocated or any file is touched, so it also
            // happens for writes that end up in the transaction files.
            RegisterWritingActivity(organizationId, repId);

            AttributeInfo attributeInfo = new AttributeInfo();
            // An id of -1 means "allocate one": for example id 57 is kept as is, while -1 takes
            // the next repository object id from the sequence.
            attributeInfo.Id = id != -1 ? id : mSequences.GetNextRepositoryObjectId(organizationId, repId);
            attributeInfo.RepId = repId;
            // A caller-supplied guid is kept; Guid.Empty is replaced with a fresh one.
            attributeInfo.GUID = guid == Guid.Empty ? Guid.NewGuid() : guid;
            // Zero ticks means "now"; any other value is reinterpreted as DateTime ticks through a
            // cast from ulong to long.
            attributeInfo.UtcTimeStamp = utcTimeTicks == 0 ? SystemDateTime.GetDateTime() : new DateTime((long)utcTimeTicks);
            attributeInfo.FIdAcl = aclId;
            // Owner keeps the SEID itself, while FIdOwner gets the integer row id that
            // GetOrCreateSeid returns, creating that row if needed.
            attributeInfo.FIdOwner = mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force);
            attributeInfo.Owner = owner;
            attributeInfo.Name = name;
            attributeInfo.Comment = comment;

            // The name goes to the attribute names file before the transaction check. The returned
            // offset is what the attribute row stores, so this file is written on both paths.
            long attributeTitleOffset = StaticNamesSerializer.Write(
                attributeInfo.Name, mStorageFiles.GetRepositoryAttributeNamesFile(organizationId, repId));

            // The comment is written to the blob index before the branch below, so it is stored
            // even when the attribute row goes to the transaction files.
            StoreSingleComment(organizationId, repId, (int)attributeInfo.Id, comment);

            // With an explicit transaction open, only the row is written to the transaction files;
            // the ACL cache and replication log mapping below are not updated on this path.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteAttribute(attributeInfo, attributeTitleOffset, mTransactions.Files);

                return attributeInfo;
            }

            // Direct path: the row goes to the repository attributes file together with the name
            // offset taken earlier.
            AttributeWriter.Write(attributeInfo, attributeTitleOffset, mStorageFiles.GetRepositoryAttributesFile(organizationId, repId));

            // Records the new object's ACL id in the cache; the long ids are cast to int for the
            // cache key and value.
            mAclIdCache.AddNewRepositoryObjectAclId(organizationId, repId, (int)attributeInfo.Id, (int)aclId);

            // Links the new object to a replication log entry; a replicationLogId of -1 or an
            // entry that cannot be found makes this a no-op.
            MapObjectToReplicationLog(organizationId, repId, (int)attributeInfo.Id, replicationLogId);

            return attributeInfo;
        }

        /// <summary>
        /// Unlike CreateAttribute, this takes no id parameter, so a new repository object id is
        /// always allocated, and the returned value is that id.
        /// </summary>
        long IDataStore.CreateAttributeRealization(
            RepId repId,
            long attrId,
            long srcObj,
            string value,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner,
            long replicationLogId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            int attrRealizationId = mSequences.GetNextRepositoryObjectId(organizationId, repId);
            guid = guid == Guid.Empty ? Guid.NewGuid() : guid;

            // Only the offset of the value in the realization values file goes into the row, not
            // the string itself; this happens before the transaction check on both paths.
            long attrValueOffset = AttributeRealizationWriter.GetValueOffset(
                value, mStorageFiles.GetRepositoryAttributeRealizationValuesFile(organizationId, repId));

            // Zero ticks means "now". For example, utcTimeTicks 0 becomes the current
            // DateTime.Ticks, and any other value is passed through cast to long.
            long writableTimestamp = (long)(utcTimeTicks == 0 ? (ulong)SystemDateTime.GetDateTime().Ticks : utcTimeTicks);

            // The owner SEID is resolved inside each branch, but only one branch runs per call, so
            // it is resolved once.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteAttributeRealization(
                    attrRealizationId, guid, mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force),
                    writableTimestamp, (int)attrId, (int)srcObj,
                    attrValueOffset, mTransactions.Files);

                return attrRealizationId;
            }

            AttributeRealizationWriter.Write(
                attrRealizationId, guid, mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force),
                writableTimestamp, (int)attrId, (int)srcObj,
                attrValueOffset, mStorageFiles.GetRepositoryAttributeRealizationsFile(organizationId, repId));

            // The replication mapping is made only on the direct path; transactional writes return
            // above without it.
            MapObjectToReplicationLog(organizationId, repId, attrRealizationId, replicationLogId);

            return attrRealizationId;
        }

        /// <summary>
        /// Returns the allocated object id, not csetId. csetId is the changeset number stored in
        /// ChangesetId, while Id is the repository object id.
        /// </summary>
        long IDataStore.CreateChangeset(
            RepId repId,
            long csetId,
            string comment,
            long brId,
            DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // The owner SEID is resolved before the object id is allocated; in CreateAttribute the
            // id is allocated first.
            int csetSeidId = mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force);

            // There is no guid parameter. Changeset number 0 always gets the fixed
            // InternalGuids.ChangesetZero guid, and any other number gets a new random guid.
            Guid cSetGUID = csetId == 0
                ? InternalGuids.ChangesetZero
                : Guid.NewGuid();

            int csetObjId = mSequences.GetNextRepositoryObjectId(organizationId, repId);

            ChangesetInfo cset = new ChangesetInfo();
            cset.Id = csetObjId;
            cset.ChangesetId = csetId;
            cset.BranchId = brId;
            cset.RootRevId = rootRevId;
            cset.ParentId = parentCset;
            cset.bIsComplete = bIsComplete;
            cset.UtcTimeStamp = timeStamp;
            cset.FIdOwner = csetSeidId;
            cset.GUID = cSetGUID;

            // The comment is stored before the transaction check and keyed by the object id, so it
            // is written on both paths; null or empty comments are skipped inside
            // StoreSingleComment.
            StoreSingleComment(organizationId, repId, csetObjId, comment);

            // ChangesetWriter and the transaction writer both take a list, so the single changeset
            // is wrapped in a one-element list.
            List<ChangesetInfo> csetsList = new List<ChangesetInfo>();
            csetsList.Add(cset);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteChangesets(csetsList, mTransactions.Files);

                return csetObjId;
            }

            ChangesetWriter.Write(csetsList, mStorageFiles.GetRepositoryChangesetsFile(organizationId, repId));

            // The per-organization changeset usage count goes up by one only on the direct path; a
            // changeset written to the transaction files is not counted here.
            ServerPartialUsage.AddChangesets(OrganizationContext.GetCurrentOrganization(), repId, 1);

            return csetObjId;
        }

        /// <summary>
        /// This method never consults mTransactions: the branch row and name always go straight to
        /// the repository branch files.
        /// </summary>
        BranchInfo IDataStore.CreateBranch(
            RepId repId,
            long csetId,
            string name,
            long parentId,
            string comment,
            ulong utcTimeTicks,
            Guid guid,
            long aclId,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            int brSeidId = mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force);

            int brObjId = mSequences.GetNextRepositoryObjectId(organizationId, repId);

            // IsSmart is always set to true, and a zero utcTimeTicks becomes the current time, as
            // in the other creators.
            BranchInfo branchInfo = new BranchInfo
            {
                Id = brObjId,
                RepId = repId,
                Changeset = csetId,
                GUID = guid == Guid.Empty ? Guid.NewGuid() : guid,
                Name = name,
                ParentBranch = parentId,
                Comment = comment,
                UtcTimeStamp = utcTimeTicks == 0 ? SystemDateTime.GetDateTime() : new DateTime((long)utcTimeTicks),
                FIdAcl = aclId,
                Owner = owner,
                FIdOwner = brSeidId,
                IsSmart = true
            };

            List<BranchInfo> brListToWrite = new List<BranchInfo>();
            brListToWrite.Add(branchInfo);

            // One call writes both the branch row and its name, using the branches file and the
            // branch names file.
            BranchWriter.Write(brListToWrite,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId),
                mStorageFiles.GetRepositoryBranchNamesFile(organizationId, repId));

            // The comment here is stored after the branch row is written; the attribute and
            // changeset creators store it before their rows.
            StoreSingleComment(organizationId, repId, brObjId, branchInfo.Comment);

            // The ACL cache gets the new branch id with aclId cast to int.
            mAclIdCache.AddNewRepositoryObjectAclId(organizationId, repId, brObjId, (int)aclId);

            // The branch usage count goes up by one on every call, since there is no transactional
            // path here.
            ServerPartialUsage.AddBranches(OrganizationContext.GetCurrentOrganization(), repId, 1);

            return branchInfo;
        }

        /// <summary>
        /// Markers are stored through LabelWriter in the labels files. The id is always newly
        /// allocated and the guid is always new, because there is no guid or id parameter.
        /// </summary>
        MarkerInfo IDataStore.CreateMarker(
            RepId repId,
            string name,
            long csetId,
            string comment,
            ulong utcTimeTicks,
            long aclId,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            MarkerInfo marker = new MarkerInfo();
            marker.Id = mSequences.GetNextRepositoryObjectId(organizationId, repId);
            marker.RepId = repId;
            marker.Owner = owner;
            marker.FIdOwner = mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force);
            marker.FIdAcl = aclId;
            marker.UtcTimeStamp = utcTimeTicks == 0 ? SystemDateTime.GetDateTime() : new DateTime((long)utcTimeTicks);
            marker.Name = name;
            marker.Changeset = csetId;
            marker.Comment = comment;
            marker.GUID = Guid.NewGuid();

            List<MarkerInfo> markerListToWrite = new List<MarkerInfo>();
            markerListToWrite.Add(marker);

            // Writes the marker row and its name to the labels file and label names file in one
            // call. No transaction check is made.
            LabelWriter.Write(
                markerListToWrite,
                mStorageFiles.GetRepositoryLabelsFile(organizationId, repId),
                mStorageFiles.GetRepositoryLabelNamesFile(organizationId, repId));

            StoreSingleComment(organizationId, repId, (int)marker.Id, marker.Comment);

            // The marker's ACL id is cached under the new object id after the row and comment are
            // written.
            mAclIdCache.AddNewRepositoryObjectAclId(organizationId, repId, (int)marker.Id, (int)aclId);

            return marker;
        }

        /// <summary>
        /// Returns row.Id, which is either the caller's id cast to int or a newly allocated one
        /// when id is -1.
        /// </summary>
        long IDataStore.CreateLinkRealization(
            RepId repId,
            long id,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // The guid is stored as raw bytes; Guid.Empty is replaced before conversion. Zero
            // ticks becomes the current time.
            LinkRealizationRow row = new LinkRealizationRow(
                id == -1 ? mSequences.GetNextRepositoryObjectId(organizationId, repId) : (int)id,
                (int)linkId,
                (int)src,
                (int)dst,
                mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force),
                (long)(utcTimeTicks == 0 ? (ulong)SystemDateTime.GetDateTime().Ticks : utcTimeTicks),
                (guid == Guid.Empty ? Guid.NewGuid() : guid).ToByteArray());

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                // With an explicit transaction open, only the transaction files receive the row.
                StaticTransactionWriterSerializer.WriteLinkRealization(row, mTransactions.Files);

                return row.Id;
            }

            // The row is passed by reference, and row.Id is read after the call.
            LinkRealizationWriter.Write(ref row,
                mStorageFiles.GetRepositoryLinkRealizationsFile(organizationId, repId));

            return row.Id;
        }

        /// <summary>
        /// The id is always allocated from the sequence; there is no id parameter. The source and
        /// destination paths are stored in the row as strings.
        /// </summary>
        long IDataStore.CreateMoveRealization(
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // The argument order is id, owner, item, source directory revision, destination
            // directory revision, then the two paths, timestamp and guid bytes.
            MoveRealizationRow row = new MoveRealizationRow(
                mSequences.GetNextRepositoryObjectId(organizationId, repId),
                mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force),
                (int)itemId,
                (int)srcDirRevId,
                (int)dstDirRevId,
                srcPath,
                dstPath,
                (long)(utcTimeTicks == 0 ? (ulong)SystemDateTime.GetDateTime().Ticks : utcTimeTicks),
                guid == Guid.Empty ? Guid.NewGuid().ToByteArray() : guid.ToByteArray());

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteMoveRealization(row, mTransactions.Files);

                return row.Id;
            }

            MoveRealizationWriter.Write(row,
                mStorageFiles.GetRepositoryMoveRealizationsFile(organizationId, repId));

            return row.Id;
        }

        /// <summary>
        /// Writes a review row and, when an assignee is given, a review-user row linking that
        /// assignee to the review. Returns the review's object id.
        /// </summary>
        long IDataStore.CreateReview(
            RepId repId,
            long newId,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            DateTime modified,
            long replicationLogId,
            Guid guid,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // newId -1 means "allocate"; any other value is kept and later cast to int for the
            // rows.
            if (newId == -1)
            {
                newId = mSequences.GetNextRepositoryObjectId(organizationId, repId);
            }

            // DateTime.MinValue stands for "not given" and is replaced by the current time.
            if (modified == DateTime.MinValue)
            {
                modified = SystemDateTime.GetDateTime();
            }

            // The title goes to the review titles file on both paths, and its offset is stored in
            // the row.
            long reviewTitleOffset = StaticNamesSerializer.Write(
                title, mStorageFiles.GetRepositoryReviewTitlesFile(organizationId, repId));

            // A null assignee gives ReviewUserRow.Empty, which makes both paths below skip writing
            // a review-user row.
            ReviewUserRow reviewUserRow = assignee == null
                ? ReviewUserRow.Empty
                : new ReviewUserRow(
                    (int)newId,
                    mSeidStore.GetOrCreateSeid(organizationId, repId, assignee, UserCreationControl.Active.Force),
                    0, 0);

            // The creation timestamp is always the current time, while the modified timestamp
            // comes from the parameter. status and targetType are truncated to bytes.
            ReviewRow reviewRow = new ReviewRow(
                (int)newId,
                (guid == Guid.Empty ? Guid.NewGuid() : guid).ToByteArray(),
                mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force),
                SystemDateTime.GetDateTime().Ticks,
                modified.Ticks,
                reviewTitleOffset,
                (int)targetId,
                (byte)status,
                (byte)targetType,
                false,
                false);

            // In a transaction, the review row is written first and then the review-user row if
            // present; no replication log mapping is made on this path.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteReview(
                    reviewRow, mTransactions.Files, TransactionFiles.ObjectType.Review);

                if (ReviewUserRow.IsEmpty(ref reviewUserRow))
                {
                    return newId;
                }

                StaticTransactionWriterSerializer.WriteReviewUser(
                    reviewUserRow, mTransactions.Files, TransactionFiles.ObjectType.ReviewUser);

                return newId;
            }

            // Direct path order: review row, then replication log mapping, then the optional
            // review-user row.
            ReviewWriter.Write(
                ref reviewRow, mStorageFiles.GetRepositoryReviewsFile(organizationId, repId));

            MapObjectToReplicationLog(organizationId, repId, (int)newId, replicationLogId);

            // When there is no assignee, the method returns right after the mapping.
            if (ReviewUserRow.IsEmpty(ref reviewUserRow))
            {
                return newId;
            }

            ReviewUserWriter.Write(
                ref reviewUserRow, mStorageFiles.GetRepositoryReviewUsersFile(organizationId, repId));

            return newId;
        }

        /// <summary>
        /// A plain comment is a CodeReviewComment of type Comment. It uses -1 for the parent
        /// comment, changeset and applied-in changeset ids.
        /// </summary>
        long IDataStore.CreateReviewComment(
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string commentText,
            ulong utcTimeTicks,
            long replicationLogId,
            Guid guid,
            SEID owner)
        {
            return ((IDataStore)this).CreateCodeReviewComment(
                repId, reviewId, commentText, CodeReviewCommentType.Comment,
                -1, revisionId, locationSpec, -1, -1,
                utcTimeTicks, replicationLogId, guid, owner);
        }

        /// <summary>
        /// Always allocates a new id, stores the location spec and comment text outside the row,
        /// and returns the new id.
        /// </summary>
        long IDataStore.CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string commentText,
            CodeReviewCommentType type,
            long parentCommentId,
            long revisionId,
            string locationSpec,
            long changesetId,
            long appliedInChangesetId,
            ulong utcTimeTicks,
            long replicationLogId,
            Guid guid,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            int newId = mSequences.GetNextRepositoryObjectId(organizationId, repId);

            // A null locationSpec is written as an empty string, so an offset is always obtained
            // for the row.
            long locationSpecOffset = StaticNamesSerializer.Write(
                locationSpec ?? string.Empty,
                mStorageFiles.GetRepositoryReviewCommentSpecsFile(organizationId, repId));

            // The comment text goes to the blob index keyed by the new id; empty or null text
            // writes nothing there.
            StoreSingleComment(organizationId, repId, newId, commentText);

            // All long ids are cast to int and the type enum is cast to byte. The -1 defaults from
            // CreateReviewComment therefore reach the row as -1.
            ReviewCommentRow reviewUserCommentRow = new ReviewCommentRow(
                newId,
                (guid == Guid.Empty ? Guid.NewGuid() : guid).ToByteArray(),
                mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force),
                (long)(utcTimeTicks == 0 ? (ulong)SystemDateTime.GetDateTime().Ticks : utcTimeTicks),
                locationSpecOffset,
                (int)reviewId,
                (int)revisionId,
                (int)changesetId,
                (int)parentCommentId,
                (byte)type,
                (int)appliedInChangesetId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                // The transaction object type ReviewComment marks this as an insert;
                // UpdateReviewComment writes the same row type with ReviewCommentUpdate.
                StaticTransactionWriterSerializer.WriteReviewComment(
                    reviewUserCommentRow, mTransactions.Files, TransactionFiles.ObjectType.ReviewComment);

                return newId;
            }

            ReviewCommentWriter.Write(
                ref reviewUserCommentRow,
                mStorageFiles.GetRepositoryReviewCommentsFile(organizationId, repId));

            // The replication mapping is made only for direct writes.
            MapObjectToReplicationLog(organizationId, repId, newId, replicationLogId);

            return newId;
        }

        /// <summary>
        /// Renames straight in the branch files, updating the name for the branch row; there is no
        /// transactional path.
        /// </summary>
        void IDataStore.RenameBranch(RepId repId, long brId, string newName)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            BranchWriter.UpdateBranchName(
                (int)brId,
                newName,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId),
                mStorageFiles.GetRepositoryBranchNamesFile(organizationId, repId));
        }

        /// <summary>
        /// Returns the populated LinkInfo. An id of -1 allocates a new one, and the guid is stored
        /// exactly as passed.
        /// </summary>
        LinkInfo IDataStore.CreateLink(
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            Guid guid,
            long aclId,
            SEID owner)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            LinkInfo linkInfo = new LinkInfo();

            int newLinkId = id == -1 ? mSequences.GetNextRepositoryObjectId(organizationId, repId) : (int)id;
            int linkOwner = mSeidStore.GetOrCreateSeid(organizationId, repId, owner, UserCreationControl.Active.Force);

            linkInfo.RepId = repId;
            linkInfo.Id = newLinkId;
            linkInfo.Name = name;
            linkInfo.Comment = comment;
            linkInfo.GUID = guid;
            linkInfo.FIdAcl = aclId;
            linkInfo.FIdOwner = linkOwner;
            linkInfo.Owner = owner;
            // Same rule as the other creators, with the condition reversed: nonzero ticks are used
            // as is, and zero becomes the current time.
            linkInfo.UtcTimeStamp = utcTimeTicks != 0 ? new DateTime((long)utcTimeTicks) : SystemDateTime.GetDateTime();

            // The link name is written to the link names file on both paths, and its offset goes
            // into the link row.
            var linkTitleOffset = StaticNamesSerializer.Write(
                linkInfo.Name, mStorageFiles.GetRepositoryLinkNamesFile(organizationId, repId));

            StoreSingleComment(organizationId, repId, newLinkId, comment);

            // In a transaction, only the link row is written; the ACL cache is left as it was.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteLink(linkInfo, linkTitleOffset, mTransactions.Files);

                return linkInfo;
            }

            LinkWriter.Write(linkInfo, linkTitleOffset,
                mStorageFiles.GetRepositoryLinksFile(organizationId, repId));

            mAclIdCache.AddNewRepositoryObjectAclId(organizationId, repId, newLinkId, (int)aclId);

            return linkInfo;
        }

        /// <summary>
        /// Replaces the comment stored in the blob index for the object. It passes the index file,
        /// the repository blob index cache and the storage files so the writer can update all
        /// three.
        /// </summary>
        void IDataStore.UpdateObjectComment(
            RepId repId,
            long objId,
            string newComment)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            CommentWriter.UpdateComment(
                organizationId,
                repId,
                (int)objId,
                newComment,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Stores the new value's offset and the given timestamp into the existing realization row;
        /// the value file is touched before the transaction check.
        /// </summary>
        void IDataStore.UpdateAttributeRealization(
            RepId repId,
            long attributeRealId,
            string newValue,
            DateTime utcTimestamp)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            long attrValueOffset = AttributeRealizationWriter.GetValueOffset(
                newValue, mStorageFiles.GetRepositoryAttributeRealizationValuesFile(organizationId, repId));

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteAttributeRealizationUpdate(
                    (int)attributeRealId, attrValueOffset, utcTimestamp.Ticks, mTransactions.Files);

                return;
            }

            AttributeRealizationWriter.UpdateAttributeRealization(
                (int)attributeRealId, attrValueOffset, utcTimestamp.Ticks,
                mStorageFiles.GetRepositoryAttributeRealizationsFile(organizationId, repId));
        }

        /// <summary>
        /// LabelWriter takes a list of label/changeset pairs, so one pair is built to move the
        /// marker to changesetId. There is no transactional path.
        /// </summary>
        void IDataStore.UpdateMarkerChangeset(RepId repId, long markerId, long changesetId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            List<LabeledCset> csetCollection = new List<LabeledCset>();

            LabeledCset lbcs = new LabeledCset();
            lbcs.LabelId = markerId;
            lbcs.ChangesetId = changesetId;

            csetCollection.Add(lbcs);

            LabelWriter.UpdateLabelChangesets(
                csetCollection,
                mStorageFiles.GetRepositoryLabelsFile(organizationId, repId));
        }

        /// <summary>
        /// Marks the changeset object as complete and records its root revision, either in the
        /// transaction files or in the changesets file.
        /// </summary>
        void IDataStore.UpdateChangesetAsComplete(
            RepId repId,
            long csetObjId,
            long rootRevId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteChangesetAsComplete(
                    (int)csetObjId, (int)rootRevId, mTransactions.Files);

                return;
            }

            ChangesetWriter.UpdateChangesetAsComplete(
                (int)csetObjId, (int)rootRevId,
                mStorageFiles.GetRepositoryChangesetsFile(organizationId, repId));
        }

        /// <summary>
        /// Rewrites a review and brings its assignee in line with the one given. ReviewStore
        /// compares the current review users against the assignee to decide which user row, if any,
        /// to add and which to remove.
        /// </summary>
        void IDataStore.UpdateReview(
            RepId repId,
            long id,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            DateTime modified)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            int reviewId = (int)id;

            // The current users are read from the repository files before anything is written, on
            // both paths.
            List<ReviewUserRow> currentReviewUsers = ReviewQuery.GetReviewUsers(
                organizationId, repId, reviewId, mStorageFiles);

            // A null assignee becomes -1, which is the value passed to ReviewStore for "no
            // assignee".
            int assigneeId = assignee != null
                ? mSeidStore.GetOrCreateSeid(organizationId, repId, assignee, UserCreationControl.Active.Force)
                : -1;

            // Either of these can be ReviewUserRow.Empty; each is written only when it is not
            // empty.
            ReviewUserRow reviewerToAdd = ReviewStore.GetReviewerToAdd(reviewId, assigneeId, currentReviewUsers);
            ReviewUserRow reviewerToDelete = ReviewStore.GetReviewerToDelete(assigneeId, currentReviewUsers);

            // A null title is replaced by an empty string before the update row is built.
            ReviewRow reviewRowUp = ReviewStore.BuildReviewToUpdate(
                organizationId, repId, reviewId,
                title ?? string.Empty,
                (int)targetId, (byte)status,
                (byte)targetType, modified, mStorageFiles);

            // In a transaction, the removal is recorded as a ReviewUser row with object type
            // ReviewUserDelete, and the review row with type ReviewUpdate.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                if (!ReviewUserRow.IsEmpty(ref reviewerToAdd))
                {
                    StaticTransactionWriterSerializer.WriteReviewUser(
                        reviewerToAdd, mTransactions.Files, TransactionFiles.ObjectType.ReviewUser);
                }

                if (!ReviewUserRow.IsEmpty(ref reviewerToDelete))
                {
                    StaticTransactionWriterSerializer.WriteReviewUser(
                        reviewerToDelete, mTransactions.Files, TransactionFiles.ObjectType.ReviewUserDelete);
                }

                StaticTransactionWriterSerializer.WriteReview(
                    reviewRowUp, mTransactions.Files, TransactionFiles.ObjectType.ReviewUpdate);

                return;
            }

            // Direct path order: add the new reviewer, delete the old one matched by
            // FindByReviewUserRow, then update the review row.
            if (!ReviewUserRow.IsEmpty(ref reviewerToAdd))
            {
                ReviewUserWriter.Write(
                    ref reviewerToAdd, mStorageFiles.GetRepositoryReviewUsersFile(organizationId, repId));
            }

            if (!ReviewUserRow.IsEmpty(ref reviewerToDelete))
            {
                ReviewUserWriter.Delete(
                    new FindByReviewUserRow(reviewerToDelete),
                    mStorageFiles.GetRepositoryReviewUsersFile(organizationId, repId), true);
            }

            ReviewWriter.Update(ref reviewRowUp, mStorageFiles.GetRepositoryReviewsFile(organizationId, repId));
        }

        /// <summary>
        /// Null location spec and text become empty strings. ReviewStore builds the update row from
        /// the storage files and the blob index cache.
        /// </summary>
        void IDataStore.UpdateReviewComment(
            RepId repId,
            long id,
            long reviewId,
            long revisionId,
            string locationSpec,
            string commentText,
            DateTime timestamp)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ReviewCommentRow reviewUserCommentRow = ReviewStore.BuildReviewCommentToUpdate(
                organizationId, repId,
                (int)id, (int)reviewId, (int)revisionId,
                locationSpec ?? string.Empty, commentText ?? string.Empty,
                timestamp, mStorageFiles, mBlobIndexCache);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteReviewComment(
                    reviewUserCommentRow, mTransactions.Files,
                    TransactionFiles.ObjectType.ReviewCommentUpdate);

                return;
            }

            ReviewCommentWriter.Update(
                ref reviewUserCommentRow,
                mStorageFiles.GetRepositoryReviewCommentsFile(organizationId, repId));
        }

        /// <summary>
        /// Writes the applied-in changeset id directly to the review comments file; there is no
        /// transactional path.
        /// </summary>
        void IDataStore.SetCodeReviewCommentAppliedInChangeset(
            RepId repId, long commentId, long changesetId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ReviewCommentWriter.UpdateAppliedInChangesetId(
                (int)commentId, (int)changesetId,
                mStorageFiles.GetRepositoryReviewCommentsFile(organizationId, repId));
        }

        /// <summary>
        /// Like the branch rename, this updates both the labels file and the label names file
        /// directly.
        /// </summary>
        void IDataStore.RenameMarker(RepId repId, long markerId, string newName)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            LabelWriter.UpdateLabelName(
                (int)markerId,
                newName,
                mStorageFiles.GetRepositoryLabelsFile(organizationId, repId),
                mStorageFiles.GetRepositoryLabelNamesFile(organizationId, repId));
        }

        void IDataStore.RenameAttribute(RepId repId, long attributeId, string newName)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            AttributeWriter.UpdateAttributeName(
                (int)attributeId, newName,
                mStorageFiles.GetRepositoryAttributesFile(organizationId, repId),
                mStorageFiles.GetRepositoryAttributeNamesFile(organizationId, repId));
        }

        void IDataStore.RenameLink(RepId repId, long linkId, string newName)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            LinkWriter.UpdateLinkName(
                (int)linkId, newName,
                mStorageFiles.GetRepositoryLinksFile(organizationId, repId),
                mStorageFiles.GetRepositoryLinkNamesFile(organizationId, repId));
        }

        /// <summary>
        /// Returns true right away when the head update goes to the transaction files; on the
        /// direct path it returns whatever BranchWriter.UpdateBranchHead reports.
        /// </summary>
        bool IDataStore.UpdateBranchHead(RepId repId, long brId, long changesetId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteBranchHeadUpdate(
                    (int)brId, (int)changesetId, mTransactions.Files);

                return true;
            }

            return BranchWriter.UpdateBranchHead(
                (int)brId, (int)changesetId,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId));
        }

        /// <summary>
        /// Deletes one realization row by id directly from the realizations file.
        /// </summary>
        void IDataStore.RemoveAttributeRealization(
            RepId repId, long id)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            AttributeRealizationWriter.DeleteAttributeRealization(
                (int)id, mStorageFiles.GetRepositoryAttributeRealizationsFile(organizationId, repId));
        }

        /// <summary>
        /// Goes through DeleteLinkRealizations so that revision merges pointing at this realization
        /// are removed as well.
        /// </summary>
        void IDataStore.RemoveLinkRealization(RepId repId, long id)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            DeleteLinkRealizations(organizationId, repId, new List<int> { (int)id });
        }

        /// <summary>
        /// Removes attribute realizations whose source is this marker, then the label row and its
        /// comment. Finally the whole repository's ACL id cache is cleared.
        /// </summary>
        void IDataStore.DeleteMarkerFull(RepId repId, long mkId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationSourceId((int)mkId),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(organizationId, repId));

            LabelWriter.DeleteLabel(
                (int)mkId,
                mStorageFiles.GetRepositoryLabelsFile(organizationId, repId));

            CommentWriter.DeleteComment(
                (int)mkId,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));

            mAclIdCache.ClearRepositoryCache(organizationId, repId);
        }

        /// <summary>
        /// ReviewStore performs the file and blob index removals. The ACL cache is then cleared for
        /// the whole repository, as the other full deletions do.
        /// </summary>
        void IDataStore.RemoveReview(RepId repId, long reviewId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ReviewStore.RemoveReview(
                organizationId, repId, (int)reviewId, mStorageFiles, mBlobIndexCache);

            mAclIdCache.ClearRepositoryCache(organizationId, repId);
        }

        /// <summary>
        /// Unlike RemoveReview, the ACL cache is not cleared here.
        /// </summary>
        void IDataStore.RemoveReviewComment(
            RepId repId, long reviewCommentId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ReviewStore.RemoveReviewComment(
                organizationId, repId, (int)reviewCommentId,
                mStorageFiles, mBlobIndexCache);
        }

        /// <summary>
        /// Realizations are matched by attribute id here; marker and branch deletions match by
        /// source id instead.
        /// </summary>
        void IDataStore.DeleteAttributeFull(RepId repId, long attId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationAttrId((int)attId),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(organizationId, repId));

            AttributeWriter.DeleteAttribute(
                (int)attId, mStorageFiles.GetRepositoryAttributesFile(organizationId, repId));

            CommentWriter.DeleteComment(
                (int)attId,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));

            mAclIdCache.ClearRepositoryCache(organizationId, repId);
        }

        void IDataStore.DeleteLinkFull(RepId repId, long linkId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // The realizations of the link go first, as the attribute delete does.
            List<LinkRealizationRow> linkReals = Serializers.LinkRealizationReader.Read(
                new FindByLinkRealizationLinkIds(new HashSet<int> { (int)linkId }),
                mStorageFiles.GetRepositoryLinkRealizationsFile(organizationId, repId));

            // Only the ids of the rows just read are passed on.
            DeleteLinkRealizations(organizationId, repId, linkReals.ConvertAll(lr => lr.Id));

            LinkWriter.DeleteLink(
                (int)linkId, mStorageFiles.GetRepositoryLinksFile(organizationId, repId));

            CommentWriter.DeleteComment(
                (int)linkId,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));

            mAclIdCache.ClearRepositoryCache(organizationId, repId);
        }

        /// <summary>
        /// Removes the link realizations and the revision merges that point to them.
        /// </summary>
        void DeleteLinkRealizations(uint organizationId, RepId repId, List<int> linkRealIds)
        {
            // Both files are fetched once and used for reading the offsets and for the deletion.
            IMemoryMappedStorageFile linkRealsFile =
                mStorageFiles.GetRepositoryLinkRealizationsFile(organizationId, repId);
            IMemoryMappedStorageFile revMergesFile =
                mStorageFiles.GetRepositoryRevisionMergesFile(organizationId, repId);

            // Offsets are found first and then deleted in one DeleteMany call per file.
            ObjectRemover.DeleteMany(
                Serializers.LinkRealizationReader.ReadOffsets(linkRealIds, linkRealsFile), linkRealsFile);

            // Revision merges are matched by the link realization ids, so merges pointing at other
            // realizations stay.
            ObjectRemover.DeleteMany(Serializers.RevisionMergeReader.ReadOffsets(
                new FindByRevisionMergeLinkRealizationIds(linkRealIds), revMergesFile), revMergesFile);
        }

        /// <summary>
        /// Deleting an item in full is not supported by this store; every call throws
        /// NotSupportedException.
        /// </summary>
        void IDataStore.DeleteItemFull(RepId repId, long itemId)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Same order as the marker deletion: attribute realizations on the branch, the branch row,
        /// its comment, then the repository ACL cache.
        /// </summary>
        void IDataStore.DeleteBranchFull(RepId repId, long brId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationSourceId((int)brId),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(organizationId, repId));

            BranchWriter.DeleteBranch(
                (int)brId, mStorageFiles.GetRepositoryBranchesFile(organizationId, repId));

            CommentWriter.DeleteComment(
                (int)brId,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));

            mAclIdCache.ClearRepositoryCache(organizationId, repId);
        }

        /// <summary>
        /// Reassigns changesets to another branch and fixes both branch heads. The source branch is
        /// selectedCset.BranchId, and there is no transactional path.
        /// </summary>
        void IDataStore.MoveChangeset(RepId repId,
            ChangesetInfo selectedCset,
            ICollection<long> csetsToMove,
            long srcBranchHead,
            long dstBranchId)
        {
            // The ids are collected into a set before anything else, so duplicates in csetsToMove
            // collapse; each long is cast to int.
            HashSet<int> csetIds = new HashSet<int>();

            foreach (long csetToMove in csetsToMove)
            {
                csetIds.Add((int)csetToMove);
            }

            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // Every collected changeset gets dstBranchId as its branch in one pass over the
            // changesets file.
            ChangesetWriter.UpdateChangesetsBranch(
                csetIds, (int)dstBranchId,
                mStorageFiles.GetRepositoryChangesetsFile(organizationId, repId));

            // The source branch head falls back to the selected changeset's parent. For example,
            // if selected changeset 12 on branch 5 has parent 11, branch 5's head becomes 11.
            BranchWriter.UpdateBranchHead((int)selectedCset.BranchId, (int)selectedCset.ParentId,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId));

            // The destination branch head becomes srcBranchHead, the head the source branch had
            // before the move.
            BranchWriter.UpdateBranchHead((int)dstBranchId, (int)srcBranchHead,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId));
        }

        void IDataStore.DeleteChangesetFull(RepId repId, ChangesetInfo csetInfo)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // ChangesetStore performs the file deletions and updates the child item, revision
            // index and blob index caches, and removes file blobs through
            // mDeleteChangesetFileBlobs.
            ChangesetStore.DeleteChangeset(
                organizationId, repId,
                (int)csetInfo.Id, (int)csetInfo.ChangesetId,
                (int)csetInfo.BranchId, (int)csetInfo.ParentId,
                mStorageFiles,
                mChildItemIndexCache, mRevisionIndexCache,
                mBlobIndexCache, mDeleteChangesetFileBlobs);

            mAclIdCache.ClearRepositoryCache(organizationId, repId);

            // The tree cache is cleaned only when one can be obtained for updating; otherwise the
            // method ends after the ACL cache is cleared.
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(
                    organizationId, repId, out RepositoryTreeCache treeCache))
            {
                return;
            }

            // Cleaned by changeset number and root revision, not by object id.
            treeCache.CleanChangeset((int)csetInfo.ChangesetId, (int)csetInfo.RootRevId);
        }

        /// <summary>
        /// Sets the revision type on the revisions of the item. The writer returns the ids of the
        /// rows it changed, so the tree cache can be updated for exactly those rows.
        /// </summary>
        void IDataStore.UpdateRevisionTypeItem(RepId repId, long itemId, short revType)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            List<int> updatedRevIds = RevisionWriter.UpdateType(
                new FindByRevisionItemId((int)itemId, true), revType,
                mStorageFiles.GetRepositoryRevisionsDataFile(organizationId, repId));

            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(
                    organizationId, repId, out RepositoryTreeCache treeCache))
            {
                return;
            }

            // The short is cast to the enum once, outside the loop.
            EnumRevisionType revisionType = (EnumRevisionType)revType;

            foreach (int id in updatedRevIds)
            {
                treeCache.UpdateRevisionType(id, revisionType);
            }
        }

        /// <summary>
        /// Replaces a directory revision's children: the old entries are removed from the index and
        /// cache, then the new list is saved. After that the repository tree cache is cleared
        /// entirely.
        /// </summary>
        void IDataStore.UpdateChildItemsForRevId(RepId repId, long revId, List<ChildItem> childItems)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            RemoveDirectoryChildren(organizationId, repId, (int)revId);

            BlockDataStore.SaveDirectoryChildren(organizationId, repId, childItems,
                mStorageFiles, mItemNameCache, mChildItemIndexCache);

            // GetRepositoryTreeCache is used here, not TryGetRepositoryTreeCacheToUpdate, and the
            // entire repository tree cache is cleared rather than one entry.
            mTreeCache.GetRepositoryTreeCache(organizationId, repId).Clear();
        }

        /// <summary>
        /// Removes the children without writing new ones, then clears the repository tree cache the
        /// same way UpdateChildItemsForRevId does.
        /// </summary>
        void IDataStore.RemoveDirectoryChildrenData(RepId repId, long dirRevId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            RemoveDirectoryChildren(organizationId, repId, (int)dirRevId);

            mTreeCache.GetRepositoryTreeCache(organizationId, repId).Clear();
        }

        /// <summary>
        /// Works on the organization-wide triggers file rather than on a repository. An Id of -1
        /// inserts a new trigger; any other Id updates an existing one. The ACL cache is updated on
        /// both paths.
        /// </summary>
        TriggerInfo IDataStore.SaveRepositoriesTrigger(TriggerInfo obj, long aclId)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            if (obj.Id == -1)
            {
                // The id comes from the organization-wide repositories sequence, not from a
                // repository sequence.
                obj.Id = mSequences.GetNextRepositoriesObjectId();

                // The owner is resolved with GetOrCreateRepositoriesSeid, which is not tied to a
                // repository.
                obj.FIdOwner = GetRepositoriesSeidId(organizationId, obj.Owner);

                TriggerWriter.Write(
                    obj, (int)aclId,
                    mStorageFiles.GetRepositoriesTriggersFile(organizationId));

                mAclIdCache.UpdateTriggerAclId(organizationId, (int)obj.Id, (int)aclId);

                return obj;
            }

            // TriggerWriter.Update is not given aclId; on this path the ACL id is recorded only in
            // mAclIdCache.
            TriggerWriter.Update(obj, mStorageFiles.GetRepositoriesTriggersFile(organizationId));

            mAclIdCache.UpdateTriggerAclId(organizationId, (int)obj.Id, (int)aclId);

            return obj;
        }

        /// <summary>
        /// Deletes the trigger row by id, then drops its entry from the ACL cache.
        /// </summary>
        void IDataStore.DeleteRepositoriesTrigger(TriggerInfo trigger)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            TriggerWriter.DeleteTrigger(
                (int)trigger.Id, mStorageFiles.GetRepositoriesTriggersFile(organizationId));

            mAclIdCache.RemoveTriggerAclId(organizationId, (int)trigger.Id);
        }

        /// <summary>
        /// An ObjId of -1 inserts the source with a newly allocated id written back into
        /// source.ObjId; any other ObjId updates the existing row.
        /// </summary>
        void IDataStore.SaveReplicationSource(RepId repId, ReplicationSource source)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // The file is fetched once and used by whichever of the two writes runs.
            LockedStorageFile repositoryReplicationSourcesFile = mStorageFiles.GetRepositoryReplicationSourcesFile(organizationId, repId);

            if (source.ObjId == -1)
            {
                source.ObjId = mSequences.GetNextRepositoryObjectId(organizationId, repId);

                ReplicationSourceWriter.Write(
                    source, repositoryReplicationSourcesFile);

                return;
            }

            ReplicationSourceWriter.Update(
                source, repositoryReplicationSourcesFile);
        }

        /// <summary>
        /// Changes the caller's log object: ObjId is filled in when it is -1, and TimeStamp is
        /// always overwritten with the current time.
        /// </summary>
        void IDataStore.SaveReplicationLog(
            RepId repId, ReplicationLog log)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            log.ObjId = log.ObjId == -1 ? mSequences.GetNextRepositoryObjectId(organizationId, repId) : log.ObjId;
            log.TimeStamp = SystemDateTime.GetDateTime();

            // The row takes the possibly new id, the resolved owner id and the timestamp set just
            // above.
            ReplicationLogRow row = new ReplicationLogRow
            {
                Id = (int)log.ObjId,
                OwnerId = mSeidStore.GetOrCreateSeid(organizationId, repId, log.Owner, UserCreationControl.Active.Force),
                Timestamp = log.TimeStamp.Ticks,
                ReplicationSourceId = (int)log.FidReplicationSource,
                IsPackageReplication = log.bPackage
            };

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                StaticTransactionWriterSerializer.WriteReplicationLog(row, mTransactions.Files);
                return;
            }

            ReplicationLogWriter.Write(ref row, mStorageFiles.GetRepositoryReplicationLogFile(organizationId, repId));
        }

        /// <summary>
        /// Updates only the in-memory tree cache; no storage file is written.
        /// </summary>
        void IDataStore.CacheChangesetTree(
            RepId repId, long csetId, TreeNode tree)
        {
            // A null tree or a tree without RevInfo returns before any organization lookup or
            // activity registration.
            if (tree == null || tree.RevInfo == null)
                return;

            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            // The cache is touched only if one is available for updating; otherwise the tree is
            // not cached.
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(
                    organizationId, repId, out RepositoryTreeCache cache))
            {
                return;
            }

            // Maps the changeset number to the root revision id of the tree, then adds the whole
            // tree under it.
            cache.SetChangesetRootRevision((int)csetId, (int)tree.RevInfo.Id);

            cache.AddCompleteTree(tree);
        }

        #endregion

        ////////////////////////////////////////////////////////////////////////////////////////////////////

        void StoreSingleComment(uint orgId, RepId repId, int id, string comment)
        {
            // A null or empty comment writes nothing, so objects created without a comment get no
            // blob index entry.
            if (string.IsNullOrEmpty(comment))
                return;

            List<string> comments = new List<string>();
            List<int> ids = new List<int>();

            comments.Add(comment);
            ids.Add(id);

            // CommentWriter works on lists of ids and comments, so the single id and comment are
            // paired as one-element lists.
            CommentWriter.WriteComments(
                orgId, repId, ids, comments,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Resolves a SEID at organization level for objects such as triggers that are not stored
        /// under a repository.
        /// </summary>
        int GetRepositoriesSeidId(
            uint orgId, SEID owner)
        {
            return mSeidStore.GetOrCreateRepositoriesSeid(
                orgId, owner, UserCreationControl.Active.Force);
        }

        /// <summary>
        /// Drops a directory revision's child entries from both the cache and the child item index
        /// file.
        /// </summary>
        void RemoveDirectoryChildren(
            uint orgId, RepId repId, int dirRevId)
        {
            IMemoryMappedStorageFile mappedFile =
                mStorageFiles.GetRepositoryChildItemIndexFile(orgId, repId);

            // The cache entry is removed before the file entries.
            mChildItemIndexCache.GetRepositoryCache(orgId, repId).Remove(dirRevId);

            // Offsets are looked up by the directory revision id and then deleted together.
            List<long> entryOffSets = IdOffsetIndexReader.FindIdOffsetEntryOffsets(
                new HashSet<int> { dirRevId }, mappedFile);

            ObjectRemover.DeleteMany(entryOffSets, mappedFile);
        }

        /// <summary>
        /// Appends the object id to the mapping file at the offset of the replication log entry. A
        /// replicationLogId of -1 means no mapping.
        /// </summary>
        void MapObjectToReplicationLog(uint orgId,
            RepId repId, int objId,
            long replicationLogId)
        {
            if (replicationLogId == -1)
                return;

            long replicationLogOffset = ReplicationLogReader.FindReplicationLogOffset((int)replicationLogId,
                mStorageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            // If the log entry is not in the replication log file, no mapping is written and no
            // error is raised.
            if (replicationLogOffset == -1)
                return;

            ReplicationLogWriter.WriteReplicationLogMappings(
                new List<int>() { objId }, replicationLogOffset,
                mStorageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));
        }

        /// <summary>
        /// mRegisterWritingActivity may be null, in which case registering activity does nothing.
        /// </summary>
        void RegisterWritingActivity(uint orgId, RepId repId)
        {
            if (mRegisterWritingActivity == null)
                return;

            mRegisterWritingActivity.For(orgId, repId);
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////

        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        /// <summary>
        /// Asked on each write whether an explicit transaction is open on the repository; its Files
        /// property is where transactional rows are written.
        /// </summary>
        readonly ExplicitTransactions mTransactions;
        /// <summary>
        /// Built in the constructor and used for every owner and assignee SEID lookup or creation.
        /// </summary>
        readonly SeidStore mSeidStore;

        readonly AclIdCache mAclIdCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly ItemNameCache mItemNameCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly BlobIndexCache mBlobIndexCache;
        readonly TreeCache mTreeCache;
        readonly IDeleteChangesetFileBlobs mDeleteChangesetFileBlobs;
        readonly IGetOrganizationId mGetOrganizationId;
        /// <summary>
        /// Optional; RegisterWritingActivity skips it when it is null.
        /// </summary>
        readonly RegisterWritingActivity mRegisterWritingActivity;
    }
}

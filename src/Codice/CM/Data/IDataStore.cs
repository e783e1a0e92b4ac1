/*
 * Write side of the repository data layer, the counterpart of IDataQuery. It creates, updates,
 * renames and removes attributes, links, changesets, branches, labels, reviews and review
 * comments, realizations of moves, links and attributes, triggers and replication records. Most
 * creation calls receive the timestamp, GUID and owner SEID as parameters rather than returning
 * them, and several also receive the object id. The methods with the Full suffix remove an object
 * by id; DeleteChangesetFull takes a ChangesetInfo instead.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Replication;

namespace Codice.CM.Data
{
    public interface IDataStore
    {
        /// <summary>
        /// Returns an AttributeInfo. CreateBranch, CreateMarker and CreateLink also return info
        /// objects; every other Create method returns a long.
        /// </summary>
        AttributeInfo CreateAttribute(
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            Guid guid,
            long aclId,
            SEID owner,
            long replicationLogId);

        long CreateAttributeRealization(
            RepId repId,
            long attrId,
            long srcObj,
            string value,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner,
            long replicationLogId);

        void UpdateObjectComment(
            RepId repId,
            long objId,
            string newComment);

        /// <summary>
        /// Takes a DateTime rather than UTC ticks, plus a completeness flag and a root revision id.
        /// UpdateChangesetAsComplete also takes a root revision id.
        /// </summary>
        long CreateChangeset(RepId repId,
            long csetId,
            string comment,
            long brId,
            DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            SEID owner);

        BranchInfo CreateBranch(
            RepId repId,
            long csetId,
            string name,
            long parentId,
            string comment,
            ulong utcTimeTicks,
            Guid guid,
            long aclId,
            SEID owner);

        /// <summary>
        /// Takes no GUID, unlike CreateBranch.
        /// </summary>
        MarkerInfo CreateMarker(
            RepId repId,
            string name,
            long csetId,
            string comment,
            ulong utcTimeTicks,
            long aclId,
            SEID owner);

        /// <summary>
        /// The update methods take a DateTime for the time of the change, while most creation
        /// methods take ulong UTC ticks.
        /// </summary>
        void UpdateAttributeRealization(
            RepId repId,
            long attributeRealId,
            string newValue,
            DateTime modified);

        /// <summary>
        /// Records a move by its source and destination paths, each with its directory revision id.
        /// </summary>
        long CreateMoveRealization(
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner);

        long CreateLinkRealization(
            RepId repId,
            long id,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            Guid guid,
            SEID owner);

        LinkInfo CreateLink(
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            Guid guid,
            long aclId,
            SEID owner);

        /// <summary>
        /// The status and the target type are plain ints.
        /// </summary>
        long CreateReview(
            RepId repId,
            long id,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            DateTime modified,
            long replicationLogId,
            Guid guid,
            SEID owner);

        long CreateReviewComment(
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string commentText,
            ulong utcTimeTicks,
            long replicationLogId,
            Guid guid,
            SEID owner);

        /// <summary>
        /// Takes a parent comment id and an applied-in changeset id;
        /// SetCodeReviewCommentAppliedInChangeset sets the latter on an existing comment.
        /// </summary>
        long CreateCodeReviewComment(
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
            SEID owner);

        void UpdateReview(
            RepId repId,
            long id,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            DateTime modified);

        void UpdateReviewComment(
            RepId repId,
            long id,
            long reviewId,
            long revisionId,
            string locationSpec,
            string comment,
            DateTime timestamp);

        void SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long commentId,
            long changesetId);

        void RenameAttribute(RepId repId, long attributeId, string newName);

        void RenameLink(RepId repId, long linkId, string newName);

        void RenameMarker(
            RepId repId,
            long markerId,
            string newName);

        /// <summary>
        /// Returns a bool; every other update method here returns nothing.
        /// </summary>
        bool UpdateBranchHead(RepId repId, long brId, long changesetId);

        void RemoveReview(
            RepId repId,
            long reviewId);

        void RemoveReviewComment(
            RepId repId,
            long reviewCommentId);

        void RenameBranch(
            RepId repId,
            long brId,
            string newName);

        void RemoveAttributeRealization(
            RepId repId,
            long id);

        void RemoveLinkRealization(
            RepId repId,
            long id);

        void UpdateMarkerChangeset(
            RepId repId,
            long markerId,
            long changesetId);

        void UpdateChangesetAsComplete(
            RepId repId,
            long csetObjId,
            long rootRevId);

        /// <summary>
        /// Trigger storage takes no RepId, and DeleteRepositoriesTrigger receives the whole
        /// TriggerInfo.
        /// </summary>
        TriggerInfo SaveRepositoriesTrigger(
            TriggerInfo obj,
            long aclId);

        void DeleteRepositoriesTrigger(TriggerInfo triggerId);

        void DeleteMarkerFull(
            RepId repId,
            long mkId);

        void SaveReplicationSource(
            RepId repId,
            ReplicationSource source);

        void DeleteAttributeFull(
            RepId repId,
            long attId);

        /// <summary>
        /// Removes the link type together with all its realizations.
        /// </summary>
        void DeleteLinkFull(
            RepId repId,
            long linkId);

        /// <summary>
        /// Takes the selected changeset, the ids to move as returned by
        /// IDataQuery.GetMoveCandidates, the head of the source branch and the id of the
        /// destination branch.
        /// </summary>
        void MoveChangeset(
            RepId repId,
            ChangesetInfo selectedCset,
            System.Collections.Generic.ICollection<long> csetsToMove,
            long srcBranchHead,
            long dstBranchId);

        void DeleteBranchFull(
            RepId repId,
            long brId);

        void SaveReplicationLog(
            RepId repId,
            ReplicationLog log);

        void DeleteItemFull(
            RepId repId,
            long itemId);

        /// <summary>
        /// Stores a TreeNode for a changeset, the same type that IDataQuery.GetChangesetTree
        /// returns.
        /// </summary>
        void CacheChangesetTree(
            RepId repId,
            long csetId,
            TreeNode tree);

        void DeleteChangesetFull(
            RepId repId,
            ChangesetInfo csetInfo);

        /// <summary>
        /// The revision type is passed as a raw short.
        /// </summary>
        void UpdateRevisionTypeItem(
            RepId repId,
            long itemId,
            short revType);

        void UpdateChildItemsForRevId(
            RepId repId,
            long revId,
            System.Collections.Generic.List<ChildItem> childItems);

        void RemoveDirectoryChildrenData(
            RepId repId,
            long dirRevId);
    }
}

/*
 * Creates repository objects: repositories, revisions, items, triggers, changesets, attributes,
 * branches, links, markers, moves, reviews, comments and secured paths. Every creator except those
 * for revisions, items and triggers takes an owner SEID. Return types vary: some creators return
 * an info object and others a long, while the revision, item, attribute realization and move
 * realization creators return nothing.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public interface ISecuredObjectCreator
    {
        /// <summary>
        /// Returns the new RepositoryInfo; the repository to build on is passed as parentRepId
        /// rather than as a target RepId.
        /// </summary>
        RepositoryInfo CreateSecuredRepository(
            string repositoryName,
            Module module,
            RepId parentRepId,
            SEID owner);

        /// <summary>
        /// These batch creators take lists and return nothing, so callers get no ids back for the
        /// created objects.
        /// </summary>
        void CreateSecuredRevisions(
            RepId repId,
            List<RevisionInfo> revisions);

        void CreateSecuredItems(
            RepId repId,
            List<ItemInfo> items);

        /// <summary>
        /// Takes and returns a TriggerInfo, and unlike the other creators has no RepId or owner.
        /// </summary>
        TriggerInfo CreateTrigger(
            TriggerInfo info);

        /// <summary>
        /// The caller supplies csetId, parentCset and rootRevId. Time is passed as a DateTime here,
        /// but as UInt64 UTC ticks in CreateBranch, CreateLinkRealization and CreateMarker.
        /// </summary>
        long CreateChangeset(
            RepId repId,
            long csetId,
            string comment,
            long brId,
            DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            SEID owner);

        AttributeInfo CreateAttribute(
            RepId repId,
            string name,
            string comment,
            SEID owner);

        void CreateAttributeRealization(
            RepId repId,
            long attrId,
            long srcObj,
            string value,
            SEID owner);

        /// <summary>
        /// The caller supplies the branch Guid, the parent id and the changeset id rather than
        /// receiving them back.
        /// </summary>
        BranchInfo CreateBranch(
            RepId repId,
            long csetId,
            string name,
            long parentId,
            Guid guid,
            string comment,
            UInt64 utcTimeTicks,
            SEID owner);

        LinkInfo CreateLink(
            RepId repId,
            string name,
            string comment,
            Guid guid,
            SEID owner);

        /// <summary>
        /// Connects the src and dst object ids through linkId and returns a long.
        /// </summary>
        long CreateLinkRealization(
            RepId repId,
            long linkId,
            long src,
            long dst,
            UInt64 utcTimeTicks,
            SEID owner);

        MarkerInfo CreateMarker(
            RepId repId,
            string name,
            long csetId,
            string comment,
            UInt64 utcTimeTicks,
            SEID owner);

        /// <summary>
        /// Describes both source and destination as a pair of path and directory revision id.
        /// </summary>
        void CreateMoveRealization(
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            SEID owner);

        /// <summary>
        /// status and targetType are passed as plain ints rather than enums.
        /// </summary>
        long CreateReview(
            RepId repId,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            DateTime modified,
            SEID owner);

        long CreateReviewComment(
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string comment,
            SEID owner);

        /// <summary>
        /// Unlike CreateReviewComment, this takes a parent comment id, a CodeReviewCommentType and
        /// a changeset id, and takes location rather than locationSpec.
        /// </summary>
        long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string location,
            long csetId,
            SEID owner);

        /// <summary>
        /// Returns a long for a path and tag within a repository.
        /// </summary>
        long CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            SEID owner);
    }
}

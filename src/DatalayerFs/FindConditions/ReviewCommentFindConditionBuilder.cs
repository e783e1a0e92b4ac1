/*
 * Translates one query predicate into a review comment row filter. The switch on
 * predicate.FieldType compiles the predicate with FieldConditionBuilder into a date, GUID, int or
 * string test and wraps it in the matching condition class. The location spec and owner cases read
 * storage files once here, at build time. The comment case relies on commentFinder for each
 * examined row.
 */
using System;
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReviewCommentFindConditionBuilder
    {
        internal static IFindCondition<ReviewCommentRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByReviewCommentDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.Guid:
                    return new FindByReviewCommentGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));
                case EnumQueryAttributeType.Id:
                    return new FindByReviewCommentIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                // Location specs are stored as names in a separate specs file, so the string test
                // is resolved now into a set of name offsets for this organization and repository.
                case EnumQueryAttributeType.CommentLocationSpec:
                    Func<string, bool> locationSpecCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByReviewCommentLocationCondition.Build(
                        orgId, repId, locationSpecCondition, storageFiles);
                case EnumQueryAttributeType.CommentReviewId:
                    return new FindByReviewCommentReviewIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.CommentRevisionId:
                    return new FindByReviewCommentRevisionIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.CommentParentId:
                    return new FindByReviewCommentParentIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                // The int test is applied to the comment's Type after it is cast to int.
                case EnumQueryAttributeType.CommentType:
                    return new FindByReviewCommentTypeCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.CommentChangesetId:
                    return new FindByReviewCommentChangesetIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.CommentAppliedInChangesetId:
                    return new FindByReviewCommentAppliedInChangesetIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                // Comment text comes from commentFinder rather than the row, once per examined
                // row.
                case EnumQueryAttributeType.Comment:
                    return new FindByReviewCommentComment(
                        FieldConditionBuilder.BuildStringCondition(predicate), commentFinder);
                // Owner names are resolved to seid ids once, before any row is examined.
                case EnumQueryAttributeType.Owner:
                    return FindByReviewCommentOwner.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            // Field types without a case above reach this throw, and the message includes the
            // field type.
            throw new NotSupportedException(string.Format(
                "The condition {0} is not supported yet.",
                predicate.FieldType));
        }
    }
}

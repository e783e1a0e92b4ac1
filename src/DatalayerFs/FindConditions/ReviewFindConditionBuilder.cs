/*
 * Translates one query predicate into a review row filter. It switches on predicate.FieldType and
 * compiles the predicate with FieldConditionBuilder into the int, string, date or GUID test the
 * chosen condition needs. The assignee, title and owner cases go through Build methods that take
 * the organization, repository and storage files. The other cases construct their condition
 * directly from the compiled test.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReviewFindConditionBuilder
    {
        internal static IFindCondition<ReviewRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                // Assignee names are turned into a set of review ids through the repository's
                // review users file before any review row is tested.
                case EnumQueryAttributeType.ReviewAssignee:
                    return FindByReviewReviewer.Build(
                        orgId,
                        repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);
                case EnumQueryAttributeType.Date:
                    return new FindByReviewDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.Guid:
                    return new FindByReviewGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));
                case EnumQueryAttributeType.Id:
                    return new FindByReviewIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.ReviewStatus:
                    return new FindByReviewStatusCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                // ReviewTarget and ReviewTargetId share one case, so both produce the same int
                // test wrapped in FindByReviewTargetCondition.
                case EnumQueryAttributeType.ReviewTarget:
                case EnumQueryAttributeType.ReviewTargetId:
                    return new FindByReviewTargetCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.ReviewTargetType:
                    return new FindByReviewTypeCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.ReviewTitle:
                    Func<string, bool> titleCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByReviewTitleCondition.Build(orgId, repId, titleCondition, storageFiles);
                case EnumQueryAttributeType.Owner:
                    return FindByReviewOwner.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            // Any unlisted field type ends here with NotSupportedException naming the field.
            throw new NotSupportedException(string.Format(
                "The condition {0} is not supported yet.",
                predicate.FieldType));
        }
    }
}

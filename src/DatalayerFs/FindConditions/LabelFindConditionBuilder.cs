/*
 * Maps one label query predicate to a label find condition according to its field type. For each
 * field it builds the value test with the FieldConditionBuilder method for that field's type (int,
 * string, date or GUID) and wraps it in the label condition for that field. Cases that call a
 * Build factory pass orgId, repId and storageFiles so the factory can consult the repository's
 * files, and the others construct a condition directly around the delegate. Field types without a
 * case throw NotSupportedException, and operator errors from FieldConditionBuilder propagate
 * unchanged.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class LabelFindConditionBuilder
    {
        internal static IFindCondition<LabelRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                // The attribute-type predicate is compared as an integer, while the
                // attribute-value predicate below uses the string builder and so also supports
                // LIKE.
                case EnumQueryAttributeType.AttributeTypeCommon:
                    Func<int, bool> attTypeCondition = FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByLabelAttributeType.Build(orgId, repId, attTypeCondition, storageFiles);

                case EnumQueryAttributeType.AttributeValueCommon:
                    Func<string, bool> attValueCondition = FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByLabelAttributeValue.Build(orgId, repId, attValueCondition, storageFiles);

                // BuildDateCondition yields a test on ticks, which FindByLabelDate applies to the
                // row timestamp.
                case EnumQueryAttributeType.Date:
                    return new FindByLabelDate(FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.Guid:
                    return new FindByLabelGuid(FieldConditionBuilder.BuildGuidCondition(predicate));

                case EnumQueryAttributeType.Id:
                    return new FindByLabelIdCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                // Name predicates, LIKE included, are resolved against the label names file once
                // instead of once per row.
                case EnumQueryAttributeType.MarkerName:
                    return FindByLabelNameCondition.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.MarkerBranch:
                    return FindByLabelBranch.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), 
                        storageFiles);

                case EnumQueryAttributeType.MarkerChangeset:
                    return new FindByLabelChangesetCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                // Comment tests use the string builder, and the commentFinder is handed to
                // FindByLabelComment together with the delegate.
                case EnumQueryAttributeType.Comment:
                    return new FindByLabelComment(
                        FieldConditionBuilder.BuildStringCondition(predicate), commentFinder);

                // Each replication field is paired with the builder for its type: ids as int, the
                // source date as ticks, and repository and server names as strings.
                case EnumQueryAttributeType.ObjReplicationLogId:
                    Func<int, bool> replicationLogIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);

                    return FindByLabelReplicationLogId.Build(orgId, repId, replicationLogIdCondition, storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    return FindByLabelReplicationLogDate.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildDateCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceId:
                    return FindByLabelReplicationSourceId.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), 
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    return FindByLabelReplicationSourceRepository.Build(
                        orgId,
                        repId, 
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    return FindByLabelReplicationSourceServer.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                // The owner is matched as a string, so all string operators, LIKE included, apply.
                case EnumQueryAttributeType.Owner:
                    return FindByLabelOwner.Build(
                        orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate),
                        storageFiles);

                // The message names the field type, whereas operators a builder does not handle
                // are reported earlier by FieldConditionBuilder with its own message.
                default:
                    throw new NotSupportedException(
                        string.Format("The condition {0} is not supported yet.", predicate.FieldType));
            }
        }
    }
}

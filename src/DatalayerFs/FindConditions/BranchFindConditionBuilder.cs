/*
 * Turns one query predicate into a row filter for branches, choosing the filter by the predicate's
 * field type. Fields kept in the branch row itself (date, id, guid, parent) get a filter that
 * tests each row's own value, and the comment filter looks the text up once per row. Fields held
 * elsewhere (attributes, changesets, items, names, owners, replication data) go through a Build
 * method. That method reads the repository's storage files up front and reduces the result to a
 * set of ids, name offsets or owner ids. Building those filters can be slow, but matching stays a
 * set lookup.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class BranchFindConditionBuilder
    {
        /// <summary>
        /// ipId and repId choose which repository's files storageFiles opens, and commentFinder is
        /// used only by the comment case. Every case first turns the predicate into a typed test
        /// (int, long date, string or Guid) with FieldConditionBuilder. It then hands that test to
        /// the filter that knows where the field lives.
        /// </summary>
        internal static IFindCondition<BranchRow> BuildFromPredicate(
            uint ipId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                // Attribute type: the int test is applied to attribute ids, and the matching
                // object ids become the branch ids.
                case EnumQueryAttributeType.AttributeTypeCommon:
                    Func<int, bool> attIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByBranchAttributeType.Build(
                        ipId, repId, attIdCondition, storageFiles);

                case EnumQueryAttributeType.AttributeValueCommon:
                    Func<string, bool> branchAttValueCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByBranchAttributeValue.Build(
                        ipId, repId, branchAttValueCondition, storageFiles);

                // Changeset date: a branch matches when at least one of its changesets has a date
                // that passes the test.
                case EnumQueryAttributeType.BranchChangesets:
                    Func<long, bool> csetDateCondition =
                        FieldConditionBuilder.BuildDateCondition(predicate);
                    return FindByBranchChangesetDate.Build(
                        ipId, repId, csetDateCondition, storageFiles);

                // Item: a branch matches when one of its changesets holds a revision of an item
                // whose id passes the test.
                case EnumQueryAttributeType.BranchItem:
                    Func<int, bool> itemCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByBranchItem.Build(
                        ipId, repId, itemCondition, storageFiles);

                // Date, id, parent and guid are read straight from each BranchRow, so no file is
                // read while building these filters.
                case EnumQueryAttributeType.Date:
                    Func<long, bool> branchDateCondition =
                        FieldConditionBuilder.BuildDateCondition(predicate);
                    return new FindByBranchDate(branchDateCondition);

                case EnumQueryAttributeType.Id:
                    Func<int, bool> branchIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByBranchIdCondition(branchIdCondition);

                case EnumQueryAttributeType.BranchName:
                    Func<string, bool> branchNameCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByBranchName.Build(
                        ipId, repId, branchNameCondition, storageFiles);

                // The guid list form is checked first. Only when the predicate isn't a list is it
                // read as a single Guid test.
                case EnumQueryAttributeType.Guid:
                    if (FindByBranchGuidList.IsGuidListCondition(predicate))
                        return FindByBranchGuidList.Build(predicate);

                    Func<Guid, bool> branchGuidCondition =
                        FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new FindByBranchGuidCondition(branchGuidCondition);

                // Comment text isn't in the branch row, so this filter asks commentFinder for it
                // once per tested row.
                case EnumQueryAttributeType.Comment:
                    Func<string, bool> commentCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindByBranchComment(commentCondition, commentFinder);

                case EnumQueryAttributeType.Owner:
                    Func<string, bool> ownerNameCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByBranchOwner.Build(
                        ipId, repId, ownerNameCondition, storageFiles);

                case EnumQueryAttributeType.BranchParent:
                    Func<int, bool> parentIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByBranchParentCondition(parentIdCondition);

                // Every replication case ends in a set of branch ids taken from the replication
                // log. Source id, repository and server first find the matching replication
                // sources.
                case EnumQueryAttributeType.ObjReplicationLogId:
                    Func<int, bool> replicationLogIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByBranchReplicationLogId.Build(
                        ipId,
                        repId,
                        replicationLogIdCondition,
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    Func<long, bool> replicationLogDateCondition =
                        FieldConditionBuilder.BuildDateCondition(predicate);
                    return FindByBranchReplicationLogDate.Build(
                        ipId,
                        repId,
                        replicationLogDateCondition,
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceId:
                    Func<int, bool> replicationSourceIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByBranchReplicationSourceId.Build(
                        ipId,
                        repId,
                        replicationSourceIdCondition,
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    Func<string, bool> repositoryNameCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByBranchReplicationSourceRepository.Build(
                        ipId,
                        repId,
                        repositoryNameCondition,
                        storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    Func<string, bool> serverCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByBranchReplicationSourceServer.Build(
                        ipId,
                        repId,
                        serverCondition,
                        storageFiles);

                // Any field type without a case here throws NotSupportedException, and the message
                // names that field type.
                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.",
                        predicate.FieldType));
            }
        }
    }
}

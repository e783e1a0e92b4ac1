/*
 * Maps a query predicate onto a changeset-row filter for shelve queries, and can add a
 * shelves-only test to a filter. For each field type, FieldConditionBuilder turns the predicate
 * into a typed delegate. Direct-field cases wrap that delegate in a condition class that tests
 * each row. The attribute, owner and replication cases go through Build methods that also take the
 * org, repository and storage files. Comment predicates use the supplied CommentFinder. Unknown
 * field types throw NotSupportedException.
 */
using System;

using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ShelveFindConditionBuilder
    {
        internal static IFindCondition<ChangesetRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            CommentFinder commentFinder,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                // Both attribute builders receive orgId, repId and storageFiles along with the
                // delegate, unlike the direct-field cases below.
                case EnumQueryAttributeType.AttributeTypeCommon:
                    Func<int, bool> attIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByChangesetAttributeType.Build(
                        orgId, repId, attIdCondition, storageFiles);
                case EnumQueryAttributeType.AttributeValueCommon:
                    Func<string, bool> attValueCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetAttributeValue.Build(
                        orgId, repId, attValueCondition, storageFiles);
                // Date predicates become tests on long values rather than on DateTime values.
                case EnumQueryAttributeType.Date:
                    Func<long, bool> dateCondition =
                        FieldConditionBuilder.BuildDateCondition(predicate);
                    return new FindByChangesetDateCondition(dateCondition);
                case EnumQueryAttributeType.Guid:
                    Func<Guid, bool> guidCondition =
                        FieldConditionBuilder.BuildGuidCondition(predicate);
                    return new FindByChangesetGuidCondition(guidCondition);
                // Id and ChangesetId are separate predicates. They map to
                // FindByChangesetObjIdCondition and FindByChangesetIdCondition respectively, so
                // choosing the wrong field type tests the wrong value.
                case EnumQueryAttributeType.Id:
                    Func<int, bool> objIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByChangesetObjIdCondition(objIdCondition);
                // The parent predicate is an int test wrapped in its own condition class, separate
                // from both id cases.
                case EnumQueryAttributeType.ChangesetParent:
                    Func<int, bool> parentObjIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByChangesetParentIdCondition(
                        parentObjIdCondition);
                case EnumQueryAttributeType.ChangesetId:
                    Func<int, bool> csetIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByChangesetIdCondition(
                        csetIdCondition);
                // This is the only case that uses commentFinder; it is passed on together with the
                // string test.
                case EnumQueryAttributeType.Comment:
                    Func<string, bool> commentCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return new FindByChangesetComment(
                        commentCondition, commentFinder);
                // The owner filter comes from the same FindByChangesetOwner.Build that
                // FindByRevisionOwner uses, and it receives orgId, repId and storageFiles.
                case EnumQueryAttributeType.Owner:
                    Func<string, bool> ownerCondition =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetOwner.Build(
                        orgId,
                        repId,
                        ownerCondition,
                        storageFiles);
                // Each of the five replication fields has its own builder that takes org,
                // repository and storage. The log id and source id become int tests, the source
                // date becomes a long test, and the source repository and server become string
                // tests.
                case EnumQueryAttributeType.ObjReplicationLogId:
                    Func<int, bool> replLogIdCond =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByChangesetReplicationLogId.Build(
                        orgId, repId, replLogIdCond, storageFiles);
                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    Func<long, bool> replSrcDateCond =
                        FieldConditionBuilder.BuildDateCondition(predicate);
                    return FindByChangesetReplicationLogDate.Build(
                        orgId, repId, replSrcDateCond, storageFiles);
                case EnumQueryAttributeType.ObjReplicationSourceId:
                    Func<int, bool> replSrcIdCond =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return FindByChangesetReplicationSourceId.Build(
                        orgId, repId, replSrcIdCond, storageFiles);
                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    Func<string, bool> replSrcRepCond =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetReplicationSourceRepository.Build(
                        orgId, repId, replSrcRepCond, storageFiles);
                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    Func<string, bool> replSrcSvrCond =
                        FieldConditionBuilder.BuildStringCondition(predicate);
                    return FindByChangesetReplicationSourceServer.Build(
                        orgId, repId, replSrcSvrCond, storageFiles);
                // Shelve id predicates get their own condition class rather than reusing the
                // changeset-id condition.
                case EnumQueryAttributeType.ShelveId:
                    Func<int, bool> shelveIdCondition =
                        FieldConditionBuilder.BuildIntCondition(predicate);
                    return new FindByShelveIdCondition(shelveIdCondition);
                default:
                    // The message names the field type that was not handled, for example an
                    // attribute type that only the revision builders support.
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.",
                        predicate.FieldType));
            }
        }

        /// <summary>
        /// BuildFromPredicate never adds the shelves-only test itself. This method passes
        /// findCondition and a new FindOnlyShelves to GenericConditionBuilder.AddGlobalCondition,
        /// so a shelve query needs both calls for that test to take part.
        /// </summary>
        internal static IFindCondition<ChangesetRow> AddShelvesCondition(
            IFindCondition<ChangesetRow> findCondition)
        {
            return GenericConditionBuilder<ChangesetRow>.AddGlobalCondition(
                findCondition, new FindOnlyShelves());
        }
    }
}

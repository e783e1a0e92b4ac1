/*
 * Translates parsed query predicates on revisions into IFindCondition<RevisionRow> objects used to
 * scan revision rows. BuildFromPredicate switches on the predicate's field type. Direct column
 * tests become row predicates, while branch, date, archive, owner, attribute and replication
 * fields are first resolved into id sets against other repository files or the blob index cache.
 * NeedNotInShelveCondition tells callers when AddRevisionNotInShelveCondition's non-negative
 * changeset filter applies. ContainsReturnParentCondition detects the return-parent flag, which
 * BuildFromPredicate itself turns into a match-all condition.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Builds a find condition for revisions from a predicate.
     */
    internal static class RevisionFindConditionBuilder
    {
        /// <summary>
        /// Attaches FindByRevisionNotInShelve to the given condition as a global condition through
        /// GenericConditionBuilder.
        /// </summary>
        internal static IFindCondition<RevisionRow> AddRevisionNotInShelveCondition(
            IFindCondition<RevisionRow> findCondition)
        {
            return GenericConditionBuilder<RevisionRow>.AddGlobalCondition(findCondition,
                new FindByRevisionNotInShelve());
        }

        /// <summary>
        /// Some cases read storage files or the blob index cache at build time, not during the row
        /// scan. Building one condition can therefore cost a full read of other repository data.
        /// </summary>
        internal static IFindCondition<RevisionRow> BuildFromPredicate(
            uint orgId, RepId repId, Predicate predicate, StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.AttributeTypeCommon:
                    return FindByRevisionAttributeType.Build(
                        orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.AttributeValueCommon:
                    return FindByRevisionAttributeValue.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // The changeset and shelve fields both read ChangesetId. The changeset variant
                // accepts only non-negative ids, while the shelve variant negates ids below -1
                // before testing them.
                case EnumQueryAttributeType.RevisionChangeset:
                    return new FindByRevisionChangesetIdCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.RevisionShelve:
                    return new FindByRevisionShelveIdCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                // The branch field is resolved through the repository's changesets file into a set
                // of changeset ids before any revision row is read.
                case EnumQueryAttributeType.RevisionBranch:
                    return FindByRevisionBranch.Build(orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                // Both item field types map to the same item id test. That test also drops rows
                // with negative changeset ids.
                case EnumQueryAttributeType.RevisionItem:
                case EnumQueryAttributeType.RevisionItemId:
                    return new FindByRevisionItemIdCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                // The return-parent flag filters nothing here, so it matches every row.
                // ContainsReturnParentCondition lets callers detect the flag separately.
                case EnumQueryAttributeType.RevisionReturnParent:
                    return new FindTrueCondition<RevisionRow>();

                case EnumQueryAttributeType.Guid:
                    return new FindByRevisionGuidCondition(FieldConditionBuilder.BuildGuidCondition(predicate));

                case EnumQueryAttributeType.Id:
                    return new FindByRevisionIdCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.RevisionParent:
                    return new FindByRevisionParentIdCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                // Size is built as a long condition. Dates also become long predicates, through
                // BuildDateCondition.
                case EnumQueryAttributeType.RevisionSize:
                    return new FindByRevisionSizeCondition(FieldConditionBuilder.BuildLongCondition(predicate));

                case EnumQueryAttributeType.RevisionType:
                    return new FindByRevisionTypeCondition(FieldConditionBuilder.BuildIntCondition(predicate));

                // This is the only case that uses blobIndexCache. The archive state comes from
                // cached blob keys, not from revision row fields.
                case EnumQueryAttributeType.RevisionArchived:
                    return FindByRevisionArchivedCondition.Build(
                        orgId, repId, FieldConditionBuilder.BuildBooleanCondition(predicate), blobIndexCache);

                case EnumQueryAttributeType.Owner:
                    return FindByRevisionOwner.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // All replication fields are reduced to revision id sets through the replication
                // log. The source fields first select replication sources, then the log entries
                // that reference them.
                case EnumQueryAttributeType.ObjReplicationLogId:
                    return FindByRevisionReplicationLogId.Build(
                        orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceDate:
                    return FindByRevisionReplicationLogDate.Build(
                        orgId, repId, FieldConditionBuilder.BuildDateCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceId:
                    return FindByRevisionReplicationSourceId.Build(
                        orgId, repId, FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceRepository:
                    return FindByRevisionReplicationSourceRepository.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ObjReplicationSourceServer:
                    return FindByRevisionReplicationSourceServer.Build(
                        orgId, repId, FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.Date:
                    return FindByRevisionDate.Build(
                        orgId, repId, FieldConditionBuilder.BuildDateCondition(predicate), storageFiles);
                // Any field type without a case throws NotSupportedException, and the message
                // names the field type.
                default:
                    throw new NotSupportedException(string.Format(
                        "The condition {0} is not supported yet.", predicate.FieldType));
            };
        }

        /// <summary>
        /// For example, a query on RevisionSize alone returns true. A query that also names
        /// RevisionShelve returns false, because that predicate must reach rows with negative
        /// changeset ids.
        /// </summary>
        internal static bool NeedNotInShelveCondition(GenericCondition genericCondition)
        {
            // private workspace revisions can be found only with Changeset or Shelve conditions
            Predicate predicate = PredicateFinder.FindCondition(
                genericCondition, EnumQueryAttributeType.RevisionChangeset);

            // A changeset predicate already rejects negative ids itself, so no extra filter is
            // needed.
            if (predicate != null)
            {
                return false;
            }

            predicate = PredicateFinder.FindCondition(
                genericCondition, EnumQueryAttributeType.RevisionShelve);

            return predicate == null;
        }

        /// <summary>
        /// Returns true only when a RevisionReturnParent predicate exists and
        /// BooleanConditionChecker reports it as enabled. A flag that is present but disabled gives
        /// false.
        /// </summary>
        internal static bool ContainsReturnParentCondition(GenericCondition genericCondition)
        {
            Predicate predicate = PredicateFinder.FindCondition(
                genericCondition, EnumQueryAttributeType.RevisionReturnParent);

            return predicate != null && BooleanConditionChecker.IsEnabled(predicate);
        }
    }
}

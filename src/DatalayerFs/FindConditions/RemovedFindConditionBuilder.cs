/*
 * Turns one query predicate about removed items into a condition over MoveRealizationRow, reusing
 * the conditions defined for moves. Removes have no destination revision, so branch and changeset
 * predicates, including the revision-oriented ones, are mapped to the source revision.
 * AddRemoveRealizationCondition then restricts results to rows whose DstRevId is the empty
 * marker's.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class RemovedFindConditionBuilder
    {
        internal static IFindCondition<MoveRealizationRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            // There are no destination cases here, so a MoveDst attribute falls through to the
            // exception at the end.
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    //A remove with lower date and a move with higher one
                    //would be possible
                    return new FindByMoveRealizationDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.MoveSrcDirRev:
                    return new FindByMoveRealizationSrcRev(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                //Keep in mind that removed objects do NOT have a dst changeset so
                //the only way to query for removed based on a changeset is to search for
                //the branch and the src Rev
                case EnumQueryAttributeType.RevisionBranch:
                case EnumQueryAttributeType.MoveSrcBranch:
                    return FindByMoveRealizationSrcBranch.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                // Both changeset attributes resolve to the revision ids of matching changesets and
                // are compared with the row's source revision.
                case EnumQueryAttributeType.RevisionChangeset:
                case EnumQueryAttributeType.MoveSrcChangeset:
                    return FindByMoveRealizationSrcChangeset.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.RevisionItem:
                case EnumQueryAttributeType.RevisionItemId:
                    return new FindByMoveRealizationItemId(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.Owner:
                    return FindByMoveRealizationOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            // Unsupported field types throw NotSupportedException naming the type.
            throw new System.NotSupportedException(
                string.Format("The condition {0} is not supported yet.",
                predicate.FieldType));
        }

        /// <summary>
        /// Required on removed-item queries, since the source-side conditions alone would also
        /// match move rows.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> AddRemoveRealizationCondition(
            IFindCondition<MoveRealizationRow> findCondition)
        {
            return GenericConditionBuilder<MoveRealizationRow>.AddGlobalCondition(
                findCondition, new FindByMoveRealizationForRemove());
        }
    }
}

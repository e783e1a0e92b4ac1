/*
 * Turns one merge query predicate into a condition over link realization rows, choosing the
 * condition by the predicate's field type. Date, id, guid and link type predicates become
 * conditions that test a row field directly. Branch and changeset predicates are first resolved
 * into sets of changeset object ids. The source-side cases also add the ids of matching "interval"
 * link realizations before the set is used. AddMergeLinksCondition combines any built condition
 * with FindOnlyMergeLinks, so links that are not merges are excluded.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class MergeFindConditionBuilder
    {
        internal static IFindCondition<LinkRealizationRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch(predicate.FieldType)
            {
                case EnumQueryAttributeType.Date:
                    return new FindByLinkRealizationDateCondition(
                        FieldConditionBuilder.BuildDateCondition(predicate));
                case EnumQueryAttributeType.Id:
                    return new FindByLinkRealizationIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));
                case EnumQueryAttributeType.Guid:
                    return new FindByLinkRealizationGuidCondition(
                        FieldConditionBuilder.BuildGuidCondition(predicate));
                // Destination cases use the changeset ids directly; only the source cases go
                // through FindMergeObjIdsFromSourceObjIds.
                case EnumQueryAttributeType.MergeDstBranch:
                    return new FindByLinkRealizationDstIds(
                        ChangesetQuery.FindChangesetObjIdsForBranch(
                            orgId, repId,
                            FieldConditionBuilder.BuildIntCondition(predicate),
                            storageFiles));
                case EnumQueryAttributeType.MergeDstChangeset:
                    return new FindByLinkRealizationDstIds(
                        ChangesetQuery.FindChangesetObjIdsForChangeset(
                            orgId, repId,
                            FieldConditionBuilder.BuildIntCondition(predicate),
                            storageFiles));
                // The branch predicate selects changesets; their object ids, together with the
                // related interval realization ids, become the allowed source ids.
                case EnumQueryAttributeType.MergeSrcBranch:
                    System.Collections.Generic.HashSet<int> mergeFromObjIds =
                        ChangesetQuery.FindChangesetObjIdsForBranch(
                            orgId,
                            repId,
                            FieldConditionBuilder.BuildIntCondition(predicate),
                            storageFiles);

                    return new FindByLinkRealizationSrcIds(
                       FindMergeObjIdsFromSourceObjIds(orgId, repId, mergeFromObjIds, storageFiles));

                case EnumQueryAttributeType.MergeSrcChangeset:
                    System.Collections.Generic.HashSet<int> mergeFromObjIdsCS =
                        ChangesetQuery.FindChangesetObjIdsForChangeset(
                            orgId,
                            repId,
                            FieldConditionBuilder.BuildIntCondition(predicate),
                            storageFiles);

                    return new FindByLinkRealizationSrcIds(
                        FindMergeObjIdsFromSourceObjIds(orgId, repId, mergeFromObjIdsCS, storageFiles));

                // The link type is compared as an integer against the row's LinkId, not against a
                // link name.
                case EnumQueryAttributeType.LinkType:
                    return new FindByLinkRealizationLinkIdCondition(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.Owner:
                    return FindByLinkRealizationOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);
            }

            // Any field type without a case above, such as a move or replication attribute, ends
            // here with NotSupportedException naming the type.
            throw new System.NotSupportedException(
                string.Format("The condition {0} is not supported yet.",
                predicate.FieldType));
        }

        /// <summary>
        /// Returns the source ids together with the ids of interval link realization rows selected
        /// by type and srcObjIds. For example, with srcObjIds {10, 11} and one such row with Id 50,
        /// the result is {10, 11, 50}.
        /// </summary>
        static System.Collections.Generic.HashSet<int> FindMergeObjIdsFromSourceObjIds(
            uint orgId, RepId repId, System.Collections.Generic.HashSet<int> srcObjIds,
            StorageFiles storageFiles)
        {
            System.Collections.Generic.HashSet<int> result =
                new System.Collections.Generic.HashSet<int>();

            // Copies into a new set so that adding the realization ids below leaves the caller's
            // set untouched.
            foreach (int srcObjId in srcObjIds)
            {
                result.Add(srcObjId);
            }

            int intervalMergeLinkType = LinkQuery.FindLinkByName(
                orgId, repId, "interval", storageFiles).Id;

            // This reads the link realizations file a second time, during condition building,
            // before the main query scans rows.
            System.Collections.Generic.List<LinkRealizationRow> mergeRows =
                LinkRealizationReader.Read(
                    new FindByLinkRealizationTypeAndDestination(
                        intervalMergeLinkType, srcObjIds),
                    storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            foreach (LinkRealizationRow row in mergeRows)
            {
                // Adds the realization row's own Id, not its source or destination.
                result.Add(row.Id);
            }

            return result;
        }

        /// <summary>
        /// Use this on every merge query condition, since FindOnlyMergeLinks matches all merge
        /// links and must be combined with another filter.
        /// </summary>
        internal static IFindCondition<LinkRealizationRow> AddMergeLinksCondition(
            uint orgId,
            RepId repId,
            IFindCondition<LinkRealizationRow> findCondition,
            StorageFiles storageFiles)
        {
            return GenericConditionBuilder<LinkRealizationRow>.AddGlobalCondition(
                findCondition,
                FindOnlyMergeLinks.Build(orgId, repId, storageFiles));
        }
    }
}

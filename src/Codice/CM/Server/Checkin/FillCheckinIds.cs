/*
 * Replaces reserved placeholder ids in the pending checkin records with real repository object
 * ids. One batch of real ids is requested from the id provider, one per reserved id. Each reserved
 * id is paired by position with a real id. Then revision, item, move and child-item records are
 * rewritten in place. Any field whose value is not a reserved id is left unchanged.
 */
using Codice.CM.Common;
using System.Collections.Generic;

namespace Codice.CM.Server.Checkin
{
    internal static class FillCheckinIds
    {
        internal static void FillReservedIds(
            RepId repId,
            List<RevisionInfo> revisionInfos,
            List<ItemInfo> itemInfos,
            List<MoveRealizationInfo> moveRealizations,
            List<ChildItem> childrenItems,
            List<long> reservedIds,
            IRepositoryIdProvider repositoryIdProvider)
        {
            // With no reserved ids the provider is never asked and every list is left as it came.
            if (reservedIds.Count == 0)
                return;

            Dictionary<long, long> idByReservedId = GetReservedIdRealIdMapping(repId, reservedIds, repositoryIdProvider);

            // Each of the four passes reads only the mapping and writes its own list, so their
            // order does not matter.
            FillRevisionIds(revisionInfos, idByReservedId);
            FillItemIds(itemInfos, idByReservedId);
            FillMoveRealizationIds(moveRealizations, idByReservedId);
            FildChildItemIds(childrenItems, idByReservedId);
        }

        /// <summary>
        /// A child item refers to two revisions, the directory and the file, and either one may be
        /// a placeholder.
        /// </summary>
        static void FildChildItemIds(List<ChildItem> childrenItems, Dictionary<long, long> idByReservedId)
        {
            foreach (ChildItem item in childrenItems)
            {
                long realId;
                if (idByReservedId.TryGetValue(item.DirectoryRevisionId, out realId))
                    item.DirectoryRevisionId = realId;
                if (idByReservedId.TryGetValue(item.FileRevisionId, out realId))
                    item.FileRevisionId = realId;
            }
        }

        static void FillMoveRealizationIds(
            List<MoveRealizationInfo> moveRealizations,
            Dictionary<long, long> idByReservedId)
        {
            foreach (MoveRealizationInfo rel in moveRealizations)
            {
                long realId;
                if (idByReservedId.TryGetValue(rel.ItemId, out realId))
                    rel.ItemId = realId;
            }
        }

        static void FillItemIds(
            List<ItemInfo> itemInfos,
            Dictionary<long, long> idByReservedId)
        {
            foreach (ItemInfo item in itemInfos)
            {
                long realId;
                if (idByReservedId.TryGetValue(item.Id, out realId))
                    item.Id = realId;
            }
        }

        /// <summary>
        /// A revision's own Id and its ItemId are mapped separately, so a new revision of a newly
        /// reserved item gets both ids replaced.
        /// </summary>
        static void FillRevisionIds(
            List<RevisionInfo> revisionInfos,
            Dictionary<long, long> idByReservedId)
        {
            foreach (RevisionInfo rev in revisionInfos)
            {
                long realId;
                if (idByReservedId.TryGetValue(rev.Id, out realId))
                    rev.Id = realId;
                if (idByReservedId.TryGetValue(rev.ItemId, out realId))
                    rev.ItemId = realId;
            }
        }

        /// <summary>
        /// Example: reserved ids [7, 9] with the provider returning [1001, 1002] give the mapping
        /// 7→1001 and 9→1002.
        /// </summary>
        static Dictionary<long, long> GetReservedIdRealIdMapping(
            RepId repId,
            List<long> reservedIds,
            IRepositoryIdProvider repositoryIdProvider)
        {
            List<long> nextIds = repositoryIdProvider.GetNextRepositoryObjectIds(repId, reservedIds.Count);

            Dictionary<long, long> result = new Dictionary<long, long>(reservedIds.Count);

            // Pairs ids by position, so nextIds must hold at least reservedIds.Count entries. If a
            // reserved id appears twice, the later real id overwrites the earlier one.
            for (int i = 0; i < reservedIds.Count; i++)
            {
                result[reservedIds[i]] = nextIds[i];
            }

            return result;
        }

    }
}

/*
 * Reads item rows from a repository's items file and turns them into ItemInfo objects, by id, by
 * GUID, for a given set of ids, or for all items. Each query reads rows through ItemReader with a
 * find condition, and then BuildItemInfo converts every row, resolving the owner through
 * SeidCache.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class ItemQuery
    {
        internal static ItemInfo GetItemInfo(
            uint orgId, RepId repId, int itemId,
            StorageFiles storageFiles, SeidCache seidCache)
        {
            // ReadFirst yields an empty row when nothing matches, and BuildItemInfo then returns
            // null.
            ItemRow item = ItemReader.ReadFirst(new FindByItemId(itemId),
                storageFiles.GetRepositoryItemsFile(orgId, repId));

            return BuildItemInfo(orgId, repId, ref item, seidCache);
        }

        internal static List<ItemInfo> GetAllItems(
            uint orgId, RepId repId, StorageFiles mStorageFiles, SeidCache seidCache)
        {
            List<ItemRow> items = ItemReader.ReadAll(mStorageFiles.GetRepositoryItemsFile(orgId, repId));
            return BuildItemInfoList(orgId, repId, items, seidCache);
        }

        internal static List<ItemInfo> GetBranchItems(
            uint orgId, RepId repId, int branchId,
            ICollection<long> itemIdsToLoad, ICancelableProcess cancelableProcess,
            StorageFiles storageFiles, SeidCache seidCache)
        {
            List<ItemRow> items = ItemReader.Read(
                new FindByItemIds(itemIdsToLoad),
                storageFiles.GetRepositoryItemsFile(orgId, repId));

            // Cancellation is checked only after the file read, so a canceled call still pays for
            // the read but skips building results and returns an empty list.
            if (cancelableProcess.IsCanceled())
            {
                return new List<ItemInfo>();
            }
            return BuildItemInfoList(orgId, repId, items, seidCache);
        }

        internal static long GetItemIdFromGuid(
            uint orgId, RepId repId, Guid guid, StorageFiles storageFiles)
        {
            ItemRow item = ItemReader.ReadFirst(
                new FindByItemGuid(guid),
                storageFiles.GetRepositoryItemsFile(orgId, repId));
            // A missing GUID is reported as -1 rather than as an error.
            if (ItemRow.IsEmpty(ref item))
            {
                return -1L;
            }

            return item.Id;
        }

        private static List<ItemInfo> BuildItemInfoList(
            uint orgId, RepId repId, List<ItemRow> items, SeidCache seidCache)
        {
            List<ItemInfo> ret = new List<ItemInfo>(items.Count);
            // The row is copied into a local because a List indexer result cannot be passed by
            // ref. An empty row becomes a null entry, so the output always has one element per
            // input row.
            for (int i = 0; i < items.Count; i++)
            {
                ItemRow item = items[i];
                ret.Add(BuildItemInfo(orgId, repId, ref item, seidCache));
            }
            return ret;
        }

        private static ItemInfo BuildItemInfo(
            uint orgId, RepId repId, ref ItemRow item, SeidCache seidCache)
        {
            if (ItemRow.IsEmpty(ref item))
            {
                return null;
            }

            ItemInfo ret = new ItemInfo();
            ret.Id = item.Id;
            ret.RepId = repId;
            ret.GUID = ItemRow.GetGuid(ref item);
            // The stored timestamp is used directly as DateTime ticks.
            ret.UtcTimeStamp = new DateTime(item.Timestamp);
            ret.Type = (EnumItemType)item.Type;
            ret.Owner = seidCache.GetRepositorySeid(orgId, repId, item.OwnerId);
            ret.FIdOwner = item.OwnerId;
            // When the owner cannot be resolved, the owner id is reset to -1 so that it agrees
            // with the null Owner.
            if (ret.Owner == null)
            {
                ret.FIdOwner = -1L;
            }
            // Item rows store no ACL, name or comment, so these fields are given fixed defaults.
            ret.FIdAcl = -1L;
            ret.Name = string.Empty;
            ret.Comment = string.Empty;

            return ret;
        }
    }
}

/*
 * Turns item rows into ItemInfo entries for replication, optionally limited to a given set of item
 * ids. When a set is supplied, a row whose item id is not in it yields null so the caller can skip
 * it. A null set keeps every item.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal class ItemReader
    {
        internal ItemReader(ICollection<long> itemIdsToLoad)
        {
            mItemIdsToLoad = itemIdsToLoad;
        }

        internal ItemInfo Read(RepId repId, CmDataReader cmreader)
        {
            // build internal item info
            Item item = (Item)ObjectManager.GetItem(repId, cmreader);

            // The row is parsed first because the item id is only known once ObjectManager has
            // read it.
            if (mItemIdsToLoad != null &&
                !mItemIdsToLoad.Contains(item.ObjId))
                return null;

            ItemInfo info = new ItemInfo();
            info.RepId = repId;
            info.Id = item.ObjId;
            info.Type = (EnumItemType)item.Type;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }

        ICollection<long> mItemIdsToLoad;
    }
}

/*
 * Maps file revision ids to item ids for the revisions of a checkin, so later steps such as
 * directory hashing can refer to items. Every revision id except the -1 sentinel must be
 * registered through MapRevToItem before GetItemFromRev is asked for it.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Checkin
{
    internal class CheckinIdsMapper
    {
        internal long GetItemFromRev(long revId)
        {
            // The -1 sentinel passes through unchanged. Any other id that was never mapped makes
            // the dictionary indexer throw KeyNotFoundException.
            if (revId == FILE_HAS_NOT_CHANGED)
            {
                return FILE_HAS_NOT_CHANGED;
            }

            return mRevIdItemIdMap[revId];
        }

        internal void MapRevToItem(RevisionInfo revInfo)
        {
            if (revInfo == null)
            {
                return;
            }

            // A later revision with the same id overwrites the earlier mapping, and null revisions
            // are ignored.
            mRevIdItemIdMap[revInfo.Id] = revInfo.ItemId;
        }

        Dictionary<long, long> mRevIdItemIdMap = new Dictionary<long, long>();

        const long FILE_HAS_NOT_CHANGED = -1;
    }
}

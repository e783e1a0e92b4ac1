/*
 * Turns an archived/not-archived predicate into a revision id filter. It walks every blob key
 * cached for the repository, counts a key as archived when its type is enExternal, and keeps the
 * ids that pass.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by RevisionArchived
     */
    internal static class FindByRevisionArchivedCondition
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<bool, bool> archivedCondition, BlobIndexCache blobIndexCache)
        {
            IList<DataRequest> blobKeys = blobIndexCache.GetRepositoryCache(orgId, repId).GetAllKeys();
            HashSet<int> revIds = new HashSet<int>();

            foreach (DataRequest key in blobKeys)
            {
                // Revisions with no cached key never enter the set. Such a revision therefore
                // fails the final filter whether the query asks for archived or not archived.
                if (archivedCondition(key.type == EnumDataType.enExternal))
                    revIds.Add((int)key.objId);
            }

            return new FindByRevisionIds(revIds);
        }
    }
}

/*
 * Maps each SEID in a list to its numeric id within one organization's repository, looking it up
 * in the shared SeidCache. Results keep the input order, so position i of the result belongs to
 * position i of the input. A SEID that the cache does not hold yields -1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;

namespace DatalayerFs.DataQueries.Replication
{
    class FsSeidIdResolver : ISeidIdResolver
    {
        public FsSeidIdResolver(
            uint orgId, 
            SeidCache seidCache)
        { 
            mOrgId = orgId;
            mSeidCache = seidCache;
        }

        List<long> ISeidIdResolver.ResolveSeidIds(RepId repId, List<SEID> seids)
        {
            List<long> result = new List<long>(seids.Count);

            foreach (SEID seid in seids)
            {
                int lSeidId;

                // The cache returns an int, which is widened to long in the result list.
                if (mSeidCache.TryGetRepositorySeidId(mOrgId, repId, seid, out lSeidId))
                    result.Add(lSeidId);
                else
                    result.Add(-1);
            }

            return result;
        }

        private uint mOrgId;
        private SeidCache mSeidCache;
    }
}

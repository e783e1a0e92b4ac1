/*
 * Memoizes changeset GUID to numeric ID lookups per repository, in front of another
 * IChangesetGuidResolver. A lookup first checks a two-level cache (repository, then GUID) under a
 * lock. On a miss it calls the wrapped resolver outside the lock and then stores the result under
 * the lock again. Entries are never removed, so the cache grows for the life of the object.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CachedChangesetGuidResolver : IChangesetGuidResolver
    {
        readonly IChangesetGuidResolver mResolver;
        /// <summary>
        /// Outer key is the repository and inner key the changeset GUID. An inner dictionary is
        /// created the first time a changeset of that repository is stored.
        /// </summary>
        Dictionary<RepositoryInfo, Dictionary<Guid, long>> mRepCsetCache;

        readonly object mSyncRoot = new object();

        internal CachedChangesetGuidResolver(IChangesetGuidResolver resolver)
        {
            mResolver = resolver;

            mRepCsetCache = new
                Dictionary<RepositoryInfo, Dictionary<Guid, long>>();
        }

        public long GetChangesetId(RepositoryInfo repInfo, Guid csetGuid)
        {
            long csetId;

            if (TryGetChangesetId(repInfo, csetGuid, out csetId))
                return csetId;

            // Called without holding the lock, so a slow server lookup does not block other
            // threads' cache hits. If it throws, nothing is stored.
            csetId = mResolver.GetChangesetId(repInfo, csetGuid);

            SetChangesetId(repInfo, csetGuid, csetId);

            return csetId;
        }

        bool TryGetChangesetId(
            RepositoryInfo repInfo, Guid csetGuid, out long csetId)
        {
            lock (mSyncRoot)
            {
                csetId = -1;

                Dictionary<Guid, long> csetCache;
                if (!mRepCsetCache.TryGetValue(repInfo, out csetCache))
                    return false;

                return csetCache.TryGetValue(csetGuid, out csetId);
            }
        }

        void SetChangesetId(
            RepositoryInfo repInfo, Guid csetGuid, long csetId)
        {
            lock (mSyncRoot)
            {
                Dictionary<Guid, long> csetCache;

                if (!mRepCsetCache.TryGetValue(repInfo, out csetCache))
                {
                    csetCache = new Dictionary<Guid, long>();
                    mRepCsetCache.Add(repInfo, csetCache);
                }

                // Indexer assignment overwrites an existing entry instead of throwing, so storing
                // the same GUID twice is harmless.
                csetCache[csetGuid] = csetId;
            }
        }
    }
}

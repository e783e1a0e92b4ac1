/*
 * Caches repository spec to repository info lookups in front of another IRepositorySpecResolver,
 * guarding the dictionary with a lock so hits and stores can come from several threads. A miss
 * calls the wrapped resolver outside the lock and stores whatever it returns, null included, so a
 * null answer is also served from the cache until ClearCache empties it.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    internal class CachedRepostiorySpecResolver : IRepositorySpecResolver
    {
        internal CachedRepostiorySpecResolver(IRepositorySpecResolver resolver)
        {
            mResolver = resolver;
            mSolvedRepositories = new Dictionary<RepositorySpec, RepositoryInfo>();
        }

        public RepositoryInfo GetRepInfo(RepositorySpec repSpec)
        {
            // A null spec returns null before reaching the dictionary, whose lookup would throw on
            // a null key.
            if (repSpec == null)
                return null;

            RepositoryInfo repInfo;

            if (TryGetRepositoryInfo(repSpec, out repInfo))
                return repInfo;

            repInfo = mResolver.GetRepInfo(repSpec);

            SetRepositoryInfo(repSpec, repInfo);

            return repInfo;
        }

        internal void ClearCache()
        {
            lock (mSyncRoot)
            {
                mSolvedRepositories.Clear();
            }
        }

        bool TryGetRepositoryInfo(
            RepositorySpec repSpec, out RepositoryInfo repInfo)
        {
            lock (mSyncRoot)
            {
                return mSolvedRepositories.TryGetValue(repSpec, out repInfo);
            }
        }

        void SetRepositoryInfo(
            RepositorySpec repSpec, RepositoryInfo repInfo)
        {
            lock (mSyncRoot)
            {
                mSolvedRepositories[repSpec] = repInfo;
            }
        }

        readonly IRepositorySpecResolver mResolver;
        Dictionary<RepositorySpec, RepositoryInfo> mSolvedRepositories;

        readonly object mSyncRoot = new object();
    }
}

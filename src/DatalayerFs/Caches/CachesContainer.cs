/*
 * Keeps per-repository and per-organization cache slots: each keyed container holds one object
 * slot per value of RepositoryCache or OrganizationCache, and callers can fetch a slot, build it
 * on demand, replace it, null it out or drop the whole container. Every access first goes through
 * GetContainer, which under mSyncLock creates the container if it is absent and stamps its
 * LastUse. The slot itself is then read or written under a lock on that container's Caches array,
 * so different containers don't block each other. CleanByNumber and CleanNotUsedSince evict whole
 * containers by LastUse. In CleanByNumber, an organization container is evicted only once no
 * repository container of that organization remains.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Caches
{
    public class CachesContainer
    {
        /// <summary>
        /// Returns the object in the cacheType slot, building it with buildCache on first use. The
        /// build runs while the container's Caches lock is held, so concurrent callers for the same
        /// organization and repository wait and then get the same instance instead of building
        /// twice. Callers for other repositories are not blocked. If buildCache returns null, the
        /// slot stays null and the next call builds again.
        /// </summary>
        internal TCache GetRepositoryCache<TCache>(
            uint orgId, RepId repId, RepositoryCache cacheType, Func<uint, RepId, TCache> buildCache)
        {
            OrgIdAndRepIdCacheKey repositoryKey = new OrgIdAndRepIdCacheKey(orgId, repId);

            // GetContainer creates the container if it is missing and refreshes its LastUse, which
            // keeps the container away from the eviction done by CleanByNumber and
            // CleanNotUsedSince.
            Contaniner<OrgIdAndRepIdCacheKey> container = GetContainer(
                repositoryKey, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;

                // The cast throws InvalidCastException if the slot holds an object of another
                // type, for example when two callers use the same RepositoryCache value with
                // different TCache.
                TCache cache = (TCache)container.Caches[cacheIdx];
                if (cache != null)
                    return cache;

                cache = buildCache(orgId, repId);

                container.Caches[cacheIdx] = cache;
                return cache;
            }
        }

        /// <summary>
        /// Reads the slot without building anything; an empty slot yields false and a default
        /// cache. It still goes through GetContainer, so even a miss creates an empty container and
        /// counts as a use.
        /// </summary>
        internal bool TryGetRepositoryCache<TCache>(
            uint orgId, RepId repId, RepositoryCache cacheType, out TCache cache)
        {
            OrgIdAndRepIdCacheKey repositoryKey = new OrgIdAndRepIdCacheKey(orgId, repId);

            Contaniner<OrgIdAndRepIdCacheKey> container = GetContainer(
                repositoryKey, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                cache = (TCache)container.Caches[(int)cacheType];
                return cache != null;
            }
        }

        /// <summary>
        /// Overwrites the slot unconditionally; passing null has the same effect as
        /// ClearRepositoryCache.
        /// </summary>
        internal void SetRepositoryCache<TCache>(
            uint orgId, RepId repId, RepositoryCache cacheType, TCache cache)
        {
            OrgIdAndRepIdCacheKey repositoryKey = new OrgIdAndRepIdCacheKey(orgId, repId);

            Contaniner<OrgIdAndRepIdCacheKey> container = GetContainer(
                repositoryKey, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                container.Caches[(int)cacheType] = cache;
            }
        }

        /// <summary>
        /// Drops the whole container with all its slots, so the next access to this repository
        /// starts from an empty container.
        /// </summary>
        internal void RemoveRepositoryContainer(uint orgId, RepId repId)
        {
            OrgIdAndRepIdCacheKey repositoryKey = new OrgIdAndRepIdCacheKey(orgId, repId);
            lock (mSyncLock)
            {
                mContainersByRepository.Remove(repositoryKey);
            }
        }

        internal void ClearRepositoryCache(
            uint orgId, RepId repId, RepositoryCache cacheType)
        {
            OrgIdAndRepIdCacheKey repositoryKey = new OrgIdAndRepIdCacheKey(orgId, repId);

            Contaniner<OrgIdAndRepIdCacheKey> container = GetContainer(
                repositoryKey, mNumRepositoryCaches, mContainersByRepository, mSyncLock);

            lock (container.Caches)
            {
                container.Caches[(int)cacheType] = null;
            }
        }

        /// <summary>
        /// Nulls one slot in every repository container of the organization and leaves the
        /// containers themselves in place. Matching containers are gathered under mSyncLock first,
        /// and their slots are cleared afterwards, one container lock at a time, so mSyncLock is
        /// not held while waiting on a container lock.
        /// </summary>
        internal void ClearAllRepositoryCachesForOrganization(
            uint orgId, RepositoryCache cacheType)
        {
            List<Contaniner<OrgIdAndRepIdCacheKey>> containers =
                new List<Contaniner<OrgIdAndRepIdCacheKey>>();

            lock (mSyncLock)
            {
                foreach (Contaniner<OrgIdAndRepIdCacheKey> container
                    in mContainersByRepository.Values)
                {
                    if (container.Key.mOrgId != orgId)
                        continue;

                    containers.Add(container);
                }
            }

            foreach (Contaniner<OrgIdAndRepIdCacheKey> container in containers)
            {
                lock (container.Caches)
                {
                    container.Caches[(int)cacheType] = null;
                }
            }
        }

        /// <summary>
        /// Organization-level counterpart of GetRepositoryCache, keyed only by orgId: the cache is
        /// built at most once per slot, under the container's Caches lock.
        /// </summary>
        internal TCache GetOrganizationCache<TCache>(
            uint orgId, OrganizationCache cacheType, Func<uint, TCache> buildCache)
        {
            Contaniner<uint> container = GetContainer<uint>(
                orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                int cacheIdx = (int)cacheType;

                TCache cache = (TCache)container.Caches[cacheIdx];
                if (cache != null)
                    return cache;

                cache = buildCache(orgId);

                container.Caches[cacheIdx] = cache;
                return cache;
            }
        }

        internal bool TryGetOrganizationCache<TCache>(
            uint orgId, OrganizationCache cacheType, out TCache cache)
        {
            Contaniner<uint> container = GetContainer(
                orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                cache = (TCache)container.Caches[(int)cacheType];
                return cache != null;
            }
        }

        internal void SetOrganizationCache<TCache>(
            uint orgId, OrganizationCache cacheType, TCache cache)
        {
            Contaniner<uint> container = GetContainer(
                orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                container.Caches[(int)cacheType] = cache;
            }
        }

        internal void ClearOrganizationCache(
            uint orgId, OrganizationCache cacheType)
        {
            Contaniner<uint> container = GetContainer(
                orgId, mNumOrganizationCaches, mContainersByOrganization, mSyncLock);

            lock (container.Caches)
            {
                container.Caches[(int)cacheType] = null;
            }
        }

        /// <summary>
        /// Removes the organization's container and every repository container whose key carries
        /// that orgId, all inside one mSyncLock section.
        /// </summary>
        internal void ClearAllOrganizationCaches(uint orgId)
        {
            lock (mSyncLock)
            {
                mContainersByOrganization.Remove(orgId);

                IEnumerable<OrgIdAndRepIdCacheKey> containersKeysToRemove =
                    mContainersByRepository.Keys.Where(
                        k => k.mOrgId == orgId);

                foreach (OrgIdAndRepIdCacheKey key in containersKeysToRemove)
                {
                    mContainersByRepository.Remove(key);
                }
            }
        }

        /// <summary>
        /// Drops every container. Cache objects already handed to callers stay usable by them but
        /// are no longer reachable through this class.
        /// </summary>
        internal void Reset()
        {
            lock (mSyncLock)
            {
                mContainersByOrganization.Clear();
                mContainersByRepository.Clear();
            }
        }

        /// <summary>
        /// Evicts percentToClean percent of repository containers, least recently used first. The
        /// LastUse of the newest evicted one then serves as the cutoff for organization containers.
        /// </summary>
        internal void CleanByNumber(int percentToClean)
        {
            mLog.DebugFormat("Cleaning {0}% of the caches", percentToClean);

            DateTime lastDateToClean = CleanRepositoryContainersPercentage(
                percentToClean, mContainersByRepository, mSyncLock);

            CleanOrganizationContainersPercentage(
                percentToClean,
                lastDateToClean,
                mContainersByOrganization,
                mContainersByRepository.Keys,
                mSyncLock);
        }

        /// <summary>
        /// Evicts every container whose LastUse is older than now minus timeSpan; for example, a
        /// 30-minute span at 12:00 UTC removes containers last used before 11:30. Repository and
        /// organization containers are handled in two separate mSyncLock sections. Here an
        /// organization container is removed even if repository containers of that organization
        /// remain.
        /// </summary>
        internal void CleanNotUsedSince(TimeSpan timeSpan)
        {
            DateTime lastDateToClean = DateTime.UtcNow.Subtract(timeSpan);

            mLog.DebugFormat("Cleaning caches not used since {0}.", lastDateToClean);

            lock(mSyncLock)
            {
                // Keys are materialized with ToList before removal, so the dictionary isn't
                // changed while its Values are being enumerated.
                List<OrgIdAndRepIdCacheKey> repositoryKeysToRemove = 
                    mContainersByRepository.Values.Where(
                            container => container.LastUse < lastDateToClean).Select(
                                container => container.Key).ToList();
                
                for (int i = 0; i < repositoryKeysToRemove.Count; i++)
                {
                    mContainersByRepository.Remove(
                        repositoryKeysToRemove[i]);
                }
            }

            lock(mSyncLock)
            {
                List<uint> orgIdsToRemove =
                    mContainersByOrganization.Values.Where(
                                container => container.LastUse < lastDateToClean).Select(
                                    container => container.Key).ToList();

                for (int i = 0; i < orgIdsToRemove.Count; i++)
                {
                    mContainersByOrganization.Remove(
                        orgIdsToRemove[i]);
                }
            }
        }

        /// <summary>
        /// Each value is an index into a repository container's Caches array, so the values must
        /// stay consecutive from 0; mNumRepositoryCaches is the count of values and sizes the
        /// array.
        /// </summary>
        internal enum RepositoryCache
        {
            Acl = 0,
            AclId = 1,
            Seid = 2,
            ItemName = 3,
            BlobIndex = 4,
            ChildItemIndex = 5,
            RevisionIndex = 6,
            Tree = 7
        }

        /// <summary>
        /// Same indexing rule as RepositoryCache, applied to organization containers and sized by
        /// mNumOrganizationCaches.
        /// </summary>
        internal enum OrganizationCache
        {
            Acl = 0,
            AclId = 1,
            Seid = 2,
            SeidActivator = 3,
        }

        /// <summary>
        /// Takes the floor(Count * percentToClean / 100) least recently used repository containers,
        /// removes them and returns the LastUse of the last one taken, which is the most recent
        /// among them. Because of integer division, 10 containers at 25% remove 2, while 3
        /// containers at 25% remove none; in that case DateTime.MinValue is returned. Logging
        /// happens after the lock is released.
        /// </summary>
        private static DateTime CleanRepositoryContainersPercentage(
            int percentToClean,
            Dictionary<OrgIdAndRepIdCacheKey, Contaniner<OrgIdAndRepIdCacheKey>> containersByRep,
            object syncLock)
        {
            DateTime lastDateToClean = DateTime.MinValue;
            List<OrgIdAndRepIdCacheKey> repositoryKeysToRemove;

            lock (syncLock)
            {
                repositoryKeysToRemove = containersByRep.Values.OrderBy(
                    container => container.LastUse).Take(
                        (containersByRep.Count * percentToClean) / 100).Select(
                            container => container.Key).ToList();

                if (repositoryKeysToRemove.Count == 0)
                    return lastDateToClean;

                // The list is sorted by ascending LastUse, so its last element holds the newest
                // timestamp among the evicted containers. It must be read before the removal loop,
                // after which the lookup would fail.
                lastDateToClean = containersByRep[
                    repositoryKeysToRemove[repositoryKeysToRemove.Count - 1]].LastUse;

                for (int i = 0; i < repositoryKeysToRemove.Count; i++)
                {
                    containersByRep.Remove(repositoryKeysToRemove[i]);
                }
            }

            for (int i = 0; i < repositoryKeysToRemove.Count; i++)
            {
                OrgIdAndRepIdCacheKey key = repositoryKeysToRemove[i];
                mLog.InfoFormat("Clean caches from repository {0}@{1}.", key.mRepId, key.mOrgId);
            }

            return lastDateToClean;
        }

        /// <summary>
        /// Removes organization containers last used strictly before lastDateToClean whose orgId
        /// has no repository container left, oldest first. The number removed is capped at
        /// floor(organization count * percentToClean / 100), where the count is taken over the
        /// whole dictionary before filtering. When lastDateToClean is DateTime.MinValue, no
        /// container passes the filter, so nothing is removed if no repository was evicted.
        /// </summary>
        private static void CleanOrganizationContainersPercentage(
            int percentToClean,
            DateTime lastDateToClean,
            Dictionary<uint, Contaniner<uint>> containersByOrganization,
            ICollection<OrgIdAndRepIdCacheKey> containersByRepKeys,
            object syncLock)
        {
            List<uint> orgIdsToRemove;

            lock (syncLock)
            {
                orgIdsToRemove = containersByOrganization.Values.OrderBy(
                    container => container.LastUse).Where(
                        container => container.LastUse < lastDateToClean
                        && !IsOrganizationInUse(container.Key, containersByRepKeys)).Take(
                            (containersByOrganization.Count * percentToClean) / 100).Select(
                                container => container.Key).ToList();

                for (int i = 0; i < orgIdsToRemove.Count; i++)
                {
                    containersByOrganization.Remove(orgIdsToRemove[i]);
                }
            }

            for (int i = 0; i < orgIdsToRemove.Count; i++)
            {
                mLog.InfoFormat("Clean caches from organization {0}", orgIdsToRemove[i]);
            }
        }

        /// <summary>
        /// Linear scan over the repository keys, run once per candidate organization while the lock
        /// is held.
        /// </summary>
        private static bool IsOrganizationInUse(uint orgId, ICollection<OrgIdAndRepIdCacheKey> repKeys)
        {
            foreach (OrgIdAndRepIdCacheKey key in repKeys)
            {
                if (key.mOrgId == orgId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up or creates the container for key and stamps LastUse with the current UTC time,
        /// all under syncLock, so every get, set, try-get or clear counts as a use. numCaches fixes
        /// the slot array length of a new container.
        /// </summary>
        private static Contaniner<TKey> GetContainer<TKey>(
            TKey key, int numCaches,
            Dictionary<TKey, Contaniner<TKey>> containers,
            object syncLock)
        {
            lock (syncLock)
            {
                Contaniner<TKey> container;
                if (!containers.TryGetValue(key, out container))
                {
                    container = new Contaniner<TKey>(key, numCaches);
                    containers[key] = container;
                }

                container.LastUse = DateTime.UtcNow;
                return container;
            }
        }

        /// <summary>
        /// Holds the slots for one key. In this class, Caches is accessed only under a lock on the
        /// array itself, and LastUse is written only under the shared sync lock.
        /// </summary>
        private class Contaniner<TKey>
        {
            internal readonly TKey Key;
            internal readonly object[] Caches;

            internal DateTime LastUse;

            internal Contaniner(TKey key, int numCaches)
            {
                Key = key;
                Caches = new object[numCaches];
            }
        }

        /// <summary>
        /// Keys are compared with OrgIdAndRepIdCacheKeyEqualityComparer rather than the key type's
        /// default equality.
        /// </summary>
        readonly Dictionary<OrgIdAndRepIdCacheKey,
            Contaniner<OrgIdAndRepIdCacheKey>> mContainersByRepository =
            new Dictionary<OrgIdAndRepIdCacheKey,
                Contaniner<OrgIdAndRepIdCacheKey>>(new OrgIdAndRepIdCacheKeyEqualityComparer());

        readonly Dictionary<uint, Contaniner<uint>> mContainersByOrganization =
            new Dictionary<uint, Contaniner<uint>>();

        /// <summary>
        /// Guards both dictionaries and every container's LastUse. This class's own code never
        /// acquires it while holding a container's Caches lock.
        /// </summary>
        readonly object mSyncLock = new object();

        /// <summary>
        /// The enum value counts give the slot array sizes of new containers.
        /// </summary>
        static readonly int mNumRepositoryCaches = Enum.GetValues(
            typeof(RepositoryCache)).Length;
        static readonly int mNumOrganizationCaches = Enum.GetValues(
            typeof(OrganizationCache)).Length;
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

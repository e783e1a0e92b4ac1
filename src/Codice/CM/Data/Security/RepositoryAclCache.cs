/*
 * Caches ACL objects in memory for each repository. RepositoryAclCache gives out one AclCache per
 * RepId, stores it in CacheManager under a cache id reserved once per instance, and can clear or
 * unregister the whole group. AclCache is an LRU cache of Acl objects keyed by AclId, and it
 * records whether a batch has been loaded since its last clear. RepositoriesAclCache holds a
 * single server-level Acl behind its own lock.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    internal class RepositoryAclCache
    {
        #region Members

        /// <summary>
        /// GetCache, ClearAll and UnregisterForAllOrganizations all use this id, so they address
        /// the same group of per-repository caches.
        /// </summary>
        private readonly int ACLRepositoryRange = CacheManager.GetNextCacheId();

        private static readonly ILog mLog = LogManager.GetLogger("Security");

        #endregion

        #region Constructors

        public RepositoryAclCache() { }

        #endregion

        #region Methods

        internal AclCache GetCache(RepId repId)
        {
            AclCache cache = CacheManager.Get(ACLRepositoryRange, repId) as AclCache;

            if (cache != null)
                return cache;

            cache = new AclCache("AclLRU-RepId:" + repId);

            // The cache is created on first request. The method returns the instance that
            // CacheManager.Add gives back, not the local one.
            return (AclCache)CacheManager.Add(ACLRepositoryRange, repId, cache);
        }
        
        internal void ClearAll()
        {
            mLog.Info("Clearing all ACL caches.");

            var caches = CacheManager.GetCaches(ACLRepositoryRange);
            
            foreach (AclCache cache in caches)
            {
                // This empties each cache and resets its empty flag, but the caches stay
                // registered.
                cache.ClearCache();
            }
        }

        internal void UnregisterForAllOrganizations()
        {
            CacheManager.UnregisterRepostioryCacheForAllOrganizations(ACLRepositoryRange);
        }

        #endregion
    }

    internal class RepositoriesAclCache
    {
        #region Members

        private object mLock = new object();
        /// <summary>
        /// Null means nothing is cached. Clean puts it back to null, and the getter returns null
        /// until SetRepositoryServerAcl stores a value.
        /// </summary>
        private Acl mRepositoryServerAcl = null;

        private static readonly ILog mLog = LogManager.GetLogger("Security");

        #endregion

        #region Methods

        public void Clean()
        {
            mLog.Info("Clearing repositories ACL cache.");

            lock (mLock)
            {
                mRepositoryServerAcl = null;
            }
        }

        public void ClearAll()
        {
            Clean();
        }

        internal Acl GetRepositoryServerAcl()
        {
            lock (mLock)
            {
                return mRepositoryServerAcl;
            }
        }

        internal void SetRepositoryServerAcl(Acl acl)
        {
            lock (mLock)
            {
                mRepositoryServerAcl = acl;
            }
        }

        #endregion
    }

    internal class AclCache : LRUCache, IAclCache
    {
        #region Members

        private object mLock = new object();
        /// <summary>
        /// Starts true and turns false after the first AddAcls. Only ClearCache sets it back to
        /// true.
        /// </summary>
        private bool mbEmpty = true;

        public bool Empty
        {
            get
            {
                lock (mLock)
                {
                    return mbEmpty;
                }
                    
            }
            private set
            {
                lock (mLock)
                {
                    // This is a one-way switch: once the flag is false, assigning true through the
                    // property is ignored.
                    if (mbEmpty)
                        mbEmpty = value;
                }
                    
            }
        }

        #endregion

        #region Constructors

        public AclCache(string name) : base(name)
        {
        }

        #endregion

        #region Methods

        public Acl GetAcl(long aclId)
        {
            return (Acl)Get(aclId);
        }

        public void SetAcl(Acl acl)
        {
            Add(acl.AclId, acl);
        }

        internal void AddAcls(IList acls)
        {
            // The cache grows before a batch at least as large as its capacity is loaded. For
            // example, capacity 100 with 120 ACLs gives 120 + 100 + 60 = 280, and Deletion becomes
            // 280 / 4 = 70. The floor of 1 covers capacities below 4.
            if ( acls.Count >= Capacity )
            {
                Capacity = acls.Count + Capacity + acls.Count / 2;

                int iDeletion = Capacity / 4;

                Deletion = iDeletion >= 1 ? iDeletion : 1;
            }

            foreach ( Acl acl in acls )
            {
                SetAcl( acl );
            }

            // This runs even for an empty list, so an empty batch still marks the cache as loaded.
            Empty = false;
        }

        internal void ClearCache()
        {
            Clear();

            lock (mLock)
            {
                // The flag is written directly under the lock because the property setter cannot
                // set it back to true.
                mbEmpty = true;
            }
        }

        #endregion
    }
}

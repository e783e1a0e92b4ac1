/*
 * Maps object ids to ACL ids, one AclIdCache per repository. RepositoryAclIdCache registers these
 * caches in CacheManager and stores each repository's own ACL id under a reserved key.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    public class AclIdCache : HashCache
    {
        #region Constructors

        public AclIdCache(long name, string sname) : base (name, sname)
        {
        }

        #endregion

        #region Methods

        internal long GetAclId(long objId)
        {
            object objAclId = GetObject(objId);

            // -1 is the value for a miss. SetAclId never stores -1, so a cached entry cannot be
            // mistaken for a miss.
            if (objAclId == null)
                return -1;

            return (long)objAclId;
        }

        internal void SetAclId(long objId, long aclId)
        {
            if (aclId == -1 || objId == -1)
                return;

            SetObject(objId, aclId);
        }

        #endregion
    }

    internal class RepositoryAclIdCache
    {
        #region Members

        readonly int mCacheId = CacheManager.GetNextCacheId();

        /// <summary>
        /// This key holds the repository's own ACL id inside its AclIdCache. It differs from -1,
        /// which SetAclId rejects as an id.
        /// </summary>
        const int REPOSITORY_ID = -2;

        #endregion

        #region Constructors

        public RepositoryAclIdCache() { }

        #endregion

        #region Methods

        public AclIdCache GetCache(RepId repId)
        {
            AclIdCache aclIdCache = (AclIdCache)CacheManager.Get(mCacheId, repId);

            if (aclIdCache == null)
            {
                aclIdCache = new AclIdCache(
                    mCacheId, "RepositoryAclIdCache-RepId:" + repId.ToString());

                // The method keeps the instance that CacheManager.Add returns, not the one just
                // built.
                aclIdCache = (AclIdCache)CacheManager.Add(mCacheId, repId, aclIdCache);
            }

            return aclIdCache;
        }

        internal long GetRepositoryAclId(RepId repId)
        {
            return GetCache(repId).GetAclId(REPOSITORY_ID);
        }

        internal void SetRepositoryAclId(RepId repId, long aclId)
        {
            GetCache(repId).SetAclId(REPOSITORY_ID, aclId);
        }

        internal void UnregisterForAllOrganizations()
        {
            CacheManager.UnregisterRepostioryCacheForAllOrganizations(mCacheId);
        }

        #endregion
    }
}

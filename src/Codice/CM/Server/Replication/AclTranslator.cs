/*
 * Caches source ACLs by id and translates a replicated object's ACL id into the id to use on the
 * destination. Lookups that miss the cache fall back to the destination repository ACL id, which
 * is queried once and then reused.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class AclTranslator
    {
        internal AclTranslator(RepId repId)
        {
            mRepId = repId;
        }

        internal void CacheSrcAcl(Acl acl)
        {
            mSrcAcls[acl.AclId] = acl;
        }

        internal void RemoveAcl(long srcAclId)
        {
            mSrcAcls.Remove(srcAclId);
        }

        internal Acl GetAcl(long srcAclId)
        {
            Acl acl;
            if (mSrcAcls.TryGetValue(srcAclId, out acl))
                return acl;

            return null;
        }

        /// <summary>
        /// Returns the AclId currently held by the cached Acl, which can differ from its key if
        /// that Acl's AclId was reassigned after caching. A revision with no ACL keeps NO_ACL_ID;
        /// any other unresolved object inherits the repository ACL.
        /// </summary>
        internal long GetAclId(
            ReplicatedObjectInfoPusher replObj,
            bool bIsRevision)
        {
            if (bIsRevision && replObj.aclId == NO_ACL_ID)
                return NO_ACL_ID;

            Acl acl;
            if (mSrcAcls.TryGetValue(replObj.aclId, out acl))
                return acl.AclId;

            if (replObj.aclId != NO_ACL_ID)
                mLog.DebugFormat(
                    "The object {0} was inheriting from ACL {1} " +
                    "but it is not present anymore, so it will inherit " +
                    "from the repository ACL",
                    replObj.ObjectId, replObj.aclId);

            return GetDstRepositoryAclId();
        }

        internal long GetDstRepositoryAclId()
        {
            // NO_ACL_ID also marks the id as not yet fetched, so the query runs only on the first
            // call unless it returns -1.
            if (mDstRepositoryAclId == NO_ACL_ID)
                mDstRepositoryAclId = DataQueryFactory.GetAclQuery().
                    GetRepositoryAcl(mRepId).AclId;

            return mDstRepositoryAclId;
        }

        const long NO_ACL_ID = -1;

        static readonly ILog mLog = LogManager.GetLogger("Replication");

        RepId mRepId;
        Dictionary<long, Acl> mSrcAcls = new Dictionary<long, Acl>();
        long mDstRepositoryAclId = NO_ACL_ID;
    }
}

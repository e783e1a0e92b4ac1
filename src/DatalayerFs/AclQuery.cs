/*
 * Looks up access-control lists for the repository server, repositories, repository objects and
 * triggers, and hands out new repository ACL ids. Most lookups take two steps: mAclIdCache turns
 * an owner into an ACL id, then mAclCache turns that id into the Acl. The organization id is read
 * from mGetOrganizationId on every call, so no organization is fixed at construction. GetParentAcl
 * chooses the parent from the type of the ACL's creator object. Repository lookups fall back to
 * reading the repository ACL file when the id cache throws.
 */
using Codice.CM.Data;
using Codice.CM.Server;

using IGetOrganizationId = Codice.CM.Server.IGetOrganizationId;

namespace DatalayerFs
{
    internal class AclQuery : IAclQuery
    {
        /// <summary>
        /// Objects map to ACL ids here, and ACL ids map to Acl objects in mAclIdCache's partner,
        /// mAclCache; callers go through them in that order.
        /// </summary>
        Caches.AclCache mAclCache;
        Caches.AclIdCache mAclIdCache;
        IGetOrganizationId mGetOrganizationId;
        StorageFiles mStorageFiles;
        ISequences mSequences;

        internal AclQuery(
            ISequences sequences,
            StorageFiles storageFiles,
            Caches.AclCache aclCache,
            Caches.AclIdCache aclIdCache,
            Codice.CM.Server.IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mSequences = sequences;
            mAclCache = aclCache;
            mAclIdCache = aclIdCache;
            mGetOrganizationId = getOrganizationId;
        }

        Codice.CM.Server.Acl IAclQuery.GetRepositoryAcl(Codice.CM.Common.RepId repId)
        {
            return GetRepositoryAcl(repId);
        }

        Codice.CM.Server.Acl IAclQuery.GetRepositoryServerAcl()
        {
            return GetRepositoryServerAcl();
        }

        /// <summary>
        /// Two-step lookup: first the object's ACL id inside the repository, then that ACL from the
        /// repository-scoped ACL cache.
        /// </summary>
        Codice.CM.Server.Acl IAclQuery.GetRepObjectAcl(Codice.CM.Common.RepId repId, long objId)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            // The id cache takes int ids, so objId is narrowed; in the default unchecked context
            // the upper 32 bits are dropped.
            int aclId = mAclIdCache.GetRepositoryObjectAclId(
                orgId,
                repId,
                (int)objId);

            return mAclCache.GetRepositoryAcl(orgId, repId, aclId);
        }

        /// <summary>
        /// The ACL id is already known here, so the id cache is skipped.
        /// </summary>
        Codice.CM.Server.Acl IAclQuery.GetRepAcl(Codice.CM.Common.RepId repId, long aclId)
        {
            return mAclCache.GetRepositoryAcl(
                Organizations.GetOrganizationId(mGetOrganizationId), repId, (int)aclId);
        }

        /// <summary>
        /// New ids come from a sequence scoped to the organization and repository.
        /// </summary>
        long IAclQuery.GetNextRepositoryAclId(Codice.CM.Common.RepId repId)
        {
            return mSequences.GetNextRepositoryAclId(Organizations.GetOrganizationId(mGetOrganizationId), repId);
        }

        long IAclQuery.GetNextRepositoryAclIds(Codice.CM.Common.RepId repId, int count)
        {
            return mSequences.GetNextRepositoryAclIds(Organizations.GetOrganizationId(mGetOrganizationId), repId, count);
        }

        /// <summary>
        /// The creator's type decides the parent: a repository server or a non-module repository
        /// gets the server ACL, a module gets a repository ACL, and a repository object gets the
        /// ACL at parentAclId.
        /// </summary>
        Codice.CM.Server.Acl IAclQuery.GetParentAcl(Codice.CM.Server.Acl acl, long parentAclId)
        {
            SOT creatorObject = acl.CreatorObject;

            if (creatorObject is SOTRepositoryServer)
                return GetRepositoryServerAcl();

            if (creatorObject is SOTRepository)
            {
                Codice.CM.Common.RepId repId = ((SOTRepository)creatorObject).RepId;
                if (!repId.IsModule())
                    return GetRepositoryServerAcl();

                // For a module, its repository row is read from storage to learn its Id and
                // ParentModuleId.
                DatalayerFs.Serializers.RepositoryRow module =
                    RepositoryQuery.GetRepositoryByRepId(Organizations.GetOrganizationId(mGetOrganizationId), repId, mStorageFiles);
                // If no row is found, the RepId is rebuilt from repId.Id alone.
                if (DatalayerFs.Serializers.RepositoryRow.IsEmpty(ref module))
                    return GetRepositoryAcl(new Codice.CM.Common.RepId(repId.Id));

                return GetRepositoryAcl(new Codice.CM.Common.RepId(module.Id, module.ParentModuleId));
            }

            if (creatorObject is SOTRepObject)
            {
                return mAclCache.GetRepositoryAcl(
                    Organizations.GetOrganizationId(mGetOrganizationId), ((SOTRepObject)creatorObject).RepId, (int)parentAclId);
            }

            // Any other creator type has no parent ACL here.
            return null;
        }

        /// <summary>
        /// Trigger ACLs go through GetRepositoriesAcl without a repository, the same call used for
        /// the server ACL.
        /// </summary>
        Codice.CM.Server.Acl IAclQuery.GetTriggerAcl(long triggerId)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            int aclId = mAclIdCache.GetTriggerAclId(
                orgId,
                (int)triggerId);

            return mAclCache.GetRepositoriesAcl(orgId, aclId);
        }

        System.Collections.Generic.Dictionary<long, long> IAclQuery.GetRepObjectsAclIds(
            Codice.CM.Common.RepId repId, System.Collections.Generic.ICollection<long> objIds)
        {
            // Capacity is objIds.Count. A duplicate id writes the same key twice, so the result
            // can hold fewer entries than objIds.
            System.Collections.Generic.Dictionary<long, long> result = new System.Collections.Generic.Dictionary<long, long>(objIds.Count);

            foreach (long objId in objIds)
            {
                result[objId] = mAclIdCache.GetRepositoryObjectAclId(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    repId,
                    (int)objId);
            }

            return result;
        }

        /// <summary>
        /// Both results are discarded and -1 is passed as the id, so this call keeps only what the
        /// two lookups do as a side effect.
        /// </summary>
        void IAclQuery.LoadRepositoryAcls(Codice.CM.Common.RepId repId)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            mAclIdCache.GetRepositoryObjectAclId(orgId, repId, -1);
            mAclCache.GetRepositoryAcl(orgId, repId, -1);
        }

        /// <summary>
        /// Any exception from the id cache is logged and the id is read straight from the
        /// repository ACL file instead. Exceptions from that fallback read are not caught.
        /// </summary>
        Codice.CM.Server.Acl GetRepositoryAcl(Codice.CM.Common.RepId repId)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            int aclId;

            try
            {
                aclId = mAclIdCache.GetRepositoryAclId(orgId, repId);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "The aclIds cannot be read for repository {0} because of the error {1}{2}{3}",
                    repId, ex.Message, System.Environment.NewLine, ex.StackTrace);

                aclId = LoadRepositoryAclId(orgId, repId, mStorageFiles);
            }

            return mAclCache.GetRepositoryAcl(orgId, repId, aclId);
        }

        /// <summary>
        /// Returns the Id of the first ACL record in the repository ACL file whose creator id
        /// matches -1.
        /// </summary>
        static int LoadRepositoryAclId(
            uint orgId, Codice.CM.Common.RepId repId, StorageFiles storageFiles)
        {
            FindConditions.FindByAclCreatorId query = new FindConditions.FindByAclCreatorId(-1);

            var result = Serializers.AclReader.ReadFirst(query, storageFiles.GetRepositoryAclFile(orgId, repId));

            return result.Id;
        }

        Codice.CM.Server.Acl GetRepositoryServerAcl()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            int aclId = mAclIdCache.GetRepositoryServerAclId(orgId);

            return mAclCache.GetRepositoriesAcl(orgId, aclId);
        }

        /// <summary>
        /// Used only by the fallback path in GetRepositoryAcl.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}

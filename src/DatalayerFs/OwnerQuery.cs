/*
 * Finds the owner of the repository server, of a repository or of a repository object, and turns
 * the stored numeric owner id into a SEID through SeidCache. An object's owner is searched for in
 * seven ACL-carrying data files in a fixed order, each one read with the record size at the same
 * index of StructSizes. If none of them holds the object, the search moves on to the secured paths
 * file and then to the links file. OwnerStore depends on the same file order and on the changeset
 * file's index.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using LinkReader = DatalayerFs.Serializers.LinkReader;

namespace DatalayerFs
{
    class OwnerQuery : IOwnerQuery
    {
        /// <summary>
        /// Returns true as soon as any of the seven files has at least one row without an owner.
        /// The secured paths and links files are not checked.
        /// </summary>
        internal static bool ExistObjectsWithoutOwner(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            IFindCondition<AclObjectRow> condition = new FindByAclObjectWithoutOwner();
            IMemoryMappedStorageFile[] aclDataFiles = GetOwnerObjectFiles(orgId, repId, storageFiles);
            for (int i = 0; i < aclDataFiles.Length; i++)
            {
                List<AclObjectRow> results = AclObjectReader.Read(condition, StructSizes[i], aclDataFiles[i]);
                if (results.Count != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The order is branches, labels, attribute realizations, attributes, changesets, items and
        /// link realizations. Index i pairs with StructSizes[i], and index 4 must stay the
        /// changesets file, so any reordering has to update StructSizes and
        /// CHANGESETS_OWNER_OBJECT_FILE_INDEX too.
        /// </summary>
        internal static IMemoryMappedStorageFile[] GetOwnerObjectFiles(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return new IMemoryMappedStorageFile[]
            {
                storageFiles.GetRepositoryBranchesFile(orgId, repId),
                storageFiles.GetRepositoryLabelsFile(orgId, repId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId),
                storageFiles.GetRepositoryAttributesFile(orgId, repId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId),
                storageFiles.GetRepositoryItemsFile(orgId, repId),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId)
            };
        }

        internal OwnerQuery(StorageFiles storageFiles, SeidCache seidCache, IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// The server owner id comes from the organization's repositories info file.
        /// </summary>
        SEID IOwnerQuery.GetRepositoryServerOwner()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            InfoData info = InfoFileSerializer.Read(mStorageFiles.GetRepositoriesInfoFile(orgId));
            return mSeidCache.GetRepositoriesSeid(orgId, info.OwnerId);
        }

        /// <summary>
        /// Returns null when no repository row matches both the id and the module id.
        /// </summary>
        SEID IOwnerQuery.GetRepositoryOwner(RepId repId)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            IFindCondition<RepositoryRow> condition = new FindByRepositoryId(repId.Id, repId.ModuleId);
            RepositoryRow row = RepositoryReader.ReadFirst(condition, mStorageFiles.GetRepositoriesFile(orgId));

            if (RepositoryRow.IsEmpty(ref row))
                return null;

            return mSeidCache.GetRepositoriesSeid(orgId, row.OwnerId);
        }

        /// <summary>
        /// objId is cast to int before the lookup. When no file holds the object, the id passed to
        /// the cache is -1.
        /// </summary>
        SEID IOwnerQuery.GetRepObjectOwner(RepId repId, long objId)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            int ownerId = GetRepObjectOwnerId(orgId, repId, (int)objId);
            return mSeidCache.GetRepositorySeid(orgId, repId, ownerId);
        }

        /// <summary>
        /// The first file with a matching row wins. For a secured path the row's AclId is returned
        /// instead of an OwnerId, and -1 is returned when nothing matches.
        /// </summary>
        int GetRepObjectOwnerId(uint orgId, RepId repId, int objId)
        {
            IFindCondition<AclObjectRow> findAclObject = new FindByAclObjectId(objId);
            IMemoryMappedStorageFile[] aclDataFiles = GetOwnerObjectFiles(orgId, repId, mStorageFiles);
            for (int i = 0; i < aclDataFiles.Length; i++)
            {
                AclObjectRow row = AclObjectReader.ReadFirst(findAclObject, StructSizes[i], aclDataFiles[i]);
                if (!AclObjectRow.IsEmpty(ref row))
                    return row.OwnerId;
            }

            IFindCondition<SecuredPathRow> findSecuredPath = new FindBySecuredPathId(objId);
            SecuredPathRow secPathRow = SecuredPathReader.ReadFirst(findSecuredPath,
                mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));
            if (!SecuredPathRow.IsEmpty(ref secPathRow))
                return secPathRow.AclId;

            IFindCondition<LinkRow> findLink = new FindByLinkId(objId);
            LinkRow linkRow = LinkReader.ReadFirst(findLink, mStorageFiles.GetRepositoryLinksFile(orgId, repId));
            if (!LinkRow.IsEmpty(ref linkRow))
                return linkRow.OwnerId;

            return -1;
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// Record size in bytes for each file of GetOwnerObjectFiles, paired by index; for example
        /// the changesets file at index 4 is read in 53-byte records.
        /// </summary>
        internal static readonly int[] StructSizes = new int[]
        {
            52,
            48,
            52,
            44,
            53,
            33,
            44
        };

        /// <summary>
        /// Position of the changesets file in GetOwnerObjectFiles, which OwnerStore uses to also
        /// update the owners of cached revisions.
        /// </summary>
        internal const int CHANGESETS_OWNER_OBJECT_FILE_INDEX = 4;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

/*
 * Builds the map from object id to ACL id. At the repositories level it holds the repositories'
 * own ACL plus one entry per trigger. For one repository it holds the repository's own ACL, then
 * the objects from each ACL objects file, then the secured paths. In both cases the owner's own
 * ACL is the first ACL row whose creator id is -1, and it is stored under the key -2.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal static class ObjectAclIdLoader
    {
        internal const int REPOSITORY_ID = -2;
        internal const int REP_SERVER_ID = -2;

        internal static void FillRepositoriesCache(
            uint orgId, StorageFiles storageFiles, Dictionary<int, int> cache)
        {
            List<TriggerRow> triggers = TriggerReader.ReadAll(
                storageFiles.GetRepositoriesTriggersFile(orgId));

            AclRow repositoriesAclFirstEntry = AclReader.ReadFirst(
                new FindByAclCreatorId(-1),
                storageFiles.GetRepositoriesAclFile(orgId));

            // The extra slot is for the REPOSITORY_ID key written next to the trigger entries.
            ResizeDictionary.EnsureCapacityForAdding(triggers.Count + 1, cache);

            cache[REPOSITORY_ID] = repositoriesAclFirstEntry.Id;
            foreach (TriggerRow trigger in triggers)
            {
                cache[trigger.Id] = trigger.AclId;
            }
        }

        internal static void FillRepositoryCache(
            uint orgId, RepId repId, StorageFiles storageFiles, Dictionary<int, int> cache)
        {
            AclRow repositoryAclFirstEntry = AclReader.ReadFirst(
                new FindByAclCreatorId(-1),
                storageFiles.GetRepositoryAclFile(orgId, repId));

            ResizeDictionary.ResizeIfFull(cache);

            cache[REPOSITORY_ID] = repositoryAclFirstEntry.Id;

            // The files and RepositoryAclObjects.StructSizes are indexed together, so the i-th
            // file is read with the i-th row size.
            IMemoryMappedStorageFile[] aclObjectsFiles = RepositoryAclObjects.GetFiles(
                orgId, repId, storageFiles);

            for (int i = 0; i < aclObjectsFiles.Length; i++)
            {
                AddAclIdForObjects(
                    AclObjectReader.Read(null, RepositoryAclObjects.StructSizes[i], aclObjectsFiles[i]),
                    cache);
            }

            // Secured paths are added last, so a secured path with the same id as an object
            // replaces that object's ACL id.
            AddAclIdForSecuredPath(
                SecuredPathReader.ReadAll(storageFiles.GetRepositorySecuredPathsFile(orgId, repId)),
                cache);
        }

        private static void AddAclIdForObjects(
            List<AclObjectRow> aclObjects, Dictionary<int, int> cache)
        {
            ResizeDictionary.ResizeIfNeededForAdding(aclObjects.Count, cache);
            foreach (AclObjectRow aclObject in aclObjects)
            {
                cache[aclObject.Id] = aclObject.AclId;
            }
        }

        private static void AddAclIdForSecuredPath(
            List<SecuredPathRow> securedPaths, Dictionary<int, int> cache)
        {
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(securedPaths.Count, cache);
            foreach (SecuredPathRow securedPath in securedPaths)
            {
                cache[securedPath.Id] = securedPath.AclId;
            }
        }
    }
}

/*
 * Builds Acl objects from the ACL, ACL entry and ACL inheritance files and stores them in a
 * caller's dictionary keyed by ACL id. It works either for the organization's repositories level
 * or for a single repository. Each fill method first groups every entry row and every inheritance
 * row by the ACL id it belongs to, then reads the ACL rows and assembles one Acl per row from
 * those groups. Entry rows turn their SEID id into a SEID through the matching SEID cache. The
 * creator object depends on scope: a repository server at the repositories level, and a repository
 * or repository object otherwise.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal static class AclLoader
    {
        internal static void FillRepositoriesAclCache(uint orgId, StorageFiles storageFiles, SeidCache seidCache, Dictionary<int, Acl> aclCache)
        {
            // Both lookup tables are built before the ACL rows are walked, because BuildAcl only
            // reads from them; an ACL id with no entries or no inheritance rows still gets built,
            // with empty arrays.
            Dictionary<int, List<AclEntry>> entryByAclId = LoadAclEntriesByAclId(
                storageFiles.GetRepositoriesAclEntryFile(orgId),
                seidCache.GetRepositoriesCache(orgId));
            Dictionary<int, List<AclInheritanceEntry>> inheritanceEntryByAclId = LoadAclInheritanceEntriesByAclId(
                storageFiles.GetRepositoriesAclInheritanceEntryFile(orgId));

            List<AclRow> allAclEntries = AclReader.Read(null, storageFiles.GetRepositoriesAclFile(orgId));
            // Room is reserved for one new key per ACL row; an ACL id already in the cache is
            // overwritten by the assignment below, not added twice.
            ResizeDictionary.EnsureCapacityForAdding(allAclEntries.Count, aclCache);
            foreach (var aclEntry in allAclEntries)
            {
                // At this level every ACL gets its own new SOTRepositoryServer as creator,
                // whatever the row's CreatorId holds.
                Acl acl = BuildAcl(
                    aclEntry.Id, new SOTRepositoryServer(), inheritanceEntryByAclId, entryByAclId);
                aclCache[aclEntry.Id] = acl;
            }
        }

        internal static void FillRepositoryAclCache(
            uint orgId, RepId repId, StorageFiles storageFiles, SeidCache seidCache, Dictionary<int, Acl> aclCache)
        {
            Dictionary<int, List<AclEntry>> entryByAclId = LoadAclEntriesByAclId(
                storageFiles.GetRepositoryAclEntryFile(orgId, repId),
                seidCache.GetRepositoryCache(orgId, repId));
            Dictionary<int, List<AclInheritanceEntry>> inheritanceEntryByAclId = LoadAclInheritanceEntriesByAclId(
                storageFiles.GetRepositoryAclInheritanceEntryFile(orgId, repId));

            List<AclRow> allAclEntries = AclReader.Read(null, storageFiles.GetRepositoryAclFile(orgId, repId));
            ResizeDictionary.EnsureCapacityForAdding(allAclEntries.Count, aclCache);
            foreach (var aclEntry in allAclEntries)
            {
                // The row's CreatorId picks the creator: for example a CreatorId of -1 yields the
                // repository itself, while 57 yields object 57 inside repId.
                Acl acl = BuildAcl(
                    aclEntry.Id, BuildRepositoryCreatorObject(repId, aclEntry.CreatorId), inheritanceEntryByAclId, entryByAclId);
                aclCache[aclEntry.Id] = acl;
            }
        }

        private static Dictionary<int, List<AclEntry>> LoadAclEntriesByAclId(IMemoryMappedStorageFile file, ThreadSafeBidirectionalCache<int, SEID> seidCache)
        {
            List<AclEntryRow> allAclEntryEntries = AclEntryReader.Read(null, file);

            // Starting capacity is a quarter of the row count, so 400 rows start with room for 100
            // ACL ids; ResizeIfFull below grows it as new ACL ids appear.
            Dictionary<int, List<AclEntry>> entryByAclId = new Dictionary<int, List<AclEntry>>(allAclEntryEntries.Count / 4);
            for (int i = 0; i < allAclEntryEntries.Count; i++)
            {
                AclEntryRow aclEntry = allAclEntryEntries[i];
                AclEntry item = BuildAclEntry(ref aclEntry, seidCache);

                List<AclEntry> entryList;
                // Rows are appended in file order, so each ACL keeps its entries in the order the
                // file lists them.
                if (!entryByAclId.TryGetValue(aclEntry.AclId, out entryList))
                {
                    ResizeDictionary.ResizeIfFull(entryByAclId);
                    entryList = new List<AclEntry>();
                    entryByAclId.Add(aclEntry.AclId, entryList);
                }
                entryList.Add(item);
            }
            return entryByAclId;
        }

        private static Dictionary<int, List<AclInheritanceEntry>> LoadAclInheritanceEntriesByAclId(IMemoryMappedStorageFile file)
        {
            List<AclInheritanceEntryRow> allAclInheritanceEntries = AclInheritanceEntryReader.Read(null, file);

            // Capacity is the full row count, which is enough even if every row had a different
            // ACL id.
            Dictionary<int, List<AclInheritanceEntry>> inheritanceEntryByAclId = new Dictionary<int, List<AclInheritanceEntry>>(allAclInheritanceEntries.Count);
            for (int i = 0; i < allAclInheritanceEntries.Count; i++)
            {
                AclInheritanceEntryRow aclInheritanceEntry = allAclInheritanceEntries[i];
                AclInheritanceEntry item = BuildAclInheritanceEntry(ref aclInheritanceEntry);

                List<AclInheritanceEntry> inheritanceEntryList;
                if (!inheritanceEntryByAclId.TryGetValue(aclInheritanceEntry.AclId, out inheritanceEntryList))
                {
                    inheritanceEntryList = new List<AclInheritanceEntry>();
                    inheritanceEntryByAclId.Add(aclInheritanceEntry.AclId, inheritanceEntryList);
                }
                inheritanceEntryList.Add(item);
            }
            return inheritanceEntryByAclId;
        }

        private static Acl BuildAcl(int aclId, SOT creatorObject,
            Dictionary<int, List<AclInheritanceEntry>> inheritanceEntriesByAclId,
            Dictionary<int, List<AclEntry>> entriesByAclId)
        {
            Acl acl = new Acl();
            acl.AclId = aclId;
            acl.CreatorObject = creatorObject;

            List<AclEntry> entriesByAclIdList;
            if (!entriesByAclId.TryGetValue(aclId, out entriesByAclIdList))
            {
                entriesByAclIdList = new List<AclEntry>(0);
            }
            // ToArray makes a new array, so the Acl does not share storage with the grouping list.
            acl.Entries = entriesByAclIdList.ToArray();

            List<AclInheritanceEntry> inheritanceEntriesByAclIdList;
            if (!inheritanceEntriesByAclId.TryGetValue(aclId, out inheritanceEntriesByAclIdList))
            {
                inheritanceEntriesByAclIdList = new List<AclInheritanceEntry>(0);
            }
            acl.Inheritance = inheritanceEntriesByAclIdList.ToArray();

            return acl;
        }

        private static AclEntry BuildAclEntry(
            ref AclEntryRow aclEntry, ThreadSafeBidirectionalCache<int, SEID> seidCache)
        {
            // The four permission sets are kept as raw numbers in the row and cast straight to
            // Permissions.
            AclEntry item = new AclEntry();
            item.Perm.Granted = (Permissions)aclEntry.Granted;
            item.Perm.Denied = (Permissions)aclEntry.Denied;
            item.Perm.OverrideGranted = (Permissions)aclEntry.OverrideGranted;
            item.Perm.OverrideDenied = (Permissions)aclEntry.OverrideDenied;
            seidCache.TryGetDirect(aclEntry.SeidId, out item.Seid);
            return item;
        }

        private static AclInheritanceEntry BuildAclInheritanceEntry(
            ref AclInheritanceEntryRow aclInheritanceEntry)
        {
            AclInheritanceEntry item = new AclInheritanceEntry();
            // Only the inherited ACL id is kept; the owning ACL id is already the key of the group
            // this entry joins.
            item.AclId = aclInheritanceEntry.InheritedId;
            return item;
        }

        private static SOT BuildRepositoryCreatorObject(RepId repId, int objId)
        {
            // A negative object id means the repository itself is the creator; ObjectAclIdLoader
            // likewise finds a repository's own ACL as the row whose creator id is -1.
            if (objId < 0)
                return new SOTRepository(repId);

            return new SOTRepObject(repId, objId);
        }
    }
}

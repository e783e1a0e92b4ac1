/*
 * Keeps item locks in a per-organization file and serializes access to that file with a
 * cross-instance exclusive lock, so several server instances sharing a folder see one consistent
 * lock list. Each public call resolves the current organization and fetches its storage pair,
 * building it lazily if needed; the pair holds a sync object and a file path. The call then
 * acquires the sync object, reads or rewrites the file, and releases the sync object in finally.
 * Locking is all-or-nothing: if any requested item GUID already has a lock, the whole request
 * fails and nothing is written.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class MultiInstanceLockManager : ILockHandler
    {
        public MultiInstanceLockManager(
            IGetOrganizationId getOrganizationId,
            ShareFolder shareFolder)
        {
            mGetOrganizationId = getOrganizationId;
            mShareFolder = shareFolder;
        }

        void ILockHandler.Lock(LockItem[] locks, string wkName)
        {
            OrganizationLockStorage organizationLockStorage =
                GetOrBuildOrganizationLockStorage(OrganizationContext.GetCurrentOrganization());

            // Acquire sits outside the try, so Release only runs once the lock is actually held.
            organizationLockStorage.SyncObject.Acquire();

            try
            {
                // The read, the collision check and the append all happen under the same lock, so
                // no other instance can add a lock between the check and the write.
                List<LockInfo> collidingLocks =
                    FindCollidingLocks(locks, organizationLockStorage.LocksFilePath);

                if (collidingLocks.Count > 0)
                {
                    throw ItemsAlreadyLockedErrorBuilder.Build(
                        collidingLocks,
                        SecurityManager.SecurityFactory.GetNameFromSeid());
                }

                List<LockInfo> lockInfos =
                    LockInfoBuilder.BuildLockInfos(locks, wkName);

                LocksStorage.DoAddLocks(
                    organizationLockStorage.LocksFilePath, lockInfos);
            }
            finally
            {
                organizationLockStorage.SyncObject.Release();
            }
        }

        void ILockHandler.UnLock(LockItem[] locks)
        {
            OrganizationLockStorage organizationLockStorage =
                GetOrBuildOrganizationLockStorage(OrganizationContext.GetCurrentOrganization());

            organizationLockStorage.SyncObject.Acquire();

            try
            {
                // Rewrites the whole file with the current list minus every entry whose item GUID
                // is in the request. Requested items that were not locked are simply ignored.
                LocksStorage.DoSaveLocks(
                    organizationLockStorage.LocksFilePath,
                        CleanExistingLocks(locks, organizationLockStorage.LocksFilePath));
            }
            finally
            {
                organizationLockStorage.SyncObject.Release();
            }
        }

        IList<LockInfo> ILockHandler.ListLocks()
        {
            OrganizationLockStorage organizationLockStorage =
                GetOrBuildOrganizationLockStorage(OrganizationContext.GetCurrentOrganization());

            organizationLockStorage.SyncObject.Acquire();

            try
            {
                return LocksStorage.DoReadLocks(
                    organizationLockStorage.LocksFilePath);
            }
            finally
            {
                organizationLockStorage.SyncObject.Release();
            }
        }

        /// <summary>
        /// Collects existing locks whose item GUID appears in the request. Duplicate GUIDs in the
        /// request collapse in the set, and collisions between items of the same request are not
        /// looked for.
        /// </summary>
        static List<LockInfo> FindCollidingLocks(
            IList<LockItem> locksToAdd,
            string locksFilePath)
        {
            List<LockInfo> currentLocks =
                LocksStorage.DoReadLocks(locksFilePath);

            HashSet<Guid> itemsGuids = new HashSet<Guid>();
            foreach (LockItem lockItem in locksToAdd)
            {
                itemsGuids.Add(lockItem.ItemGuid);
            }

            List<LockInfo> collidingLocks = new List<LockInfo>();
            foreach (LockInfo existingLock in currentLocks)
            {
                if (itemsGuids.Contains(existingLock.ItemLock.ItemGuid))
                {
                    collidingLocks.Add(existingLock);
                }
            }

            return collidingLocks;
        }

        static List<LockInfo> CleanExistingLocks(
            IList<LockItem> locksToClean,
            string locksFilePath)
        {
            List<LockInfo> currentLocks =
                LocksStorage.DoReadLocks(locksFilePath);

            HashSet<Guid> itemsGuids = new HashSet<Guid>();
            foreach (LockItem lockItem in locksToClean)
            {
                itemsGuids.Add(lockItem.ItemGuid);
            }

            // Walks backwards so RemoveAt does not shift entries not yet visited. For [A, B, A]
            // with A requested: i=2 removes A giving [A, B], i=1 keeps B, and i=0 removes A giving
            // [B].
            for (int i = currentLocks.Count - 1; i >= 0; i--)
            {
                if (itemsGuids.Contains(currentLocks[i].ItemLock.ItemGuid))
                {
                    currentLocks.RemoveAt(i);
                }
            }

            return currentLocks;
        }

        OrganizationLockStorage GetOrBuildOrganizationLockStorage(string organization)
        {
            // The dictionary lock makes the lookup and insert atomic, so concurrent first calls
            // for an organization build only one storage and share the same sync object.
            lock (mOrganizationLocksStorages)
            {
                OrganizationLockStorage organizationLockStorage;
                if (mOrganizationLocksStorages.TryGetValue(organization, out organizationLockStorage))
                    return organizationLockStorage;

                organizationLockStorage = BuildOrganizationLockStorage(organization);

                mOrganizationLocksStorages.Add(organization, organizationLockStorage);

                return organizationLockStorage;
            }
        }

        private OrganizationLockStorage BuildOrganizationLockStorage(string organization)
        {
            // The exclusive lock lives under the share folder's organization lock path, while the
            // locks file path depends on the organization id.
            uint organizationId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            return new OrganizationLockStorage(
                new MultiInstanceLock(mShareFolder.GetOrganizationLockPathForObject(
                    organizationId, "exclusivelock")),
                GetLockFilePath(organizationId));
        }

        private string GetLockFilePath(uint orgId)
        {
            // Organization id 0 keeps the file in the server data path; any other id uses that
            // organization's cloud config folder.
            if (orgId == 0)
                return mShareFolder.GetServerDataPath("plastic.currentlocks");

            return Cloud.CloudConfigFolder.GetOrganizationFilePath(orgId,
                "plastic.currentlocks");
        }

        /// <summary>
        /// Pairs the sync object guarding an organization's locks file with that file's path. It is
        /// built once per organization name and then reused.
        /// </summary>
        private class OrganizationLockStorage
        {
            internal readonly ILock SyncObject;
            internal readonly string LocksFilePath;

            internal OrganizationLockStorage(ILock syncObject, string filePath)
            {
                SyncObject = syncObject;
                LocksFilePath = filePath;
            }
        }

        private readonly ShareFolder mShareFolder;
        private readonly IGetOrganizationId mGetOrganizationId;
        private readonly Dictionary<string, OrganizationLockStorage>
            mOrganizationLocksStorages = new Dictionary<string, OrganizationLockStorage>();
    }
}

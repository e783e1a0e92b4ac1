/*
 * Keeps, for each organization, an in-memory pair of sets of user SEIDs split into active and
 * inactive, loaded from the organization-level seid file and from every repository's seid file.
 * Every public operation resolves the current organization, gets or creates its OrganizationUsers
 * entry in the shared CachesContainer, and holds that entry's lock for the whole operation. Inside
 * the lock the sets are reloaded from disk when they were never loaded or another instance has
 * signalled a reset. Only then does the operation read or change them. Operations that change
 * state also notify the reset control file, and activation changes are written back to every seid
 * file that holds the user.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class SeidActivator : ISeidActivator
    {
        readonly IGetOrganizationId mGetOrganizationId;
        readonly StorageFiles mStorageFiles;

        readonly SeidCache mSeidCache;
        readonly CachesContainer mCachesContainer;
        /// <summary>
        /// Factory handed to CachesContainer so that an organization's entry is created lazily on
        /// first use; it is chosen once in the constructor from the single- or multi-instance flag.
        /// </summary>
        readonly Func<uint, OrganizationUsers> mBuilder;

        /// <summary>
        /// Suffix passed to ShareFolder to derive both the per-organization lock path and the reset
        /// control path, so every instance sharing the folder ends up with the same files.
        /// </summary>
        const string SEID_ACTIVATOR_KEY = "seidactivator";

        internal SeidActivator(StorageFiles storageFiles, SeidCache seidCache, ShareFolder shareFolder,
            IGetOrganizationId getOrganizationId, CachesContainer cachesContainer, bool bIsMultiInstance)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mGetOrganizationId = getOrganizationId;
            mCachesContainer = cachesContainer;

            // In a single instance an in-process lock is enough, and a null control file makes
            // IsCacheUpToDate treat a loaded cache as always current.
            if (!bIsMultiInstance)
            {
                mBuilder = (orgId) =>
                    new OrganizationUsers(new StandardMemoryLock(), null);
            }
            else
            {
                // With several instances the lock is file-based and the control file records
                // edits, so one instance's change makes the others reload before they next read.
                mBuilder = (orgId) =>
                    new OrganizationUsers(
                        new MultiInstanceLock(
                            shareFolder.GetOrganizationLockPathForObject(orgId, SEID_ACTIVATOR_KEY)),
                        new MultiInstanceResetControlFile(
                            shareFolder.GetControlPathForCache(orgId, SEID_ACTIVATOR_KEY)));
            }
        }

        /// <summary>
        /// Records a SEID that was just created, without writing to any seid file. Groups and the
        /// two special SEIDs are ignored.
        /// </summary>
        internal void AddNewSeid(SEID seid, bool bActive)
        {
            if (!IsValidUser(seid))
                return;

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            // Only an already existing cache entry is updated. If the organization has no entry
            // yet, nothing happens here; the next load from disk picks the SEID up.
            if (!mCachesContainer.TryGetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.SeidActivator,
                    out SeidActivator.OrganizationUsers organizationUsers))
                return;

            organizationUsers.SyncLock.Acquire();

            try
            {
                // Loading before adding matters: reloading after the Add would clear the sets and
                // lose the change if the SEID is not yet on disk.
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                // Marks the cache as edited so other instances see IsResetNeeded and reload; with
                // no control file this does nothing.
                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                if (bActive)
                    organizationUsers.ActiveUsers.Add(seid);
                else
                    organizationUsers.InactiveUsers.Add(seid);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Merges the users of a repository that was reconnected into the organization sets, making
        /// its seid file agree with the status the organization already holds. The caller supplies
        /// orgId instead of it being resolved here.
        /// </summary>
        internal void AddUsersFromReconnectedRepo(uint orgId, RepId repId)
        {
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                UpdateReconnectedRepositorySeidsStatus(
                    orgId, repId, organizationUsers.ActiveUsers, organizationUsers.InactiveUsers);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Drops the organization's entry, so the next call builds a fresh OrganizationUsers whose
        /// null sets force a full reload from disk.
        /// </summary>
        internal void Clear()
        {
            mCachesContainer.ClearOrganizationCache(
                Organizations.GetOrganizationId(mGetOrganizationId),
                CachesContainer.OrganizationCache.SeidActivator);
        }

        /// <summary>
        /// Moves a valid user from the inactive set to the active set and writes the new status to
        /// every seid file. Groups and the special SEIDs are ignored.
        /// </summary>
        void ISeidActivator.ActivateUser(SEID user)
        {
            if (!IsValidUser(user))
                return;

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                // Runs before any set or file changes, so if the user limit check throws, the
                // finally releases the lock and the sets and files stay as they were.
                Codice.CM.Server.UserCreationControl.CheckCanActivateSeid(
                    this, ServerSettings.Get().GetMaxUserNumber(), user);

                organizationUsers.InactiveUsers.Remove(user);
                organizationUsers.ActiveUsers.Add(user);

                // Called while still holding the lock, so another call for the same organization
                // cannot interleave its writes to the same files.
                SetUserActivationStatusInAllRepos(user, true);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Mirror of ActivateUser: it checks that deactivation is allowed, moves the user to the
        /// inactive set and writes the inactive flag to every seid file.
        /// </summary>
        void ISeidActivator.DeactivateUser(SEID user)
        {
            if (!IsValidUser(user))
                return;

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                Codice.CM.Server.UserCreationControl.CheckCanDeactivateSeid(this, user);

                organizationUsers.ActiveUsers.Remove(user);
                organizationUsers.InactiveUsers.Add(user);

                SetUserActivationStatusInAllRepos(user, false);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Returns false for groups and the special SEIDs without touching the cache. Otherwise it
        /// reports membership after making sure the sets are current.
        /// </summary>
        bool ISeidActivator.IsActiveUser(SEID user)
        {
            if (!IsValidUser(user))
                return false;

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.ActiveUsers.Contains(user);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        bool ISeidActivator.IsInactiveUser(SEID user)
        {
            if (!IsValidUser(user))
                return false;

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.InactiveUsers.Contains(user);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Counts need the same reload check as lookups, since after another instance's edit the
        /// stored count may be stale.
        /// </summary>
        int ISeidActivator.GetNumActiveUsers()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.ActiveUsers.Count;
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        int ISeidActivator.GetNumInactiveUsers()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.InactiveUsers.Count;
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        SEID[] ISeidActivator.GetAllActiveUsers()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                // Copies the set into a new array while the lock is held, so callers get a
                // snapshot that later changes do not affect.
                return new List<SEID>(organizationUsers.ActiveUsers).ToArray();
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        SEID[] ISeidActivator.GetAllInactiveUsers()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);
            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(
                        organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return new List<SEID>(organizationUsers.InactiveUsers).ToArray();
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Reloads the sets from disk unconditionally, whatever the reset state. It does not notify
        /// the control file, because reading changes nothing other instances need to see.
        /// </summary>
        void ISeidActivator.InitializeFromAllRepositories()
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            SeidActivator.OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Reads the reconnected repository's seid file, primes the per-repository SEID cache with
        /// its rows, and then settles each valid row against the organization-wide sets.
        /// </summary>
        void UpdateReconnectedRepositorySeidsStatus(
            uint orgId, RepId repId, HashSet<SEID> activeUsers, HashSet<SEID> inactiveUsers)
        {
            SeidReader.ContentInfo seidsContent =
                SeidReader.ReadAllContent(mStorageFiles.GetRepositorySeidFile(orgId, repId));

            ThreadSafeBidirectionalCache<int, SEID> cacheSeids = mSeidCache
                .InitializeRepositorySeidsCache(orgId, repId, seidsContent.Seids,
                    seidsContent.Length, seidsContent.LastWriteUtcTime);

            for (int i = 0; i < seidsContent.Seids.Count; ++i)
            {
                SeidRow seidRow = seidsContent.Seids[i];

                if (!IsValidUser(ref seidRow))
                    continue;

                // Row ids are mapped back to full SEIDs through the cache that was just built from
                // the same rows.
                cacheSeids.TryGetDirect(seidRow.Id, out SEID user);

                // Inactive and active rows go to separate handlers, because they differ in which
                // disk writes and set changes each may cause.
                if (!seidRow.IsActive)
                {
                    UpdateReconnectedRepositoryInactiveUserStatus(
                        orgId, repId, user, activeUsers, inactiveUsers, mStorageFiles);
                    continue;
                }

                UpdateReconnectedRepositoryActiveUserStatus(orgId, repId, user, activeUsers, inactiveUsers);
            }
        }

        /// <summary>
        /// An active row in the reconnected repository. If the organization already has the user
        /// active, nothing changes. If it has the user inactive, the repository file is set to
        /// inactive to match. An unknown user counts as new and must pass the user limit check.
        /// </summary>
        void UpdateReconnectedRepositoryActiveUserStatus(
            uint orgId, RepId repId, SEID user, HashSet<SEID> activeUsers, HashSet<SEID> inactiveUsers)
        {
            if (activeUsers.Contains(user))
                return;

            if (inactiveUsers.Contains(user))
            {
                SetUserActivationStatus(user, false, mStorageFiles.GetRepositorySeidFile(orgId, repId));
                return;
            }

            Codice.CM.Server.UserCreationControl.SeidStatus seidStatus;

            // Asks whether one more active user fits under the configured maximum without forcing
            // it. The result comes back through seidStatus.
            Codice.CM.Server.UserCreationControl.CanCreateSeid(
                this,
                ServerSettings.Get().GetMaxUserNumber(),
                user,
                Codice.CM.Server.UserCreationControl.SeidStatus.Active,
                Codice.CM.Server.UserCreationControl.Active.DontForce,
                out seidStatus);

            // A new user who does not fit is stored as inactive, both in this repository's file
            // and in the set, so the count of active users stays within the limit.
            if (seidStatus != Codice.CM.Server.UserCreationControl.SeidStatus.Active)
            {
                SetUserActivationStatus(user, false, mStorageFiles.GetRepositorySeidFile(orgId, repId));
                inactiveUsers.Add(user);
                return;
            }

            activeUsers.Add(user);
        }

        /// <summary>
        /// An inactive row. A user already inactive needs nothing. An unknown user joins the
        /// inactive set. A user the organization has active is rewritten as active in this
        /// repository's file, so the organization status wins.
        /// </summary>
        static void UpdateReconnectedRepositoryInactiveUserStatus(uint orgId, RepId repId, SEID user,
            HashSet<SEID> activeUsers, HashSet<SEID> inactiveUsers, StorageFiles storageFiles)
        {
            if (inactiveUsers.Contains(user))
                return;

            if (!activeUsers.Contains(user))
            {
                inactiveUsers.Add(user);
                return;
            }

            SetUserActivationStatus(user, true, storageFiles.GetRepositorySeidFile(orgId, repId));
        }

        /// <summary>
        /// Writes the flag to the organization-level seid file first and then to each repository's
        /// file. Files that lack the SEID are skipped inside SetUserActivationStatus.
        /// </summary>
        void SetUserActivationStatusInAllRepos(SEID seid, bool isActive)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            SetUserActivationStatus(seid, isActive, mStorageFiles.GetRepositoriesSeidFile(orgId));

            foreach (RepId repId in RepositoryQuery.GetRepIdList(orgId, mStorageFiles))
                SetUserActivationStatus(seid, isActive, mStorageFiles.GetRepositorySeidFile(orgId, repId));
        }

        void UpdateCache(uint orgId, OrganizationUsers organizationUsers, StorageFiles storageFiles, SeidCache seidCache)
        {
            // Recording the local reset time before loading lets IsResetNeeded tell edits made
            // after this load from those already included.
            if (organizationUsers.MultiIntanceEditionControlFile != null)
                organizationUsers.MultiIntanceEditionControlFile.UpdateLocalResetTime();

            // Null sets mean the cache was never loaded. Later reloads clear the existing sets
            // instead of replacing them.
            if (organizationUsers.ActiveUsers == null)
            {
                organizationUsers.ActiveUsers = new HashSet<SEID>();
                organizationUsers.InactiveUsers = new HashSet<SEID>();
                FillCache(orgId, organizationUsers.ActiveUsers, organizationUsers.InactiveUsers, mStorageFiles, mSeidCache);
                return;
            }

            organizationUsers.ActiveUsers.Clear();
            organizationUsers.InactiveUsers.Clear();
            FillCache(orgId, organizationUsers.ActiveUsers, organizationUsers.InactiveUsers, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Fills both sets from the organization-level seid file and then from each repository
        /// file. Each file also rebuilds the matching SeidCache entry, so SEID lookups elsewhere
        /// stay consistent with what was loaded.
        /// </summary>
        static void FillCache(uint orgId,
            HashSet<SEID> activeUsers,
            HashSet<SEID> inactiveUsers,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            SeidReader.ContentInfo seidsContent =
                SeidReader.ReadAllContent(storageFiles.GetRepositoriesSeidFile(orgId));

            ThreadSafeBidirectionalCache<int, SEID> cacheSeids = seidCache
                .InitializeRepositoriesSeidsCache(orgId, seidsContent.Seids,
                    seidsContent.Length, seidsContent.LastWriteUtcTime);

            AddSeids(seidsContent.Seids, cacheSeids, activeUsers, inactiveUsers);

            foreach (RepId repId in RepositoryQuery.GetRepIdList(orgId, storageFiles))
            {
                seidsContent = SeidReader.ReadAllContent(
                    storageFiles.GetRepositorySeidFile(orgId, repId));

                cacheSeids = seidCache.InitializeRepositorySeidsCache(orgId, repId,
                    seidsContent.Seids, seidsContent.Length, seidsContent.LastWriteUtcTime);

                AddSeids(seidsContent.Seids, cacheSeids, activeUsers, inactiveUsers);
            }
        }

        /// <summary>
        /// Adds each valid row to the active or inactive set according to its own flag. Groups and
        /// the special SEIDs are skipped.
        /// </summary>
        static void AddSeids(
            List<SeidRow> seidRows, ThreadSafeBidirectionalCache<int, SEID> cachedSeids,
            HashSet<SEID> activeUsers, HashSet<SEID> inactiveUsers)
        {
            for (int i = 0; i < seidRows.Count; ++i)
            {
                SeidRow seidRow = seidRows[i];
                if (!IsValidUser(ref seidRow))
                    continue;

                cachedSeids.TryGetDirect(seidRow.Id, out SEID user);

                if (seidRow.IsActive)
                    activeUsers.Add(user);
                else
                    inactiveUsers.Add(user);
            }
        }

        /// <summary>
        /// Finds the SEID's row by its data and group flag, and rewrites only the activation flag
        /// at that row's offset.
        /// </summary>
        static void SetUserActivationStatus(SEID seid, bool isActive, LockedStorageFile file)
        {
            long offset = SeidReader.ReadOffset(
                new FindBySeidData(seid.Data, seid.IsGroup), out SeidRow seidRow, file);

            // -1 means this file has no row for the SEID, so there is nothing to write.
            if (offset == -1)
                return;

            // Skipping rows that already hold the flag avoids a write. Activating a user already
            // marked active in a file leaves that file untouched.
            if (seidRow.IsActive == isActive)
                return;

            SeidWriter.UpdateActivationStatus(isActive, offset, file);
        }

        /// <summary>
        /// The cache is current when it has been loaded and either there is no control file (single
        /// instance) or the control file reports no reset since the local reset time.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsCacheUpToDate(HashSet<SEID> activeUsers, MultiInstanceResetControlFile controlFile)
        {
            if (activeUsers == null)
                return false;

            return controlFile == null || !controlFile.IsResetNeeded();
        }

        /// <summary>
        /// Signals through the control file that this instance changed the sets, so other instances
        /// reload on their next access.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void UpdateEditionDate(MultiInstanceResetControlFile controlFile)
        {
            if (controlFile == null)
                return;

            controlFile.NotifyReset();
        }

        /// <summary>
        /// A valid user is any SEID that is not a group and is neither of the two special SEIDs;
        /// only these are tracked as active or inactive.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsValidUser(SEID seid)
        {
            if (seid.IsGroup)
                return false;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return false;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return false;

            return true;
        }

        /// <summary>
        /// Same rule as the SEID overload, applied to a stored row by comparing its raw data, so no
        /// SEID has to be built first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsValidUser(ref SeidRow seidRow)
        {
            if (seidRow.IsGroup)
                return false;

            if (seidRow.Data.Equals(SEIDConsts.EVERYBODY_SEID.Data))
                return false;

            if (seidRow.Data.Equals(SEIDConsts.OWNER_SEID.Data))
                return false;

            return true;
        }

        /// <summary>
        /// Gets the entry for the organization, or creates it through the builder if it is missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static OrganizationUsers GetOrganizationUsers(
            uint orgId, Func<uint, OrganizationUsers> builder, CachesContainer cachesContainer)
        {
            return cachesContainer.GetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.SeidActivator, builder);
        }

        /// <summary>
        /// Per-organization state kept in CachesContainer. All access to the two sets must happen
        /// while holding SyncLock.
        /// </summary>
        internal class OrganizationUsers
        {
            internal readonly ILock SyncLock;
            /// <summary>
            /// Null in single-instance mode. Every use of it checks for null first.
            /// </summary>
            internal readonly MultiInstanceResetControlFile MultiIntanceEditionControlFile;

            /// <summary>
            /// Both sets stay null until the first UpdateCache, and that null is how
            /// IsCacheUpToDate detects that no load has happened.
            /// </summary>
            internal HashSet<SEID> ActiveUsers;
            internal HashSet<SEID> InactiveUsers;

            internal OrganizationUsers(
                ILock syncLock, MultiInstanceResetControlFile multiIntanceEditionControlFile)
            {
                SyncLock = syncLock;
                MultiIntanceEditionControlFile = multiIntanceEditionControlFile;
            }
        }
    }
}

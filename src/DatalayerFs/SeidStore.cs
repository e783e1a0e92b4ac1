/*
 * Creates and looks up SEID records for an organization, either per repository or at the
 * organization's repositories level. A lookup first checks Caches.SeidCache. On a miss, creation
 * takes the per-organization lock from mSyncCreationLock and checks the cache again. It then lets
 * UserCreationControl.CanCreateSeid settle the actual status against the server's maximum user
 * number, draws an id from ISequences and appends the row to the matching seid file. Last, it
 * records the SEID in the cache and in SeidActivator. The interface methods resolve the
 * organization through IGetOrganizationId and differ only in requested status and the Force or
 * DontForce flag.
 */
using Codice.CM.Server;

namespace DatalayerFs
{
    internal class SeidStore : Codice.CM.Data.ISeidStore
    {
        internal SeidStore(
            ISequences sequences,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock,
            IGetOrganizationId getOrganization)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mSyncCreationLock = seidCreationLock;
            mGetOrganization = getOrganization;
        }

        void Codice.CM.Data.ISeidStore.CreateActiveSeidForTesting(Codice.CM.Common.RepId repId, Codice.CM.Common.SEID seid)
        {
            CreateSeid(
                Organizations.GetOrganizationId(mGetOrganization),
                repId,
                seid,
                UserCreationControl.SeidStatus.Active,
                UserCreationControl.Active.Force);
        }

        void Codice.CM.Data.ISeidStore.CreateActiveSeidForImport(Codice.CM.Common.RepId repId, Codice.CM.Common.SEID seid)
        {
            CreateSeid(
                Organizations.GetOrganizationId(mGetOrganization),
                repId,
                seid,
                UserCreationControl.SeidStatus.Active,
                UserCreationControl.Active.DontForce);
        }

        void Codice.CM.Data.ISeidStore.CreateInactiveSeid(Codice.CM.Common.RepId repId, Codice.CM.Common.SEID seid)
        {
            CreateSeid(
                Organizations.GetOrganizationId(mGetOrganization),
                repId,
                seid,
                UserCreationControl.SeidStatus.Inactive,
                UserCreationControl.Active.DontForce);
        }

        /// <summary>
        /// Each SEID is created on its own, with the lock taken and released per item. A SEID
        /// repeated in the list finds the first one's cache entry and gets no second row.
        /// </summary>
        void Codice.CM.Data.ISeidStore.CreateSeidsForPush(Codice.CM.Common.RepId repId, System.Collections.Generic.List<Codice.CM.Common.SEID> seids)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganization);

            foreach (Codice.CM.Common.SEID seid in seids)
            {
                CreateSeid(
                    orgId,
                    repId,
                    seid,
                    UserCreationControl.SeidStatus.Active,
                    UserCreationControl.Active.DontForce);
            }
        }

        /// <summary>
        /// Rewrites the data of oldSeid in the seid file of every repository the organization has,
        /// then in the organization's repositories-level file.
        /// </summary>
        void Codice.CM.Data.ISeidStore.UpdateSeidData(Codice.CM.Common.SEID oldSeid, string newDataValue)
        {
            uint orgId = Organizations.GetOrganizationId(mGetOrganization);

            foreach (Codice.CM.Common.RepId repId in RepositoryQuery.GetRepIdList(orgId, mStorageFiles))
            {
                LockedStorageFile repositorySeidFile = mStorageFiles.GetRepositorySeidFile(orgId, repId);

                Serializers.SeidWriter.UpdateData(
                    oldSeid, newDataValue, repositorySeidFile);
            }

            LockedStorageFile repositoriesSeidFile = mStorageFiles.GetRepositoriesSeidFile(orgId);

            Serializers.SeidWriter.UpdateData(
                oldSeid, newDataValue, repositoriesSeidFile);
        }

        /// <summary>
        /// A null user stands for everybody. Only a cache miss reaches CreateRepositoriesSeid,
        /// which repeats the lookup under the lock.
        /// </summary>
        internal int GetOrCreateRepositoriesSeid(
            uint orgId,
            Codice.CM.Common.SEID user,
            UserCreationControl.Active active)
        {
            if (user == null)
                user = Codice.CM.Common.SEIDConsts.EVERYBODY_SEID;

            int seidId;

            if (mSeidCache.TryRepositoriesGetSeidId(orgId, user, out seidId))
                return seidId;

            return CreateRepositoriesSeid(
                orgId, user, UserCreationControl.SeidStatus.Active, active);
        }

        internal int GetOrCreateSeid(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID user,
            UserCreationControl.Active active)
        {
            if (user == null)
                user = Codice.CM.Common.SEIDConsts.EVERYBODY_SEID;

            int seidId;

            if (mSeidCache.TryGetRepositorySeidId(orgId, repId, user, out seidId))
                return seidId;

            return CreateSeid(
                orgId, repId, user, UserCreationControl.SeidStatus.Active, active);
        }

        /// <summary>
        /// The id comes from the repositories sequence, which takes no organization, while the row
        /// goes to this organization's repositories seid file.
        /// </summary>
        int CreateRepositoriesSeid(
            uint orgId,
            Codice.CM.Common.SEID seid,
            UserCreationControl.SeidStatus requested,
            UserCreationControl.Active active)
        {
            mSyncCreationLock.Acquire(orgId);

            try
            {
                int seidId;

                // Checked again under the lock because another caller may have created the same
                // SEID between the unlocked lookup and acquiring the lock; without this check both
                // would write a row.
                if (mSeidCache.TryRepositoriesGetSeidId(orgId, seid, out seidId))
                    return seidId;

                UserCreationControl.SeidStatus actualStatus;

                // The row and SeidActivator are given actualStatus as set here, not the requested
                // status.
                UserCreationControl.CanCreateSeid(
                    mSeidActivator,
                    ServerSettings.Get().GetMaxUserNumber(),
                    seid, requested, active,
                    out actualStatus);

                seidId = mSequences.GetNextRepositoriesObjectId();

                Serializers.SeidWriter.Write(
                    new Serializers.SeidRow(seidId, seid.Data, seid.IsGroup, actualStatus == UserCreationControl.SeidStatus.Active),
                    mStorageFiles.GetRepositoriesSeidFile(orgId));

                // The cache is filled only after the row is written, so a lookup that finds the
                // SEID comes after its row was stored.
                mSeidCache.SetRepositoriesSeid(orgId, seidId, seid);

                mSeidActivator.AddNewSeid(seid, actualStatus == UserCreationControl.SeidStatus.Active);

                return seidId;
            }
            finally
            {
                // Released in finally, so an exception from the status check, the sequence or the
                // writer still frees the organization for other creators.
                mSyncCreationLock.Release(orgId);
            }
        }

        /// <summary>
        /// Same steps as CreateRepositoriesSeid but keyed by repository. The id comes from that
        /// repository's object id sequence, which MultiInstanceSequences serves from a reserved
        /// block, and the row goes to the repository's seid file.
        /// </summary>
        int CreateSeid(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.SEID seid,
            UserCreationControl.SeidStatus requestedStatus,
            UserCreationControl.Active active)
        {
            mSyncCreationLock.Acquire(orgId);

            try
            {
                int seidId;

                if (mSeidCache.TryGetRepositorySeidId(orgId, repId, seid, out seidId))
                    return seidId;

                UserCreationControl.SeidStatus actualStatus;

                UserCreationControl.CanCreateSeid(
                    mSeidActivator,
                    ServerSettings.Get().GetMaxUserNumber(),
                    seid, requestedStatus, active,
                    out actualStatus);

                seidId = mSequences.GetNextRepositoryObjectId(orgId, repId);

                Serializers.SeidWriter.Write(
                    new Serializers.SeidRow(seidId, seid.Data, seid.IsGroup, actualStatus == UserCreationControl.SeidStatus.Active),
                    mStorageFiles.GetRepositorySeidFile(orgId, repId));

                mSeidCache.SetRepositorySeid(orgId, repId, seidId, seid);

                mSeidActivator.AddNewSeid(seid, actualStatus == UserCreationControl.SeidStatus.Active);

                return seidId;
            }
            finally
            {
                mSyncCreationLock.Release(orgId);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");

        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        readonly Caches.SeidCache mSeidCache;
        readonly SeidActivator mSeidActivator;
        readonly ILockPerOrganization mSyncCreationLock;
        readonly IGetOrganizationId mGetOrganization;
    }
}

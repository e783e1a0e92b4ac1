/*
 * Brings file-based repository storage up to CurrentDatabaseVersion by running the IUpgrade steps
 * in mUpgrades, first on the shared repositories info file and then on each repository's info
 * file, always for organization 0. A step runs only when its target is above the version read from
 * the info file, and only a true result has the new version recorded through IDatabaseInfo. After
 * a full pass, JetVersion writes a version.dat marker that lets installations with many
 * repositories skip the per-repository walk later. When storage uses organizations, every entry
 * point returns at once and reports success.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Upgrades;

namespace DatalayerFs
{
    public class UpgradeManager : IUpgradeManager
    {
        public UpgradeManager(
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles,
            ShareFolder shareFolder)
        {
            mDatabaseInfo = databaseInfo;
            mStorageFiles = storageFiles;
            mShareFolder = shareFolder;
            // Both upgrade loops walk this list in order. They compare every step with the version
            // read before the loop, not with a version set by an earlier step.
            mUpgrades = new List<IUpgrade>();

            mUpgrades.Add(new UpgradeBackendFromVersion1To2());
        }

        internal void UpgradeRepository(RepId repId)
        {
            if (mStorageFiles.UseOrganizations)
            {
                return;
            }

            // Upgrades this one repository without looking at the version.dat marker.
            UpgradeRepositoryDb(0, repId, mDatabaseInfo, mStorageFiles, mShareFolder, mUpgrades);
        }

        internal void InitJetVersion()
        {
            // Marks the storage as upgraded, so a later UpgradeRepositories call with more than
            // 500 repositories skips the per-repository walk.
            JetVersion.Write(mStorageFiles.Paths, CurrentDatabaseVersion);
        }

        bool IUpgradeManager.UpgradeRepositories()
        {
            if (mStorageFiles.UseOrganizations)
            {
                return true;
            }

            try
            {
                UpgradeRepositoriesDb(
                    0,
                    mUpgrades,
                    mDatabaseInfo,
                    mStorageFiles,
                    mShareFolder);

                List<RepId> repIds = RepositoryQuery.GetRepIdList(0, mStorageFiles);
                // With 500 repositories or fewer the walk always runs. Above that, it runs only
                // when version.dat is missing (read as -1) or holds another version. Example: 800
                // repositories and a version.dat holding 2 return here without opening any
                // repository info file.
                if (!IsBackendUpgradeNeeded(repIds.Count, mStorageFiles.Paths))
                {
                    return true;
                }

                foreach (RepId repId in repIds)
                {
                    UpgradeRepositoryDb(
                        0, repId,
                        mDatabaseInfo,
                        mStorageFiles,
                        mShareFolder,
                        mUpgrades);
                }
                // Written only after the whole loop ends without throwing. An exception from any
                // repository leaves the marker unchanged, so the next call walks every repository
                // again.
                JetVersion.Write(mStorageFiles.Paths, CurrentDatabaseVersion);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The Jet backend upgrade failed because of the error: {0}", ex.Message);
                return false;
            }
        }

        bool IUpgradeManager.IsRepositoryUpgraded(RepId repId)
        {
            if (mStorageFiles.UseOrganizations)
            {
                return true;
            }

            try
            {
                // A missing or empty info file reads as -1, so such a repository counts as not
                // upgraded.
                return !IsRepositoryUpgradeNeeded(0, repId, mDatabaseInfo, mStorageFiles);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "The repository {0} version cannot be checked. Error:{1}",
                    repId, ex.Message);
                return false;
            }
        }

        static void UpgradeRepositoriesDb(
            uint orgId,
            List<IUpgrade> upgrades,
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles,
            ShareFolder shareFolder)
        {
            // -1 comes back for a missing, empty or unknown info file. Since -1 differs from
            // CurrentDatabaseVersion, every step with a target above -1 is then offered.
            int oldDatabaseVersion = ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoriesInfoFile(orgId));

            if (oldDatabaseVersion == CurrentDatabaseVersion)
                return;

            foreach (IUpgrade upgrade in upgrades)
            {
                if (upgrade.TargetDatabaseVersion <= oldDatabaseVersion)
                    continue;

                // A step returning false leaves the recorded version untouched, and the loop moves
                // on to the next step.
                if (!upgrade.UpgradeRepositories(
                    orgId, storageFiles, shareFolder))
                    continue;

                databaseInfo.SetRepositoriesDatabaseVersion(upgrade.TargetDatabaseVersion);
                mLog.DebugFormat(
                    "Repositories database upgraded to version {0}.",
                    upgrade.TargetDatabaseVersion);
            }
        }

        static void UpgradeRepositoryDb(
            uint orgId,
            RepId repId,
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles,
            ShareFolder shareFolder,
            List<IUpgrade> upgrades)
        {
            // Example: the info file holds 1 and the step's target is 2. Since 2 > 1, the step
            // runs, and on success version 2 is stored for repId.
            int oldDatabaseVersion = ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoryInfoFile(orgId, repId));

            if (oldDatabaseVersion == CurrentDatabaseVersion)
                return;

            foreach (IUpgrade upgrade in upgrades)
            {
                if (upgrade.TargetDatabaseVersion <= oldDatabaseVersion)
                    continue;

                if (!upgrade.UpgradeRepository(
                    orgId, repId, storageFiles, shareFolder))
                    continue;

                databaseInfo.SetRepositoryDatabaseVersion(repId, upgrade.TargetDatabaseVersion);
                mLog.DebugFormat(
                    "Repository {0} upgraded to version {1}.",
                    repId, upgrade.TargetDatabaseVersion);
            }
        }

        static bool IsBackendUpgradeNeeded(int repsCount, StorageFilePaths filePaths)
        {
            if (repsCount <= REPOS_THRESHOLD_TO_SKIP_UPGRADE)
            {
                return true;
            }

            int currentVersion = JetVersion.Read(filePaths);
            return currentVersion != CurrentDatabaseVersion;
        }

        static bool IsRepositoryUpgradeNeeded(
            uint orgId,
            RepId repId,
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles)
        {
            int oldDatabaseVersion = ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoryInfoFile(orgId, repId));
            // Only an older version counts as needing an upgrade, and -1 from an unreadable info
            // file is older. A newer version does not count.
            return oldDatabaseVersion < CurrentDatabaseVersion;
        }

        /// <summary>
        /// One upgrade step. TargetDatabaseVersion is recorded only after a true result from either
        /// method.
        /// </summary>
        internal interface IUpgrade
        {
            int TargetDatabaseVersion { get; }

            bool UpgradeRepositories(
                uint orgId,
                StorageFiles storageFiles,
                ShareFolder shareFolder);

            bool UpgradeRepository(
                uint orgId,
                RepId repId,
                StorageFiles storageFiles,
                ShareFolder shareFolder);
        }

        public const int CurrentDatabaseVersion = 2;
        readonly StorageFiles mStorageFiles;
        readonly IDatabaseInfo mDatabaseInfo;
        readonly List<IUpgrade> mUpgrades;
        ShareFolder mShareFolder;
        const int REPOS_THRESHOLD_TO_SKIP_UPGRADE = 500;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

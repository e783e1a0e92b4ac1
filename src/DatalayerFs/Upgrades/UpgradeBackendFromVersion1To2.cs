/*
 * First upgrade step, from database version 1 to 2. It acts only on info files whose format
 * version is 1 and whose stored database version is 1; any other state returns false, so
 * UpgradeManager records nothing. At repositories level nothing is converted, and a true result
 * only lets version 2 be recorded.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    internal class UpgradeBackendFromVersion1To2 :
        UpgradeManager.IUpgrade
    {
        int UpgradeManager.IUpgrade.TargetDatabaseVersion
        {
            get { return 2; }
        }

        bool UpgradeManager.IUpgrade.UpgradeRepositories(
            uint orgId, StorageFiles storageFiles, ShareFolder shareFolder)
        {
            if (storageFiles.GetRepositoriesInfoFile(orgId).GetFsVersion() !=
                INFO_FILE_VERSION)
                return false;

            int currentVersion = ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoriesInfoFile(orgId));

            return currentVersion == BASE_DATABASE_VERSION;
        }

        bool UpgradeManager.IUpgrade.UpgradeRepository(
            uint orgId,
            RepId repId, StorageFiles storageFiles, ShareFolder shareFolder)
        {
            if (storageFiles.GetRepositoryInfoFile(orgId, repId).GetFsVersion() !=
                INFO_FILE_VERSION)
                return false;

            int currentVersion = ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoryInfoFile(orgId, repId));

            if (currentVersion != BASE_DATABASE_VERSION)
                return false;

            // Passed to both conversions. The comments conversion uses it only when opening its
            // version 1 source file.
            bool bIsMultiInstance = storageFiles.Mode == JetMode.MultiInstance;

            // Code reviews are converted before their comments. If either conversion throws, the
            // method never reaches its true result, so no version is recorded.
            UpgradeCodeReviewFromVersion1ToVersion2.Upgrade(
                orgId,
                repId,
                bIsMultiInstance,
                storageFiles.Paths,
                shareFolder);

            UpgradeCodeReviewCommentFromVersion1ToVersion2.Upgrade(
                orgId,
                repId,
                bIsMultiInstance,
                storageFiles.Paths,
                shareFolder);

            return true;
        }

        const int BASE_DATABASE_VERSION = 1;
        const int INFO_FILE_VERSION = 1;
    }
}

/*
 * Reads and writes version numbers, free-form data and license text kept in info files, one for
 * the repositories as a whole and one per repository, within the current organization. Each call
 * resolves the organization id through the injected lookup, asks StorageFiles for the matching
 * locked file, and hands that file to InfoFileSerializer, so no file contents are kept between
 * calls. Per-repository reads go through a helper that first writes a new record if none exists.
 * Reads of the repositories-level file pass it straight to the serializer without that check.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    public class DatabaseInfo : IDatabaseInfo
    {
        /// <summary>
        /// Neither dependency is used here; the organization id is looked up again on every call.
        /// </summary>
        public DatabaseInfo(
            StorageFiles storageFiles,
            IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mGetOrganizationId = getOrganizationId;
        }

        void IDatabaseInfo.SetRepositoriesDatabaseVersion(int version)
        {
            InfoFileSerializer.UpdateVersion(
                version,
                mStorageFiles.GetRepositoriesInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId)));
        }

        void IDatabaseInfo.SetRepositoryDatabaseVersion(RepId repId, int version)
        {
            InfoFileSerializer.UpdateVersion(
                version,
                mStorageFiles.GetRepositoryInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    repId));
        }

        void IDatabaseInfo.SaveRepositoriesDatabaseInfoData(string data)
        {
            // A null payload is stored as an empty string here, whereas the per-repository save
            // passes its data on as given.
            InfoFileSerializer.UpdateData(
                data ?? string.Empty,
                mStorageFiles.GetRepositoriesInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId)));
        }

        void IDatabaseInfo.SaveRepositoryDatabaseInfoData(RepId repId, string data)
        {
            InfoFileSerializer.UpdateData(
                data,
                mStorageFiles.GetRepositoryInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    repId));
        }

        int IDatabaseInfo.GetRepositoriesDatabaseVersion()
        {
            return InfoFileSerializer.Read(
                mStorageFiles.GetRepositoriesInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId))).DbVersion;
        }

        int IDatabaseInfo.GetRepositoryDatabaseVersion(RepId repId)
        {
            // Reading a repository's version can create its info file as a side effect, through
            // GetExistingRepositoryInfoData.
            return GetExistingRepositoryInfoData(repId).DbVersion;
        }

        string IDatabaseInfo.GetRepositoriesDatabaseInfoData()
        {
            return InfoFileSerializer.Read(
                mStorageFiles.GetRepositoriesInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId))).Data;
        }

        string IDatabaseInfo.GetRepositoryDatabaseInfoData(RepId repId)
        {
            return GetExistingRepositoryInfoData(repId).Data;
        }

        string IDatabaseInfo.GetLicenseFromRepositories()
        {
            return InfoFileSerializer.Read(
                mStorageFiles.GetRepositoriesInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId))).License;
        }

        void IDatabaseInfo.SaveLicenseToRepositories(string licensedata)
        {
            InfoFileSerializer.UpdateLicense(
                licensedata,
                mStorageFiles.GetRepositoriesInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId)));
        }

        /// <summary>
        /// Returns the repository's info record, writing a fresh InfoData(2) record when the file
        /// has none yet, so a new repository yields that record rather than a read of a missing
        /// file.
        /// </summary>
        InfoData GetExistingRepositoryInfoData(RepId repId)
        {
            LockedStorageFile dbInfoFile =  mStorageFiles.GetRepositoryInfoFile(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    repId);

            // IsInfoWritten takes the file path, while Write and Read take the locked file itself.
            if (!InfoFileSerializer.IsInfoWritten(dbInfoFile.FilePath))
            {
                // Generating an empty info file when the info file does not exist
                InfoData infoData = new InfoData(2);
                // The record is written before it is returned, so later reads and updates find an
                // existing file.
                InfoFileSerializer.Write(infoData, dbInfoFile);
                return infoData;
            }

            return InfoFileSerializer.Read(dbInfoFile);
        }

        /// <summary>
        /// Both fields are set once in the constructor and never reassigned.
        /// </summary>
        IGetOrganizationId mGetOrganizationId;
        StorageFiles mStorageFiles;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

/*
 * Gets and sets a version number and an info string, both for the repositories database and for
 * each repository's database. It also reads and writes license data stored with the repositories.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IDatabaseInfo
    {
        void SetRepositoriesDatabaseVersion(int version);

        void SetRepositoryDatabaseVersion(
            RepId repId,
            int version);

        void SaveRepositoriesDatabaseInfoData(string data);

        void SaveRepositoryDatabaseInfoData(
            RepId repId,
            string data);

        int GetRepositoriesDatabaseVersion();

        int GetRepositoryDatabaseVersion(RepId repId);

        string GetRepositoriesDatabaseInfoData();

        string GetRepositoryDatabaseInfoData(RepId repId);

        string GetLicenseFromRepositories();

        void SaveLicenseToRepositories(string licensedata);
    }
}

/*
 * Creates the repositories data, creates or registers repositories, renames and removes them,
 * resets their date, and adds an existing database under a repository name. CreateRepository takes
 * an owner SEID and returns the new RepositoryInfo, while RegisterNewRepository receives a
 * RepositoryInfo that already exists.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IRepositoryStore
    {
        bool CreateRepositoriesData();

        RepositoryInfo CreateRepository(
            string repositoryName,
            Module module,
            RepId parentRepId,
            SEID owner);

        void RegisterNewRepository(
            RepositoryInfo repInfo,
            Module module,
            RepId parentRepId);

        void RenameRepository(
            RepId repId,
            string newName);

        void AddRepositoryFromDb(
            string repositoryDbName,
            string repositoryName);

        void RemoveRepository(RepId repId);

        void ResetRepositoryDate(
            RepId repId,
            System.DateTime timestamp);

        bool RepositoriesDatabaseExists();
    }
}

/*
 * Starts a storage backend migration or tests its connection from a view model, and reports
 * migration progress.
 */
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Storage
{
    public interface IBackendMigrator
    {
        void Start(ChangeStorageViewModel model);
        void TestConnection(ChangeStorageViewModel model);
        BackendMigrationProgressModel GetProgress();
    }
}

/*
 * Static entry points that forward to one shared BackendMigration, so every caller sees the same
 * progress state.
 */
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Storage
{
    public static class BackendMigrator
    {
        public static BackendMigrationProgressModel GetProgress()
        {
            return Instance.GetProgress();
        }

        public static void Start(ChangeStorageViewModel model)
        {
            Instance.Start(model);
        }

        public static void TestConnection(ChangeStorageViewModel model)
        {
            Instance.TestConnection(model);
        }

        /// <summary>
        /// Public, and also taken directly by StorageController.
        /// </summary>
        public static BackendMigration Instance = new BackendMigration();
    }
}

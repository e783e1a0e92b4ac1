/*
 * MVC actions for the storage pages. Index reads the configured backend from the database and Jet
 * configuration files and shows the matching editor view. Each Save action validates the form,
 * writes the configuration file and redirects to Index, or shows the form again with the error.
 * Change shows and handles the form for switching backend, building the connection string through
 * BackendConnectionString and saving through StorageConfiguration. The progress actions read the
 * shared migration state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Models;
using WebAdmin.Configuration.Controllers.Storage;

namespace WebAdmin.Configuration.Controllers
{
    [Authorize]
    [Area("Configuration")]
    public class StorageController
        : Controller
    {
        /// <summary>
        /// Set to the shared BackendMigrator instance, so all requests see one migration.
        /// </summary>
        private IBackendMigrator mBackendMigrator;

        /// <summary>
        /// View names shared by Index and by the Save actions that show a form again.
        /// </summary>
        private const string JET_VIEW = "Jet";
        private const string SQL_VIEW = "Sql";
        private const string SQL_SERVER_VIEW = "SqlServer";
        private const string MYSQL_VIEW = "MySql";

        public StorageController()
        {
            mBackendMigrator = BackendMigrator.Instance;
        }

        public IActionResult Index()
        {
            Backend backend = StorageConfiguration.GetBackend(
                ConfigurationFiles.GetDbConfFilePath(),
                ConfigurationFiles.GetJetConfFilePath());

            // Backends without a view of their own, such as SQLite, PostgreSQL or Firebird, fall
            // through to the generic Sql view.
            switch (backend)
            {
                case Backend.Jet:
                    return View(JET_VIEW, StorageConfiguration.Jet.Load(ConfigurationFiles.GetJetConfFilePath()));

                case Backend.SQLServer:
                    return View(SQL_SERVER_VIEW, StorageConfiguration.SqlServer.Load(ConfigurationFiles.GetDbConfFilePath()));

                case Backend.MySQL:
                    return View(MYSQL_VIEW, StorageConfiguration.MySql.Load(ConfigurationFiles.GetDbConfFilePath()));

				default:
					return View(SQL_VIEW, StorageConfiguration.Sql.Load(ConfigurationFiles.GetDbConfFilePath()));
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveJet(JetConfigurationModel model)
        {
            // The Jet save has no try block, so an exception from Save reaches the caller instead
            // of becoming a form error.
            if (!ModelState.IsValid)
                return View(JET_VIEW, model);

            StorageConfiguration.Jet.Save(
                model,
                ConfigurationFiles.GetJetConfFilePath());

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveSql(SqlConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return View(SQL_VIEW, model);

            // An exception from saving is shown on the form as a model-wide error instead of
            // failing the request.
            try
            {
                StorageConfiguration.Sql.Save(
                    model,
                    ConfigurationFiles.GetDbConfFilePath());
            }
            catch (System.Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View(SQL_VIEW, model);
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveSqlServer(SqlServerConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return View(SQL_SERVER_VIEW, model);

            try
            {
                StorageConfiguration.SqlServer.Save(
                    model,
                    ConfigurationFiles.GetDbConfFilePath());
            }
            catch (System.Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View(SQL_SERVER_VIEW, model);
            }

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveMySql(MySqlConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return View(MYSQL_VIEW, model);

            try
            {
                StorageConfiguration.MySql.Save(
                    model,
                    ConfigurationFiles.GetDbConfFilePath());
            }
            catch (System.Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View(MYSQL_VIEW, model);
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// Jet storage cannot be changed here, so the form is skipped. Other backends get a form
        /// prefilled with the current backend, sample connection values and migration turned on.
        /// </summary>
        public IActionResult Change()
        {
            Backend backend = StorageConfiguration.GetBackend(
                ConfigurationFiles.GetDbConfFilePath(),
                ConfigurationFiles.GetJetConfFilePath());

            if (backend == Backend.Jet)
                return RedirectToAction("Index");

            ChangeStorageViewModel model = new ChangeStorageViewModel()
            {
                Backend = backend,
                Server = "localhost",
                User = "admin",
                Password = "sEcr@t!",
                MigrateRepositories = true,
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Change(ChangeStorageViewModel model)
        {
            // The backend is read again because a post can arrive without the GET check. For Jet,
            // the error is added before the validity check, so the form is returned.
            Backend backend = StorageConfiguration.GetBackend(
            ConfigurationFiles.GetDbConfFilePath(),
            ConfigurationFiles.GetJetConfFilePath());

            if (backend == Backend.Jet)
            {
                ModelState.AddModelError("",
                    "Migrating from Jet to a SQL-based storage is not currently supported");
            }

            if (!ModelState.IsValid)
                return View("Change", model);

            // Server backends need either a connection string or all of server, user and password.
            if (!BackendConnectionString.HasValidConnectionString(model))
            {
                ModelState.AddModelError(string.Empty,
                    "Please provide [server, user and password] or a valid [connection string]");

                return View("Change", model);
            }

            // Replaces the field with the final string: the typed one, one built from server, user
            // and password, or the fixed template for file-based backends.
            model.ConnectionString = BackendConnectionString.GetConnectionString(model);

            try
            {
                if (model.MigrateRepositories)
                    return RedirectToAction("Index", "Storage");

                // Receives both configuration file paths. Any exception is shown on the Change
                // form.
                StorageConfiguration.SaveConfiguration(
                    model,
                    ConfigurationFiles.GetJetConfFilePath(),
                    ConfigurationFiles.GetDbConfFilePath());

                return RedirectToAction("Index", "Storage");
            }
            catch (System.Exception ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return View("Change", model);
            }
        }

        /// <summary>
        /// Returns the live progress object, which is null until a migration has been started.
        /// </summary>
        public IActionResult MigrationProgress()
        {
            BackendMigrationProgressModel model = mBackendMigrator.GetProgress();
            return View(model);
        }

        [HttpPost]
        public IActionResult QueryMigrationProgress()
        {
            BackendMigrationProgressModel model = mBackendMigrator.GetProgress();
            return Json(model);
        }

        /// <summary>
        /// TestConnection runs first, so a failing test throws before Start resets the progress.
        /// </summary>
        private void StartMigration(ChangeStorageViewModel model)
        {
            mBackendMigrator.TestConnection(model);
            mBackendMigrator.Start(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult GenerateConnectionString(ChangeStorageViewModel model)
        {
            return Json(new GenerateConnectionStringResult(
                BackendConnectionString.BuildUserDefinedConnectionString(model)));
        }
    }
}

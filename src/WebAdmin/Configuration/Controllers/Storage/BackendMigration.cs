/*
 * Runs a timed walk through fixed counts of repositories, tables and rows on a background thread,
 * and reports each step through one progress model guarded by a lock. Start resets the progress
 * and launches DoMigrate, which updates the counters after every row while GetProgress is polled.
 */
using System;
using System.Threading;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Storage
{
    public class BackendMigration : IBackendMigrator
    {
        /// <summary>
        /// The model argument is not read. Progress is replaced before the thread starts, so a poll
        /// right after Start sees a fresh, unfinished object. Before the first Start, GetProgress
        /// returns null.
        /// </summary>
        public void Start(ChangeStorageViewModel model)
        {
            lock (mLock)
            {
                mProgress = new BackendMigrationProgressModel();
            }

            ThreadStart migrateThreadStart = new ThreadStart(DoMigrate);

            Thread thread = new Thread(migrateThreadStart);
            thread.Start();
        }

        /// <summary>
        /// Throws when the connection string contains the text "fail"; a null or empty string
        /// passes.
        /// </summary>
        public void TestConnection(ChangeStorageViewModel model)
        {
            if (!string.IsNullOrEmpty(model.ConnectionString) &&
                model.ConnectionString.Contains("fail"))
            {
                throw new System.Exception("Connection string was not successfully executed. Remove the work 'fail' from the connection string to get a success connection.");
            }
        }

        public BackendMigrationProgressModel GetProgress()
        {
            lock (mLock)
            {
                return mProgress;
            }
        }

        /// <summary>
        /// Steps through 3 repositories by 3 tables by 2000 rows: 18000 updates, each after a 1 ms
        /// sleep, with a 500 ms pause after each repository. The finally block marks the run
        /// finished whether it completes or throws, and an exception also leaves its message in
        /// Error.
        /// </summary>
        private void DoMigrate()
        {
            try
            {
                int totalDatabases = 3;
                int totalTables = 3;
                int totalRows = 2000;

                for (int currentDatabase = 0; currentDatabase < totalDatabases; currentDatabase++)
                {
                    for (int currentTable = 0; currentTable < totalTables; currentTable++)
                    {
                        for (int currentRow = 0; currentRow < totalRows; currentRow++)
                        {
                            Thread.Sleep(1);
                            UpdateProgress(currentDatabase, totalDatabases,
                                currentTable, totalTables,
                                currentRow, totalRows);
                        }
                    }

                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                lock (mLock)
                {
                    mProgress.IsFinished = true;
                    mProgress.Error = ex.Message;
                }
            }
            finally
            {
                lock (mLock)
                {
                    mProgress.IsFinished = true;
                }
            }
        }

        /// <summary>
        /// Indexes are zero-based, so the last update reports repository 2 of 3 named rep_2, table
        /// 2 of 3 named "Table 2", and row 1999 of 2000.
        /// </summary>
        private void UpdateProgress(
            int currentDatabase, int totalDatabases,
            int currentTable, int totalTables,
            int currentRow, int totalRows)
        {
            lock (mLock)
            {
                mProgress.Status = "Migrating database";

                mProgress.CurrentRepositoryIndex = currentDatabase;
                mProgress.TotalRepositories = totalDatabases;
                mProgress.CurrentRepositoryName = "rep_" + currentDatabase;

                mProgress.CurrentTableIndex = currentTable;
                mProgress.TotalTables = totalTables;
                mProgress.CurrentTableName = "Table " + currentTable;

                mProgress.CurrentRowIndex = currentRow;
                mProgress.TotalRows = totalRows;
            }
        }

        BackendMigrationProgressModel mProgress;

        object mLock = new object();
    }
}

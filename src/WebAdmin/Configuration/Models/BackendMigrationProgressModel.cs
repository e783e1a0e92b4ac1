/*
 * Reports the state of a storage backend migration at three nested levels: repositories, the
 * tables within the current repository, and the rows within the current table. Each level's
 * Current/Total pair becomes a fraction that counts finished items. The percent properties fold
 * the inner fractions into the outer ones, so the repository bar advances within a repository, not
 * only between them. IsFinished and Error together give the run's state.
 */
using System;

namespace WebAdmin.Configuration.Models
{
    public class BackendMigrationProgressModel
    {
        public string Status { get; set; }

        public string CurrentRepositoryName { get; set; }

        public int CurrentRepositoryIndex { get; set; }

        public int TotalRepositories { get; set; }

        public string CurrentTableName { get; set; }

        public int CurrentTableIndex { get; set; }

        public int TotalTables { get; set; }

        public int CurrentRowIndex { get; set; }

        public int TotalRows { get; set; }

        public string Error { get; set; }

        public bool IsFinished { get; set; }

        /// <summary>
        /// Worked example: 4 repositories at index 1, 10 tables at index 5, 200 rows at index 100.
        /// Rows give 0.5. Tables give 0.5 + 0.1 * 0.5 = 0.55, so 55%. Repositories give 0.25 + 0.25
        /// * 0.55 = 0.3875, which rounds to 39%.
        /// </summary>
        public int RepositoryOverallProgressPercent
        {
            get {
                return ToPercentProgress(
                    GetRepositoryProgress() +
                    (GetRepositoryStep() * GetTableOverallProgress()));
            }
        }

        public int TableOverallProgressPercent
        {
            get {
                return ToPercentProgress(
                    GetTableProgress() +
                    GetTableStep() * GetRowProgress());
            }
        }

        public int RowOverallProgressPercent
        {
            get {
                return ToPercentProgress(GetRowProgress());
            }
        }

        double GetRepositoryOverallProgress()
        {
            return
                GetRepositoryProgress() +
                    (GetRepositoryStep() * GetTableOverallProgress());
        }

        double GetTableOverallProgress()
        {
            return
                GetTableProgress() +
                    GetTableStep() * GetRowProgress();
        }

        public bool IsRunning()
        {
            return !IsFinished;
        }

        public bool IsFinishedOk()
        {
            // A finished run counts as successful only if Error is null or empty; HasErrors does
            // not look at IsFinished.
            return IsFinished && String.IsNullOrEmpty(Error);
        }

        public bool HasErrors()
        {
            return !String.IsNullOrEmpty(Error);
        }

        double GetRepositoryProgress()
        {
            // A zero total yields 0 instead of dividing by zero, so the model reports 0% before
            // the totals are known.
            if (TotalRepositories == 0)
                return 0;

            return ((double)CurrentRepositoryIndex) / TotalRepositories;
        }

        double GetTableProgress()
        {
            if (TotalTables == 0)
                return 0;

            return ((double)CurrentTableIndex) / TotalTables;
        }

        double GetRowProgress()
        {
            if (TotalRows == 0)
                return 0;

            return ((double)CurrentRowIndex) / TotalRows;
        }

        double GetRepositoryStep()
        {
            if (TotalRepositories == 0)
                return 0;

            return ((double)1) / TotalRepositories;
        }

        double GetTableStep()
        {
            if (TotalTables == 0)
                return 0;

            return ((double)1) / TotalTables;
        }

        /// <summary>
        /// Math.Round with no mode rounds halves to even, so 0.125 becomes 12 and 0.135 becomes 14.
        /// </summary>
        static int ToPercentProgress(double value)
        {
            return (int)(Math.Round(value * 100));
        }
    }
}

/*
 * Carries a merge bot's recent activity. One list holds per-day merge counts for a graph; the
 * other holds individual merges with their branch name and report entries. Fields are readonly,
 * but the lists themselves can still be changed.
 */
using System;

using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    public class MergeActivity
    {
        /// <summary>
        /// Ordered oldest day first when filled by MergeActivityRetriever.
        /// </summary>
        public readonly List<Day> LastDays;
        public readonly List<Merge> Merges;

        public MergeActivity(
            List<Day> lastDays,
            List<Merge> merges)
        {
            LastDays = lastDays;
            Merges = merges;
        }

        public class Day
        {
            public readonly DateTime Date;
            public readonly int Merges;

            public Day(
                DateTime date,
                int merges)
            {
                Date = date;
                Merges = merges;
            }
        }

        public class Merge
        {
            public readonly DateTime Timestamp;
            public readonly string BranchName;
            /// <summary>
            /// Report entries exactly as stored; MergeReportModelBuilder turns these into display
            /// fields.
            /// </summary>
            public readonly List<MergeReport.Entry> Properties;

            public Merge(
                DateTime timestamp,
                string branchName,
                List<MergeReport.Entry> properties)
            {
                Timestamp = timestamp;
                BranchName = branchName;
                Properties = properties;
            }
        }
    }
}

/*
 * Builds a MergeActivity from the stored per-day merge report files of one merge bot. The graph
 * part counts the reports in each of the last daysAgoForGraph days. The merge list loads the
 * reports of today and the previous daysAgoForMerges days, then resolves each report's branch name
 * through the branch query. Each day's file is loaded separately by each part.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Controllers.ConfigUI;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    internal static class MergeActivityRetriever
    {
        internal static MergeActivity GetMergeActivity(
            string mergeBotName,
            DateTime now,
            int daysAgoForGraph,
            int daysAgoForMerges,
            IBranchesQuery branchesQuery,
            SEID seid)
        {
            List<MergeActivity.Day> lastDays = new List<MergeActivity.Day>();

            // Walks from the oldest day to today, so the list runs chronologically. With
            // daysAgoForGraph = 7 the dates are now-6 through now, truncated to midnight: 7
            // entries.
            for (int i = daysAgoForGraph - 1; i >= 0; i--)
            {
                MergeActivity.Day day = GetActivityOfDay(mergeBotName, now.AddDays(-i).Date);
                lastDays.Add(day);
            }

            List<MergeActivity.Merge> merges = new List<MergeActivity.Merge>();
            // The bound is inclusive, so daysAgoForMerges = 2 reads 3 days: today, yesterday and
            // the day before. The days are added newest first, and the dates keep now's time of
            // day.
            for (int i = 0; i <= daysAgoForMerges; i++)
            {
                merges.AddRange(GetMergeReportsOfDay(mergeBotName, now.AddDays(-i), branchesQuery, seid));
            }

            return new MergeActivity(lastDays, merges);
        }

        static MergeActivity.Day GetActivityOfDay(string mergeBotName, DateTime date)
        {
            string file = MergeReportsStorage.GetFilePath(
                mergeBotName, date);

            List<MergeReport> reports = MergeReportsStorage.Load(file);
            // Counts every stored report, including those whose branch the merge list skips, so a
            // day's count can exceed its listed merges.
            int merges = reports.Count;

            return new MergeActivity.Day(date, merges);
        }

        static List<MergeActivity.Merge> GetMergeReportsOfDay(
            string mergeBotName,
            DateTime date,
            IBranchesQuery branchesQuery,
            SEID seid)
        {
            List<MergeActivity.Merge> result = new List<MergeActivity.Merge>();
            
            string file = MergeReportsStorage.GetFilePath(
                mergeBotName, date);

            List<MergeReport> reports = MergeReportsStorage.Load(file);
            foreach (MergeReport report in reports)
            {
                BranchModel branch = branchesQuery.GetBranch(
                    RepIdParser.FromString(report.RepositoryId), report.BranchId, seid);
                if (branch == null)
                    continue;

                MergeActivity.Merge merge = new MergeActivity.Merge(
                    report.Timestamp,
                    branch.Name,
                    report.Properties);

                result.Add(merge);
            }

            // Reverses the order of the reports in the file, so within a day the last stored
            // report comes first.
            result.Reverse();
            return result;
        }
    }
}

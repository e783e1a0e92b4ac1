using System.Collections.Generic;
using System.Globalization;

using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    public static partial class MergeReportModelBuilder
    {
        /// <summary>
        /// A graph of one week names its days ("Mon"); a longer one shows the date ("Mar 4"), since
        /// week day names would repeat.
        /// </summary>
        static string GetWeekDayName(MergeActivity.Day day, int dayCount)
        {
            if (dayCount <= DAYS_IN_WEEK)
                return day.Date.ToString("ddd", CultureInfo.InvariantCulture);

            return day.Date.ToString("MMM d", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The merge's report entries ordered by type, each turned into a field.
        /// </summary>
        static List<MergeReportField> BuildReportLineFields(MergeActivity.Merge merge)
        {
            List<MergeReport.Entry> entries = new List<MergeReport.Entry>(merge.Properties);
            entries.Sort(new MergeReportEntryByTypeComparer(merge.Properties));

            List<MergeReportField> result = new List<MergeReportField>(entries.Count);
            foreach (MergeReport.Entry entry in entries)
                result.Add(BuildMergeReportField(entry));

            return result;
        }

        const int DAYS_IN_WEEK = 7;
    }
}

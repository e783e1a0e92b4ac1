using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// The merges-per-day graph and the list of merges of a mergebot.
    /// </summary>
    public class DailyMergeReportModel
    {
        public DailyMergeReportGraphModel GraphModel { get; set; }
        public List<MergeReportLineModel> ReportLines { get; set; }
    }
}

using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// Day labels and merge counts of the graph, one position per day, oldest first.
    /// </summary>
    public class DailyMergeReportGraphModel
    {
        public List<string> WeekDays { get; set; }
        public List<int> Merges { get; set; }
    }
}

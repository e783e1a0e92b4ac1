using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// One merge of the daily report, with its fields in display order.
    /// </summary>
    public class MergeReportLineModel
    {
        public List<MergeReportField> Fields { get; set; }
        public MergeReportLineStatus Status { get; set; }
    }
}

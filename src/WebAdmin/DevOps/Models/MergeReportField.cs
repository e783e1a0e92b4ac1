namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// One entry of a merge report line: the shortened text shown, the full text as a tooltip and
    /// an optional link.
    /// </summary>
    public class MergeReportField
    {
        public string DisplayText { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
        public MergeReportFieldSeverity Severity { get; set; }
    }
}

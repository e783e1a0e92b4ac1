/*
 * Severity of a merge report field: none, success or danger.
 */
namespace WebAdmin.DevOps.Models
{
    public enum MergeReportFieldSeverity
    {
        None,
        Success,
        Danger
    }
}

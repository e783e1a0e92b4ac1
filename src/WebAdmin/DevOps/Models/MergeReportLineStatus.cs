/*
 * Status of a merge report line: Ok or Failed.
 */
namespace WebAdmin.DevOps.Models
{
    public enum MergeReportLineStatus
    {
        Ok,
        Failed
    }
}

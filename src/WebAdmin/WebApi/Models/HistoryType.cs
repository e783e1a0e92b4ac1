/*
 * Kind of change that a history entry records.
 */
namespace WebAdmin.WebApi.Models
{
    public enum HistoryType
    {
        Added,
        Changed,
        Moved,
        Deleted
    }
}

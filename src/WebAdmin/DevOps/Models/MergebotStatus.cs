/*
 * Tracks whether a mergebot is running or stopped.
 */
namespace WebAdmin.DevOps.Models
{
    public enum MergebotStatus
    {
        Running,
        Stopped
    }
}

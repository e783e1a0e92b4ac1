/*
 * Plug states, covering both connection state and run state, in four values.
 */
namespace WebAdmin.DevOps.Models
{
    public enum PlugStatus
    {
        Connected,
        NotConnected,
        Running,
        Stopped
    }
}

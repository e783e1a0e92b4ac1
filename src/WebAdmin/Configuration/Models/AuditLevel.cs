/*
 * Five audit levels, Level0 through Level4, numbered zero to four.
 */
namespace WebAdmin.Configuration.Models
{
    public enum AuditLevel
    {
        Level0,
        Level1,
        Level2,
        Level3,
        Level4
    }
}

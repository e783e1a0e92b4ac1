/*
 * Lists eight database backends, with Jet first as zero.
 */
namespace WebAdmin.Configuration.Models
{
    public enum Backend
    {
        Jet,
        SQLite,
        Firebird,
        SQLServerCE,
        SQLServer,
        PostgreSQL,
        MySQL,
        Oracle
    }
}

// Stands in for Novell.Directory.Ldap.LdapConstraints and LdapSearchConstraints (Novell LDAP client
// API, not served by any registry). Only the members the LDAP provider sets.
namespace Novell.Directory.Ldap
{
    /// <summary>
    /// Options of one operation: TimeLimit is in milliseconds, 0 for none.
    /// </summary>
    public class LdapConstraints
    {
        public int TimeLimit { get; set; }
    }

    /// <summary>
    /// Search options. MaxResults is the size limit the server is asked for (0 for none; 1000 by
    /// default, as in the Novell API). BatchSize is kept for the callers: results are read whole.
    /// </summary>
    public class LdapSearchConstraints : LdapConstraints
    {
        public int MaxResults { get; set; } = 1000;

        public int BatchSize { get; set; } = 1;
    }
}

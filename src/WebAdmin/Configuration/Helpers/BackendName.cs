/*
 * Maps a Backend value to a display name. Two values get fixed spelled-out names, and every other
 * value falls back to its enum member name from ToString.
 */
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Helpers
{
    public static class BackendName
    {
        public static string GetReadableBackendName(Backend backend)
        {
            switch (backend)
            {
                case Backend.SQLServerCE:
                    return "SQL Server Compact Edition";
                case Backend.SQLServer:
                    return "SQL Server";
                default:
                    return backend.ToString();
            }
        }
    }
}

/*
 * Reports whether DevOps is enabled, reading the flag from the server configuration.
 */
using Codice.CM.Server;

namespace WebAdmin.DevOps.Controllers
{
    public static class DevopsConfiguration
    {
        public static bool IsDevOpsEnabled()
        {
            return ServerConf.Get().EnableDevOps();
        }
    }
}

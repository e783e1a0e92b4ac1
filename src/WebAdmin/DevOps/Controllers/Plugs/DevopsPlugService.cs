/*
 * Returns the server's plug service, fetched from ServiceGarage on each call.
 */
using Codice.CM.Server;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    internal class DevopsPlugService
    {
        internal static IDevopsPlugService Get()
        {
            return ServiceGarage.Get().GetDevopsPlugService();
        }
    }
}

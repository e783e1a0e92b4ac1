/*
 * Starts and stops a named plug through the service that DevopsPlugService.Get returns, and reads
 * its dashboard model through DashboardModelBuilder. All three members are static.
 */
using Newtonsoft.Json;

using WebAdmin.DevOps.Controllers.ConfigUI;
using WebAdmin.DevOps.Controllers.Plugs;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    class Plug
    {
        internal static void Start(string plugName)
        {
            DevopsPlugService.Get().StartPlug(plugName);
        }

        internal static void Stop(string plugName)
        {
            DevopsPlugService.Get().StopPlug(plugName);
        }

        internal static PlugModel GetModel(string plugName)
        {
            return DashboardModelBuilder.ReadPlugModel(plugName);
        }
    }
}

/*
 * Loads the stored configs whose Plug equals the given type name and takes one snapshot of running
 * plug names from the plug service. For each config whose name is in that snapshot it calls
 * Plug.Stop and then Plug.Start, finishing one plug before moving to the next. Because the
 * snapshot is taken once, a plug that changes state during the loop is judged by its earlier
 * state.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Devops;

using WebAdmin.DevOps.Controllers.Dashboard;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    /// <summary>
    /// Restarts the running configurations of a type; stopped ones stay stopped.
    /// </summary>
    internal static class RestartRunningPlugs
    {
        internal static void Restart(string plugTypeName)
        {
            string devopsStoragePath = DevopsStoragePath.Get();

            IEnumerable<PlugConfig> allPlugs = PlugConfigStorage.LoadAllPlugs(
                    devopsStoragePath)
                .Where(m => m.Plug == plugTypeName);

            List<string> runningPlugs = DevopsPlugService.Get().GetRunningPlugs();

            foreach (PlugConfig plug in allPlugs)
            {
                if (runningPlugs.Contains(plug.Name))
                {
                    Plug.Stop(plug.Name);
                    Plug.Start(plug.Name);
                }
            }
        }
    }
}

/*
 * Restarts mergebots of one type. It matches the stored configs of that type against the names the
 * mergebot service reports as running, and stops and then starts each match.
 */
using Codice.CM.Server.Devops;
using System.Linq;
using WebAdmin.DevOps.Controllers.Dashboard;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class RestartRunningMergebots
    {
        internal static void Restart(string mergebotTypeName)
        {
            string devopsStoregePath = DevopsStoragePath.Get();

            var configuredMergebots = MergebotConfigStorage.LoadAllMergebots(devopsStoregePath)
                .Where(m => m.Type == mergebotTypeName);

            var runningMergebots = DevopsMergebotService.Get().GetRunningMergebots();

            foreach(var mergebot in configuredMergebots)
            {
                // Only the running bots of this type are restarted.
                if (runningMergebots.Contains(mergebot.Name))
                {
                    // Stop and Start are called by bot name, one bot at a time, in stored config
                    // order.
                    Mergebot.Stop(mergebot.Name);
                    Mergebot.Start(mergebot.Name);
                }
            }
        }
    }
}

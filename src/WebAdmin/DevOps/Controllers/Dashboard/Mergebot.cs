/*
 * Starts and stops a named merge bot through the service that DevopsMergebotService.Get returns,
 * and reads its dashboard model through DashboardModelBuilder.
 */
using Newtonsoft.Json;

using WebAdmin.DevOps.Controllers.ConfigUI;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Dashboard
{
    internal static class Mergebot
    {
        internal static void Stop(string mergebotName)
        {
            DevopsMergebotService.Get().StopMergebot(mergebotName);
        }

        internal static void Start(string mergebotName)
        {
            DevopsMergebotService.Get().StartMergebot(mergebotName);
        }

        internal static MergebotModel GetModel(string mergebotName)
        {
            return DashboardModelBuilder.ReadMergebotModel(mergebotName);
        }
    }
}

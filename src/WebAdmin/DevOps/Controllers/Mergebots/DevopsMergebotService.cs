/*
 * Looks up the mergebot service from ServiceGarage; several callers treat a null result as the
 * service being unavailable.
 */
using Codice.CM.Server;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal class DevopsMergebotService
    {
        internal static IDevopsMergebotService Get()
        {
            return ServiceGarage.Get().GetDevopsMergebotService();
        }
    }
}

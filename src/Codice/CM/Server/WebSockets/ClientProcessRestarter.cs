/*
 * Forwards "is it still running" checks to optional devops services. Each method silently does
 * nothing until its service has been set. The fields are volatile so that a service set on one
 * thread is seen by the threads making the checks.
 */
using System.Collections.Generic;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    internal class ClientProcessRestarter
    {
        internal void SetDevopsMergebotService(IDevopsMergebotService devopsMergebotService)
        {
            mDevopsMergebotService = devopsMergebotService;
        }

        internal void SetDevopsPlugService(IDevopsPlugService devopsPlugService)
        {
            mDevopsPlugService = devopsPlugService;
        }

        internal void TryEnsurePlugIsStillRunning(string plugName)
        {
            if (mDevopsPlugService == null)
                return;

            mDevopsPlugService.EnsurePlugIsStillRunnig(plugName);
        }

        /// <summary>
        /// Issues one check per trigger in list order, so a name appearing in several triggers is
        /// checked once for each.
        /// </summary>
        internal void TryEnsureClientsAreStillRunning(List<ClientsRegistry.Trigger> clients)
        {
            if (mDevopsMergebotService == null)
                return;

            foreach (ClientsRegistry.Trigger trigger in clients)
                mDevopsMergebotService.EnsureMergebotIsStillRunning(trigger.Name);
        }

        internal void TryEnsureClientIsStillRunning(string clientName)
        {
            if (mDevopsMergebotService == null)
                return;

            mDevopsMergebotService.EnsureMergebotIsStillRunning(clientName);
        }

        volatile IDevopsMergebotService mDevopsMergebotService;
        volatile IDevopsPlugService mDevopsPlugService;
    }
}

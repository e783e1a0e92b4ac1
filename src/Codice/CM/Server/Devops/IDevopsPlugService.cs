/*
 * Starts, stops and checks plugs by name, and lists those currently running.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public interface IDevopsPlugService
    {
        void StartPlug(string plugName);
        void StopPlug(string plugName);
        void EnsurePlugIsStillRunnig(string plugName);
        List<string> GetRunningPlugs();
    }
}

/*
 * Starts, stops and checks mergebots by name, and lists those currently running.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public interface IDevopsMergebotService
    {
        void StartMergebot(string name);
        void StopMergebot(string name);
        void EnsureMergebotIsStillRunning(string name);
        List<string> GetRunningMergebots();
    }
}

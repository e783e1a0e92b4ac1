/*
 * Initializes the system, optionally on a separate thread, with a stop callback and a watchdog
 * channel; CleanUp tears it down.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server
{
    public interface ISystemRunner
    {
        void Init(
            bool bInitInSeparateThread,
            Action stopMainLoop,
            ProcessChannel watchdogChannel);

        void CleanUp();
    }
}

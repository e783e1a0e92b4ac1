/*
 * Blocks until no running call is a write method as judged by WriteMethod.Is. It polls every 50 ms
 * with no timeout. Any write call, including one that started during the wait, keeps it waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PlasticPipe.Server;

namespace Codice.CM.Server
{
    internal static class WaitForWriteMethodsToEnd
    {
        internal static void Wait(Func<List<PlasticMethodCall>> getRunningActiveCalls)
        {
            while (true)
            {
                List<PlasticMethodCall> runningCalls = getRunningActiveCalls();

                // A null list counts as nothing running.
                if (runningCalls == null || runningCalls.Count == 0)
                    return;

                if (!ContainsWriteMethods(runningCalls))
                    return;

                Thread.Sleep(50);
            }
        }

        static bool ContainsWriteMethods(List<PlasticMethodCall> calls)
        {
            foreach (PlasticMethodCall call in calls)
            {
                if (WriteMethod.Is(call.Name))
                    return true;
            }

            return false;
        }
    }
}

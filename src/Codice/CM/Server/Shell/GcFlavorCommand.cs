/*
 * Reports whether the process uses the server or workstation garbage collector and what its
 * current latency mode is, as three printed lines, always ending with status 0.
 */
using System;
using System.Runtime;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class GcFlavorCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print("GC FLAVOUR");
                // The server/workstation choice is fixed when the process starts, while the
                // latency mode can change at runtime.
                printer.Print("GC Mode: " + (GCSettings.IsServerGC ? "Server" : "Workstation"));
                printer.Print("Latency mode: " + GCSettings.LatencyMode.ToString());
            }
            finally
            {
                printer.WriteCommandResult(STATUS_OK);
            }
        }

        const int STATUS_OK = 0;
    }
}

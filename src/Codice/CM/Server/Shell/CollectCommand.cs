/*
 * Forces a garbage collection and waits for pending finalizers, then prints the managed heap size
 * in megabytes; status 0 is written even if a step throws.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class CollectCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print(GARBAGE_COLLECT);

                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Dividing by a float keeps the fraction: 1610612736 bytes prints as 1,536.00 Mb
                // in cultures that group with commas.
                printer.Print(MB_FORMAT,
                    GC.GetTotalMemory(false) / BYTES_TO_MB);
            }
            finally
            {
                printer.WriteCommandResult(STATUS_OK);
            }
        }

        const int STATUS_OK = 0;

        const string GARBAGE_COLLECT = "Garbage collecting... ";
        const string MB_FORMAT = "{0:0,0.00} Mb";

        const float BYTES_TO_MB = 1024f * 1024f;
    }
}

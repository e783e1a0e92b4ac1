/*
 * Runs a forced, blocking, compacting collection of every generation with large object heap
 * compaction enabled, then prints the remaining heap size in megabytes with status 0.
 */
using System;
using System.Runtime;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class GcCompactCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print(COMPACTING_GC);

                // CompactOnce applies only to the next full blocking collection, after which the
                // runtime resets the mode, so it is set right before the Collect call.
                GCSettings.LargeObjectHeapCompactionMode =
                    GCLargeObjectHeapCompactionMode.CompactOnce;

                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);

                printer.Print(MB_FORMAT,
                    GC.GetTotalMemory(false) / BYTES_TO_MB);
            }
            finally
            {
                printer.WriteCommandResult(STATUS_OK);
            }
        }

        const int STATUS_OK = 0;

        const string COMPACTING_GC = "Compacting GC memory... ";
        const string MB_FORMAT = "{0:0,0.00} Mb";

        const float BYTES_TO_MB = 1024f * 1024f;
    }
}

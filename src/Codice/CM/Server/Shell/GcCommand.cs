/*
 * Prints the managed heap size in megabytes after a full collection. Passing true to
 * GetTotalMemory makes the runtime collect before measuring, and that is the only collection this
 * command triggers.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class GcCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print(GARBAGE_COLLECT);
                printer.Print(MB_FORMAT,
                    GC.GetTotalMemory(true) / BYTES_TO_MB);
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

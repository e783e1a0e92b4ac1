/*
 * Prints garbage collection usage by handing this command's printer to ServerStatsPrinter, so its
 * output goes back under the same command id; it always ends with status 0.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class GcInfoCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                ServerStatsPrinter stats = new ServerStatsPrinter(printer);
                stats.PrintGCUsage();
            }
            finally
            {
                printer.WriteCommandResult(STATUS_OK);
            }
        }

        const int STATUS_OK = 0;
    }
}

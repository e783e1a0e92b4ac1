/*
 * Handles procinfo by having ServerStatsPrinter write process information through a
 * ProcessChannelPrinter tied to this request. The reply closes with result 0 even if printing
 * throws.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ProcInfoCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                ServerStatsPrinter stats = new ServerStatsPrinter(printer);
                stats.PrintProcessInfo();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }

        }
    }
}

/*
 * Handles showcaches by having ServerStatsPrinter write cache information as acknowledgement lines
 * for this request. The reply is always closed with result 0 from the finally block.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ShowCachesCommand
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
                stats.PrintCaches();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

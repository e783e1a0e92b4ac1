/*
 * Handles stats by letting ServerStatsPrinter write user statistics through a
 * ProcessChannelPrinter. Each printed line becomes an acknowledgement for this request, followed
 * by result 0 from the finally block.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class NetworkStatsCommand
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
                stats.PrintUserStats();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

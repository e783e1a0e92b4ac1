/*
 * Serves two connection-listing commands, conns and conns-noheader, which differ only in whether
 * ServerStatsPrinter prints a header before the rows. Both send the output as acknowledgement
 * lines tied to the request. Both close the reply with result 0 in a finally block, so the client
 * gets a result line even if printing throws.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ShowConnectionsCommand
    {
        internal static void Print(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                ServerStatsPrinter stats = new ServerStatsPrinter(printer);
                stats.PrintConnections();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        /// <summary>
        /// Same flow as Print; only the call to PrintConnectionsNoHeader differs.
        /// </summary>
        internal static void PrintNoHeader(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                ServerStatsPrinter stats = new ServerStatsPrinter(printer);
                stats.PrintConnectionsNoHeader();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

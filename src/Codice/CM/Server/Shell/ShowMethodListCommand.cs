/*
 * Serves showmethodlist and showmethodlist-noheader, which differ only in whether
 * ServerStatsPrinter prints a header before the method call rows. Both send the output as
 * acknowledgement lines tied to the request. Both close the reply with result 0 in a finally
 * block, so the client's ReadResponse loop ends even if printing throws.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ShowMethodListCommand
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
                stats.PrintMethodCalls();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        /// <summary>
        /// Same flow as Print; only the call to PrintMethodCallsNoHeader differs.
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
                stats.PrintMethodCallsNoHeader();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

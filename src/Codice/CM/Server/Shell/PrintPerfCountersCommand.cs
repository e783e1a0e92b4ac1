using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Lists every performance counter name under a fixed two-line header.
    /// </summary>
    internal static class PrintPerfCountersCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                printer.Print("Available performance counters:");
                printer.Print("===============================");

                // An empty list still yields the header and result line.
                foreach (string counter in PerformanceCounters.Get().List())
                {
                    printer.Print(counter);
                }
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

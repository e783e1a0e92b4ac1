using Codice.CM.Server.WatchDog;
using PlasticPipe.Server;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Restarts server networking and acknowledges with "OK".
    /// </summary>
    internal static class NetRestartCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                NetworkControl.RestartNetwork();
                // Printed only on success; the result code stays 0 regardless.
                printer.Print("OK");
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

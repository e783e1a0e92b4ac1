using Codice.CM.Server.WatchDog;
using PlasticPipe.Server;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Pauses server networking and acknowledges with "OK".
    /// </summary>
    internal static class NetPauseCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                NetworkControl.PauseNetwork();
                // "OK" is printed only when the pause returns normally; the result line is still 0
                // either way.
                printer.Print("OK");
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

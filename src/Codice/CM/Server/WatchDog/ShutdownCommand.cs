using System;
using System.Threading;

using Codice.CM.Server.Shell;

namespace Codice.CM.Server.WatchDog
{
    /// <summary>
    /// Shell "shutdown": runs the controlled shutdown, reports status 0 even if preparation throws,
    /// then stops the main loop.
    /// </summary>
    class ShutdownCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel, Action stopMainLoop)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try {
                printer.Print("Shutting down server...");
                ServerShutdown.PrepareForShutdown(channel, line.ExtraInfo);
                printer.Print("OK");
            }
            finally {
                // The result line is written before the delay, so the peer gets it before the loop
                // stops.
                printer.WriteCommandResult(STATUS_OK);
            }

            // prepare the connection to be closed
            // possible race here: if the connection is close on the other side
            // before we finish "WriteLine: the named pipe is being Closed"
            Thread.Sleep(DELAY_BEFORE_CLOSE);

            // This is not reached if PrepareForShutdown throws, because the finally block only
            // writes the result.
            stopMainLoop();
        }

        const int STATUS_OK = 0;
        const int DELAY_BEFORE_CLOSE = 500;
    }
}

/*
 * Clears the caches of every organization on a shell command and prints OK; status 0 is written
 * even when clearing throws and the exception propagates.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    static class CleanCachesCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                CacheManager.ClearAllOrganizations();
                printer.Print("OK");
            }
            finally {
                printer.WriteCommandResult(STATUS_OK);
            }
        }

        const int STATUS_OK = 0;
    }
}

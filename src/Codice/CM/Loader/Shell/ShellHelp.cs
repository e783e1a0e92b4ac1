/*
 * Prints the shell's local help, then asks the server for "help" and appends the server's command
 * list under a localized header; if ReadResponse reports failure, only the local text is shown.
 */
using System;

using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Loader.Shell
{
    internal static class ShellHelp
    {
        internal static void Show(ProcessChannel channel)
        {
            string sOutput = LoaderLocalization.GetString(LoaderLocalization.Name.ShellHelp);

            ShellChannel.WriteCommand(channel, "help");

            string sServerCommands;
            bool bOk = ShellChannel.ReadResponse(channel, out sServerCommands);

            if (!bOk)
            {
                Console.WriteLine(sOutput);
                return;
            }

            sOutput += Environment.NewLine;
            sOutput += LoaderLocalization.GetString(LoaderLocalization.Name.ServerCommands);
            sOutput += Environment.NewLine;
            // The server's text is appended as received, after the header line.
            sOutput += sServerCommands;

            Console.WriteLine(sOutput);
        }
    }
}

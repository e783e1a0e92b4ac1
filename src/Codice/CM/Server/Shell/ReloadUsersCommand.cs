/*
 * Handles reloadusers. The organization name comes from the request's extra info, trimmed, or
 * empty when there is none. ReloadGroupInfo then runs on the security factory's user object inside
 * that organization's context, and the reply is "OK" followed by result 0.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal class ReloadUsersCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            string organization = string.IsNullOrEmpty(line.ExtraInfo) ?
                string.Empty :
                line.ExtraInfo.Trim();

            try
            {
                // If the reload throws, no "OK" is printed. The finally block still writes the
                // result line, and the exception reaches the reader loop, which logs it.
                ExecuteInOrganizationContext.Execute(
                    organization,
                    () => SecurityManager.SecurityFactory.GetUser().ReloadGroupInfo());

                printer.Print("OK");
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}

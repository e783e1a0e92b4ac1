/*
 * Handles shellinfo by replying with a name for this server. When socket servers exist, the name
 * is the machine name and the port of the first one; otherwise it is the channel identifier
 * prefixed with "pid:".
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ShellInfoCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel,
            ShellChannel.ChannelId channelId,
            List<RunningSocketBasedServer> socketServers)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                printer.Print(GetServerName(channelId, socketServers));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        static string GetServerName(
            ShellChannel.ChannelId channelId,
            List<RunningSocketBasedServer> socketServers)
        {
            // For example, with no socket servers and channel id "4711" the reply is "pid:4711".
            // With a first server on port 8087 on machine MYHOST it is "MYHOST:8087"; ports of any
            // later servers are not reported.
            if (socketServers == null || socketServers.Count == 0)
                return "pid:" + channelId.Get();

            return string.Format(
                "{0}:{1}",
                Environment.MachineName,
                socketServers[0].EndPoint.Port);
        }
    }
}

/*
 * Answers ping with a single line whose command is "pong" and whose id matches the request. It
 * sends no result line; ShellChannel.TestConnection reads only this first line.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class PingCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannel.Line result = new ProcessChannel.Line();

            result.Id = line.Id;
            result.Timestamp = DateTime.Now;
            result.Command = "pong";

            channel.WriteLine(result);
        }
    }
}

/*
 * Adapts IPrinter output to the shell channel protocol. Each printed text becomes a line with the
 * request's id and the command name plus "-ack". WriteCommandResult sends the closing "-cmdresult"
 * line that ShellChannel.ReadResponse waits for. Callers print any number of ack lines first and
 * the result line last.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal class ProcessChannelPrinter : IPrinter
    {
        internal ProcessChannelPrinter(
            string lineId,
            string command,
            ProcessChannel channel)
        {
            mLineId = lineId;
            mCommand = command;
            mChannel = channel;
        }

        /// <summary>
        /// The text always goes through string.Format, so literal braces must be doubled even when
        /// no args are given.
        /// </summary>
        public void Print(string output, params object[] args)
        {
            mChannel.WriteLine(new ProcessChannel.Line
            {
                Id = mLineId,
                Timestamp = DateTime.Now,
                Command = mCommand + "-ack",
                ExtraInfo = string.Format(output, args)
            });
        }

        /// <summary>
        /// Sends the text unformatted, which suits payloads such as JSON that contain braces.
        /// </summary>
        public void PrintRaw(string output)
        {
            mChannel.WriteLine(new ProcessChannel.Line
            {
                Id = mLineId,
                Timestamp = DateTime.Now,
                Command = mCommand + "-ack",
                ExtraInfo = output
            });
        }

        /// <summary>
        /// The code travels as text in ExtraInfo. HandleInvalidCommand sends 1; the handlers built
        /// on this printer send 0.
        /// </summary>
        internal void WriteCommandResult(int result)
        {
            mChannel.WriteLine(new ProcessChannel.Line
            {
                Id = mLineId,
                Timestamp = DateTime.Now,
                Command = mCommand + "-cmdresult",
                ExtraInfo = result.ToString()
            });
        }

        string mLineId;
        string mCommand;
        ProcessChannel mChannel;
    }
}

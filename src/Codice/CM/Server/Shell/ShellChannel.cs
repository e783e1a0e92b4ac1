/*
 * Creates and drives the file-backed channels between a shell client and the server. A ChannelId
 * wraps the identifier string. Create opens the server's side and Connect the client's side over
 * the same two files with their roles swapped. The client sends with WriteCommand and collects the
 * reply with ReadResponse. TestConnection, GetAllChannels and PurgeInactiveChannels find channel
 * files left in the temp folder and delete those whose server no longer answers a ping. Reads go
 * through GetNextLine, which returns null instead of blocking when nothing is pending.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    public class ShellChannel
    {
        public class ChannelId
        {
            public ChannelId(string processId)
            {
                mChannelId = processId;
            }

            public string Get()
            {
                return mChannelId;
            }

            string mChannelId;
        }

        public static ProcessChannel Create(ChannelId id)
        {
            return ProcessChannel.Create(
                DateTime.Now,
                ShellChannelFile.In(id.Get()),
                ShellChannelFile.Out(id.Get()));
        }

        /// <summary>
        /// Connect passes Out where Create passes In and the reverse, so each side reads the file
        /// the other side writes.
        /// </summary>
        public static ProcessChannel Connect(ChannelId id)
        {
            // Note: be careful, input and output must be inverted.

            return ProcessChannel.Create(
                DateTime.Now,
                ShellChannelFile.Out(id.Get()),
                ShellChannelFile.In(id.Get()));
        }

        public static void Delete(ChannelId id)
        {
            ShellChannelFile.Delete(id.Get());
        }

        /// <summary>
        /// Polls every 100 ms, checking up to 30 times. If the files are already gone, the counter
        /// ends at 1 and the result is true. If they never go, it ends at 31 after about 3 seconds
        /// and the result is false.
        /// </summary>
        public static bool WaitUntilChannelIsDeleted(ChannelId id)
        {
            int iTimeout = 0;
            while (iTimeout++ < 30 &&
                ShellChannelFile.Exists(id.Get()))
            {
                Thread.Sleep(100);
            }

                return iTimeout < 30;
        }

        public static void WriteCommand(
            ProcessChannel channel,
            string command)
        {
            channel.WriteLine(new ProcessChannel.Line(
                command, string.Empty));
        }

        /// <summary>
        /// Joins the ExtraInfo of each ack line, each followed by a newline, until a line whose
        /// command ends in "-cmdresult"; the result code itself is not added.
        /// </summary>
        public static bool ReadResponse(
            ProcessChannel channel,
            out string response)
        {
            int iTimeout = 0;

            response = string.Empty;

            ProcessChannel.Line line = null;
            while (true)
            {
                line = GetNextLine(channel);
                if (line == null)
                {
                    // The counter grows by 100 on each empty poll and is never reset. The method
                    // therefore returns false on the 52nd empty check, after about 5.1 seconds of
                    // total waiting, even if lines arrived in between.
                    if (iTimeout> 5000)
                        return false;

                    Thread.Sleep(100);
                    iTimeout= iTimeout+ 100;
                    continue;
                }

                if (line.Command.EndsWith("-cmdresult"))
                    break;

                response += line.ExtraInfo + Environment.NewLine;
            }

            return true;
        }

        /// <summary>
        /// Connects as a client, sends ping, and checks the first line that arrives within about
        /// ten 100 ms polls; the result is true only if that line is "pong". The using block
        /// disposes the client side on every return path.
        /// </summary>
        public static bool TestConnection(ChannelId id)
        {
            using (ProcessChannel channel = Connect(id))
            {
                    if (channel == null)
                        return false;

                ShellChannel.WriteCommand(channel, "ping");

                int iTimeout = 0;
                while (iTimeout++ < 10)
                {
                    ProcessChannel.Line line = ShellChannel.GetNextLine(channel);
                    if (line != null)
                        return line.Command.Equals("pong");

                    Thread.Sleep(100);
                    continue;
                }
            }

            return false;
        }

        public static List<ChannelId> GetAllChannels()
        {
            List<ChannelId> result = new List<ChannelId>();
            List<string> identifiers = ShellChannelFile.GetAllIdentifiers();

            foreach (string identifier in identifiers)
            {
                try
                {
                    result.Add(new ChannelId(identifier));
                }
                catch (Exception)
                {
                    // It was one of those invalid ids. Forget it.
                    ShellChannelFile.Delete(identifier);
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the files of each channel that fails TestConnection; each channel that stays
        /// silent costs about a second.
        /// </summary>
        public static void PurgeInactiveChannels()
        {
            List <ChannelId> channels = GetAllChannels();

            foreach (ChannelId id in channels)
            {
                if (TestConnection(id))
                    continue;

                Delete(id);
            }
        }

        /// <summary>
        /// Returning null when NewLine reports nothing lets callers poll with their own timeouts.
        /// </summary>
        public static ProcessChannel.Line GetNextLine(ProcessChannel channel)
        {
            if (!channel.NewLine())
                return null;

            return channel.ReadLine();
        }
    }
}

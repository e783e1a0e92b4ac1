/*
 * Lists the active shell channels and lets the user pick one. It returns the chosen channel's id
 * plus a description that the caller uses as the shell prompt, or null with an empty prompt when
 * there is nothing to pick or the choice is invalid. FromUserInput purges inactive channels before
 * GetChannelIdentifier lists them. A single channel is taken without asking, while several get a
 * numbered menu from BuildServerSelectionQuery. Each description comes from a short-lived
 * connection that sends "shellinfo" and reads one response.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Linq;

using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Loader.Shell
{
    internal static class SelectChannel
    {
        internal static ShellChannel.ChannelId FromUserInput(
            out string prompt)
        {
            ShellChannel.PurgeInactiveChannels();
            return GetChannelIdentifier(out prompt);
        }

        static ShellChannel.ChannelId GetChannelIdentifier(
            out string prompt)
        {
            List<ShellChannel.ChannelId> channels = ShellChannel.GetAllChannels();

            // A null return here makes the shell loop in Shell.Run end with exit code 1.
            if (channels.Count == 0)
            {
                Console.WriteLine(LoaderLocalization.GetString(LoaderLocalization.Name.NoProcessesFound));
                prompt = string.Empty;
                return null;
            }

            if (channels.Count == 1)
            {
                prompt = GetChannelDescription(channels[0]);

                Console.WriteLine(LoaderLocalization.GetString(LoaderLocalization.Name.ShellConnecting, prompt));
                return channels[0];
            }

            Console.Write(BuildServerSelectionQuery(channels));

            string answer = Console.ReadLine();

            int option;
            // Choices are 1-based. With three channels only "1" to "3" pass, and "0", "4" or "abc"
            // fail the parse or range check.
            bool bOptionFound = int.TryParse(answer, out option) && option >= 1 && option <= channels.Count;
            if (!bOptionFound)
            {
                Console.Write(LoaderLocalization.GetString(LoaderLocalization.Name.PleaseEnterAValue, channels.Count));
                answer = Console.ReadLine();
            }

            // The user gets exactly one retry; a second bad answer ends selection with null.
            bOptionFound = int.TryParse(answer, out option) && option >= 1 && option <= channels.Count;
            if (!bOptionFound)
            {
                Console.WriteLine(LoaderLocalization.GetString(LoaderLocalization.Name.InvalidChoice));
                prompt = string.Empty;
                return null;
            }

            // Opens another connection to the chosen channel to fetch its description for the
            // prompt.
            prompt = GetChannelDescription(channels[option-1]);

            Console.WriteLine(LoaderLocalization.GetString(LoaderLocalization.Name.ShellConnecting, prompt));
            return channels[option - 1];
        }

        static string BuildServerSelectionQuery(List<ShellChannel.ChannelId> channels)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat(
                LoaderLocalization.GetString(LoaderLocalization.Name.FoundServers, channels.Count));
            builder.AppendLine();
            builder.AppendLine();

            int option = 1;
            foreach (ShellChannel.ChannelId channelId in channels)
            {
                // The numbering matches the 1-based parsing above, so the item shown as "2." maps
                // to channels[1].
                builder.AppendFormat("{0}. {1}", option++, GetChannelDescription(channelId));
                builder.AppendLine();
            }

            builder.AppendLine();
            builder.AppendFormat(LoaderLocalization.GetString(
                LoaderLocalization.Name.PleaseChooseAServer, channels.Count));

            return builder.ToString();
        }

        static string GetChannelDescription(ShellChannel.ChannelId channelId)
        {
            using(ProcessChannel channel = ShellChannel.Connect(channelId))
            {
                ShellChannel.WriteCommand(channel, "shellinfo");

                string sResponse;
                ShellChannel.ReadResponse(channel, out sResponse);

                // TrimEnd removes any trailing run of this platform's newline characters. Where
                // the newline is "\r\n", "abc\r\n" becomes "abc"; where it is "\n", only '\n'
                // characters are stripped.
                return sResponse.TrimEnd(Environment.NewLine.ToCharArray());
            }
        }
    }
}

/*
 * Runs an interactive console shell against a selected server channel. Run returns 0 on a normal
 * exit, or 1 when no channel is chosen or an exception escapes. Whenever no channel is open, Run
 * selects and connects one; it then prints the prompt, waits for input and hands each trimmed line
 * to ProcessCommand. ProcessCommand handles a few commands locally and forwards the rest, after
 * which ProcessResponse prints the server's reply lines. The channel is passed by reference so
 * that "connect" and "shutdown" can close it and set it to null, which makes the next iteration
 * select again.
 */
using System;
using System.Text;
using System.Threading;

using Codice.CM.Loader.Shell.Htop;
using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;

using Codice.LogWrapper;

namespace Codice.CM.Loader.Shell
{
    internal static class Shell
    {
        public static int Run()
        {
            ShellChannel.ChannelId channelId = null;
            ProcessChannel channel = null;

            try
            {
                string prompt = string.Empty;

                bool bExitLoop = false;
                while (!bExitLoop)
                {
                    // channelId is replaced only when no channel is open, so a failed Connect
                    // below leads back to a fresh selection.
                    if (channel == null)
                        channelId = SelectChannel.FromUserInput(out prompt);

                    if (channelId == null)
                        return 1;

                    if (channel == null)
                    {
                        channel = ShellChannel.Connect(channelId);

                        if (channel == null)
                        {
                            Console.WriteLine(LoaderLocalization.GetString(
                                LoaderLocalization.Name.ShellCouldNotConnect, channelId.Get()));

                            // channel is still null here, so the next iteration asks for a channel
                            // again.
                            continue;
                        }
                    }

                    Console.Write(string.Format("{0}> ", prompt));

                    // Polls an interactive console; redirected input that has nothing to peek is
                    // read blocking instead.
                    while (!HasInput())
                    {
                        // Redirected input is read blocking below, where its end gives null.
                        if (Console.IsInputRedirected)
                            break;

                        Thread.Sleep(100);
                    }

                    string userInput = Console.ReadLine();
                    // End of input stops the loop after this iteration; an empty line just shows
                    // the prompt again.
                    if (userInput == null)
                        bExitLoop = true;

                    if (!string.IsNullOrEmpty(userInput))
                    {
                        userInput = userInput.Trim();

                        ProcessCommand(userInput, ref channel, ref bExitLoop);

                        // "shutdown" is not handled locally, so by now it has been sent to the
                        // server and its reply printed. The channel is then closed and the loop
                        // waits for it to go away before asking for another.
                        if (userInput.Equals("shutdown"))
                            WaitChannelForShutdown(channelId, ref channel);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                mLog.Debug(ex.Message + "\n" + ex.StackTrace);
                mLog.Fatal(ex.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit path, including the early return and the exception handler.
                if (channel != null)
                    channel.Dispose();
            }

            return 0;
        }

        static void WaitChannelForShutdown(
            ShellChannel.ChannelId id,
            ref ProcessChannel channel)
        {
            // The channel is closed and nulled before waiting, so Run selects again whatever the
            // outcome; a timeout only prints a message.
            channel.Dispose();
            channel = null;

            bool bHasBeenDeleted = ShellChannel.WaitUntilChannelIsDeleted(id);

            if (bHasBeenDeleted)
                return;

            Console.WriteLine(LoaderLocalization.GetString(
                LoaderLocalization.Name.TimeoutWaitingChannelShutdown));
        }

        static void ProcessCommand(
            string userInput,
            ref ProcessChannel channel,
            ref bool bExitLoop)
        {
            // Matching is exact and case-sensitive on the trimmed input, so "Help" is forwarded to
            // the server instead.
            if (userInput.Equals("help") ||
                userInput.Equals("?"))
            {
                ShellHelp.Show(channel);
                return;
            }

            if (userInput.Equals("exit"))
            {
                bExitLoop = true;
                return;
            }

            if (userInput.Equals("connect"))
            {
                // Setting the caller's channel to null makes Run prompt for a new channel on its
                // next iteration.
                channel.Dispose();
                channel = null;
                return;
            }

            if (userInput.Equals("htop"))
            {
                Htop.Htop.Run(channel);
                return;
            }

            ShellChannel.WriteCommand(channel, userInput);
            ProcessResponse(channel);
        }

        static void ProcessResponse(ProcessChannel channel)
        {
            ProcessChannel.Line line = null;
            while (true)
            {
                // A null line means nothing is available yet, so this polls again every 100 ms
                // with no time limit.
                line = ShellChannel.GetNextLine(channel);

                if (line == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // A line whose command ends in "-cmdresult" marks the end of the reply, and its
                // ExtraInfo is not printed.
                if (line.Command.EndsWith("-cmdresult"))
                    break;

                Console.WriteLine(line.ExtraInfo);
            }
        }

        static bool HasInput()
        {
            // KeyAvailable cannot be used on redirected input, so the reader is peeked instead,
            // where -1 means nothing is waiting.
            return ((!Console.IsInputRedirected &&
                    Console.KeyAvailable) ||
                    (Console.IsInputRedirected &&
                    Console.In.Peek() != -1));
        }

        static readonly ILog mLog = LogManager.GetLogger("Server.Shell");
    }
}

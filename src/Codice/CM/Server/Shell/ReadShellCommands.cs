/*
 * Runs the server side of the shell. Start opens the channel files for an id and launches a
 * background thread. That thread polls for request lines and dispatches each one by its command
 * name to a handler. Stop ends the thread and removes the files. The thread and Stop share
 * mbStopped and this object's monitor: the reader waits on the monitor for up to 100 ms whenever
 * no line is pending, and Stop sets the flag and pulses so the wait ends at once. A handler's
 * exception is logged and the loop moves on; only a failure outside the dispatch ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    internal class ReadShellCommands
    {
        /// <summary>
        /// If the channel cannot be created, this returns before any thread exists, so a later Stop
        /// does nothing.
        /// </summary>
        internal void Start(
            ShellChannel.ChannelId id,
            List<RunningSocketBasedServer> socketServers,
            Action stopMainLoop)
        {
            // The id is kept so Stop can delete the files and shellinfo can report it.
            mChannelId = id;
            mChannel = ShellChannel.Create(id);

            if (mChannel == null)
            {
                mLog.Warn("Unable to start the Shell channel.");
                return;
            }

            mSocketServers = socketServers;

            // The lambda captures the channel and the main-loop callback; only the shutdown
            // handler receives that callback.
            mThread = new Thread(
                () => Run(mChannel, stopMainLoop));

            // A background thread does not keep the process alive if Stop is never called.
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal void Stop()
        {
            if (mThread == null)
                return;

            // TickCount is sampled so the debug log can report how many milliseconds the shutdown
            // took.
            int time = Environment.TickCount;

            lock (this)
            {
                // The flag is set and the monitor pulsed under the same lock the reader waits on.
                // A reader inside Monitor.Wait therefore wakes at once instead of after its 100 ms
                // timeout.
                mbStopped = true;
                Monitor.Pulse(this);
            }

            // The channel is disposed and its files deleted only after Join, so the reader never
            // touches a disposed channel.
            mThread.Join();

            mChannel.Dispose();
            ShellChannel.Delete(mChannelId);

            mLog.DebugFormat("Read shell commands finished in {0} ms",
                Environment.TickCount - time);
        }

        void Run(ProcessChannel channel, Action stopMainLoop)
        {
            try
            {
                mLog.InfoFormat("Shell: reader thread started");

                // The flag is checked on every pass. After Stop, the thread finishes once the
                // current poll or command returns.
                while (!Stopped())
                {
                    if (!channel.NewLine())
                    {
                        lock (this)
                        {
                            // Monitor.Wait releases the lock while waiting, which lets Stop take
                            // it and pulse. Leaving the block through continue releases it again
                            // before the next check.
                            Monitor.Wait(this, 100);
                            continue;
                        }
                    }

                    ProcessChannel.Line line = channel.ReadLine();

                    // A null line is logged and skipped, and no reply goes back to the client.
                    if (line == null)
                    {
                        mLog.Info("Shell: received null command");
                        continue;
                    }

                    try
                    {
                    // Names match exactly and case-sensitively; anything else goes to
                    // HandleInvalidCommand. Printer-based handlers such as NetPauseCommand write
                    // their result line in a finally block, so the client still gets a result when
                    // they throw. Ping replies with "pong" only.
                    switch(line.Command)
                    {
                        case "help":
                            HelpCommand.Run(line, channel);
                            break;
                        case "gcinfo":
                            GcInfoCommand.Run(line, channel);
                            break;
                        case "procinfo":
                            ProcInfoCommand.Run(line, channel);
                            break;
                        case "gc":
                            GcCommand.Run(line, channel);
                            break;
                        case "gccompact":
                            GcCompactCommand.Run(line, channel);
                            break;
                        case "collect":
                            CollectCommand.Run(line, channel);
                            break;
                        case "gcflavor":
                            GcFlavorCommand.Run(line, channel);
                            break;
                        case "stats":
                            NetworkStatsCommand.Run(line, channel);
                            break;
                        case "cleancaches":
                            CleanCachesCommand.Run(line, channel);
                            break;
                        case "showcaches":
                            ShowCachesCommand.Run(line, channel);
                            break;
                        case "perfcounters":
                            PrintPerfCountersCommand.Run(line, channel);
                            break;
                        case "showmethodlist":
                            ShowMethodListCommand.Print(line, channel);
                            break;
                        case "showmethodlist-noheader":
                            ShowMethodListCommand.PrintNoHeader(line, channel);
                            break;
                        case "conns":
                            ShowConnectionsCommand.Print(line, channel);
                            break;
                        case "conns-noheader":
                            ShowConnectionsCommand.PrintNoHeader(line, channel);
                            break;
                        case "netpause":
                            NetPauseCommand.Run(line, channel);
                            break;
                        case "netrestart":
                            NetRestartCommand.Run(line, channel);
                            break;
                        case "shutdown":
                            // The stopMainLoop callback given to Start reaches only this handler.
                            ShutdownCommand.Run(line, channel, stopMainLoop);
                            break;
                        case "shellinfo":
                            // Also receives the channel id and socket servers that Start stored.
                            ShellInfoCommand.Run(line, channel, mChannelId, mSocketServers);
                            break;
                        case "ping":
                            PingCommand.Run(line, channel);
                            break;
                        case "reloadusers":
                            ReloadUsersCommand.Run(line, channel);
                            break;
                        case "createorganization":
                            CreateOrganizationCommand.Run(line, channel);
                            break;
                        case "backup":
                            BackupCommand.Run(line, channel);
                            break;
                        case "htop-info":
                            HtopStatsCommand.GetInfo(line, channel);
                            break;
                        case "htop-stats":
                            HtopStatsCommand.GetStats(line, channel);
                            break;
                        case "htop-requests-last-hour":
                            HtopStatsCommand.GetRequests(line, channel);
                            break;
                        default:
                            HandleInvalidCommand(channel, line);
                            break;
                    }
                    }
                    catch (Exception ex)
                    {
                        // Only the message goes to the error log; the stack trace is logged at
                        // debug level.
                        mLog.ErrorFormat("Shell: error running command {0}: {1}",
                            line.Command, ex.Message);
                        mLog.Debug(ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when something outside a single command fails, such as reading the
                // channel; the thread then ends.
                mLog.ErrorFormat("Shell: unexpected exception {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }

            mLog.InfoFormat("Shell: reader thread finished");
        }

        /// <summary>
        /// Replies with one message and result 1, which marks the request as failed.
        /// </summary>
        static void HandleInvalidCommand(ProcessChannel channel, ProcessChannel.Line line)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            // Braces in the user's text are doubled because Print formats the message a second
            // time. For example, "a{b" becomes "a{{b" here and Print turns it back into "a{b"; an
            // undoubled brace would make string.Format throw.
            printer.Print(string.Format(
                "'{0}' is not recognized as a server command. " +
                "Type 'help' to see available commands.",
                    line.Command.Replace("{", "{{").Replace("}", "}}")));

            printer.WriteCommandResult(1);
        }

        /// <summary>
        /// Reads the flag under the same lock that Stop writes it with, so the reader thread sees
        /// the update.
        /// </summary>
        bool Stopped()
        {
            lock (this)
            {
                return mbStopped;
            }
        }

        /// <summary>
        /// Guarded by the lock on this; only Stop sets it, to true.
        /// </summary>
        bool mbStopped;

        ShellChannel.ChannelId mChannelId;
        ProcessChannel mChannel;
        List<RunningSocketBasedServer> mSocketServers;
        Thread mThread;

        static readonly ILog mLog = LogManager.GetLogger("ReadShellCommand");
    }
}

/*
 * Runs a background reader thread that polls the process channel for commands and answers each on
 * the same channel, copying the request's id into the reply. It handles shutdown, ping, pid and
 * ports; any other command is logged and ignored. Stop sets a flag and pulses the monitor the loop
 * waits on, so an idle reader wakes and exits without waiting out its delay.
 */
using System;
using System.Threading;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.GitRepo.Config;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.WatchDog
{
    class ReadWatchDogCommands
    {
        internal void Start(Action stopMainLoop, ProcessChannel channel)
        {
            if (channel == null)
                return;

            mThread = new Thread(() => { Run(stopMainLoop, channel); });
            mThread.IsBackground = true;
            mThread.Start();
        }

        /// <summary>
        /// Returns as soon as the flag is set and the monitor pulsed, without waiting for the
        /// reader thread to end, so the logged time covers only taking the lock.
        /// </summary>
        internal void Stop()
        {
            int startTime = Environment.TickCount;

            lock (this)
            {
                mbStopped = true;
                Monitor.Pulse(this);
            }

            mLog.DebugFormat("Watchdog: finished in {0} ms",
                Environment.TickCount - startTime);
        }

        void Run(Action stopMainLoop, ProcessChannel channel)
        {
            try
            {
                mLog.InfoFormat("Watchdog: reader thread started");

                while (!Stopped())
                {
                    if (!channel.NewLine())
                    {
                        lock (this)
                        {
                            // Wait releases the lock while it sleeps, which lets Stop take the
                            // lock and Pulse wake the reader early; otherwise the channel is
                            // checked again every 100 ms.
                            Monitor.Wait(this, DELAY);
                            continue;
                        }
                    }

                    ProcessChannel.Line line = channel.ReadLine();
                    // Malformed input deserializes to null and is skipped without a reply.
                    if (line == null)
                    {
                        mLog.Info("Watchdog: received null command");
                        continue;
                    }

                    switch (line.Command)
                    {
                        // The acknowledgement is written before shutdown begins, so the other side
                        // knows the request arrived. ExtraInfo is passed on as the timeout in
                        // milliseconds, and the thread ends after telling the main loop to stop.
                        case ShutdownCommand:
                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = line.Id,
                                Timestamp = DateTime.Now,
                                Command = SHUTDOWN_ACK_LINE,
                                ExtraInfo = string.Empty
                            });

                            ServerShutdown.PrepareForShutdown(channel, line.ExtraInfo);
                            stopMainLoop();
                            return;

                        case PING_LINE:
                            MonitorStats.Data data =
                                CallLog.GetLastHourData();

                            // The load index is scaled to a percentage: 0.25 prints as 25.000%.
                            string stats = string.Format(PING_INFO_FORMAT,
                                data.RequestCalls, data.RequestAvgTime, data.LoadIndex * 100);

                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = line.Id,
                                Timestamp = DateTime.Now,
                                Command = PONG_LINE,
                                ExtraInfo = stats
                            });
                            continue;

                        case PID_LINE:
                            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;

                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = line.Id,
                                Timestamp = DateTime.Now,
                                Command = PID_LINE,
                                ExtraInfo = pid.ToString()
                            });
                            continue;

                        case PORTS_LINE:
                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = line.Id,
                                Timestamp = DateTime.Now,
                                Command = PORTS_LINE,
                                ExtraInfo = GetPortsResponse()
                            });
                            continue;

                        // An unknown command gets no reply, and the loop moves on to the next
                        // line.
                        default:
                            mLog.InfoFormat(
                                UNKNOWN_COMMAND, line.Command);
                            break;
                    }
                }

                mLog.InfoFormat("Watchdog: reader thread finished");
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(UNEXPECTED_EXCEPTION, ex.Message);
                mLog.DebugFormat(ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds a JSON object of the listening ports. A disabled service's port is reported as
        /// -1, for example gitTcp and gitHttp when the Git server is off.
        /// </summary>
        static string GetPortsResponse()
        {
            int tcpPort = ServerConf.Get().Port.Number;
            int sslPort = ServerConf.Get().SslPort.Number;

            int gitTcpPort = -1;
            int gitHttpPort = -1;

            if (SystemRunner.IsGitServerEnabled())
            {
                // The Git server's configuration is merged with its start-up configuration before
                // the enabled protocols are checked.
                GitServerConfData serverConfig =
                    SystemRunner.MergeGitServerStartConfig(
                        GitServerConf.GetConfiguration(),
                        SystemRunner.GetGitServerStartConfig());

                if (serverConfig.IsTcpProtocolEnabled())
                    gitTcpPort = serverConfig.TcpPort;

                if (serverConfig.IsHttpProtocolEnabled())
                    gitHttpPort = serverConfig.HttpPort;
            }

            int webAdminPort = -1;

            if (ServerConf.Get().StartWebAdminTool())
                webAdminPort = ServerConf.Get().GetWebAdminToolPort();

            int webSocketPort = -1;

            if (ServerConf.Get().EnableDevOps())
                webSocketPort = ServerConf.Get().GetWebSocketServerPort();

            return string.Format(PORTS_RESPONSE,
                tcpPort, sslPort, gitTcpPort, gitHttpPort, webAdminPort, webSocketPort);
        }

        bool Stopped()
        {
            lock (this)
            {
                return mbStopped;
            }
        }

        const string SHUTDOWN_ACK_LINE = "shutdown-ack";

        const string ShutdownCommand = "shutdown";
        const string PING_LINE = "ping";
        const string PONG_LINE = "pong";
        const string PID_LINE = "pid";
        const string PORTS_LINE = "ports";

        const string UNKNOWN_COMMAND =
            "Watchdog: received unknown command: {0}";

        const string PING_INFO_FORMAT = "Last hour: {0} requests - {1} ms avg - load index: {2:N3}%";

        const string UNEXPECTED_EXCEPTION =
            "Watchdog: unexpected exception {0}";

        const int DELAY = 100;

        /// <summary>
        /// Doubled braces are literal braces in string.Format, so only {0} to {5} are replaced.
        /// </summary>
        const string PORTS_RESPONSE = "{{\"tcp\":{0},\"ssl\":{1},\"gitTcp\":{2},\"gitHttp\":{3}," +
            "\"webAdminPort\":{4},\"webSocketPort\":{5}}}";

        bool mbStopped = false;
        Thread mThread;

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}

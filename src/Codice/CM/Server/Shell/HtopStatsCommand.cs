/*
 * Answers three monitoring shell commands. Each gathers server data into a plain object,
 * serializes it to JSON with Newtonsoft.Json and sends the JSON as one acknowledgement line. Every
 * handler writes result code 0 in a finally block, so the client's read loop ends even when
 * gathering throws; the exception then goes on to the calling reader loop.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using PlasticPipe.Server;

using Newtonsoft.Json;

using Codice.CM.Common.Serialization;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class HtopStatsCommand
    {
        internal static void GetInfo(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                HtopInfo htopInfo = new HtopInfo();

                AssemblyTitleAttribute titleAttr =
                    (AssemblyTitleAttribute)Attribute.GetCustomAttribute(
                        Assembly.GetExecutingAssembly(),
                        typeof(AssemblyTitleAttribute));

                htopInfo.Version = string.Format(
                    "{0} ({1})",
                    Assembly.GetExecutingAssembly().GetName().Version,
                    titleAttr.Title);

                htopInfo.ProcessStartTime =
                    Process.GetCurrentProcess().StartTime;

                // PrintRaw is used because Print would run the JSON through string.Format, which
                // would read its braces as format placeholders.
                printer.PrintRaw(JsonConvert.SerializeObject(htopInfo));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        internal static void GetStats(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                HtopStats htopStats = new HtopStats();

                htopStats.ThreadsMax =
                    WorkerThreadPool.Get().GetMaxThreads();

                // The pool fills three fields through out parameters, which is only possible
                // because they are fields and not properties.
                WorkerThreadPool.Get().GetStatus(
                    out htopStats.EnqueuedRequests,
                    out htopStats.ThreadsCreated,
                    out htopStats.ThreadsFree);

                TransferStats.GetStats(
                    out htopStats.SentBytes,
                    out htopStats.RecvBytes);

                // Both time-based queries in this class pass the current local time as their
                // reference point.
                htopStats.Current =
                    CallLog.GetLastMinuteData(DateTime.Now);

                printer.PrintRaw(JsonConvert.SerializeObject(htopStats));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        internal static void GetRequests(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                MonitorStats.MethodList list =
                    CallLog.GetLastMethodList(DateTime.Now);

                printer.PrintRaw(JsonConvert.SerializeObject(list));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        /// <summary>
        /// Newtonsoft.Json serializes these public fields by name, so renaming one changes the JSON
        /// keys the client receives.
        /// </summary>
        public class HtopInfo
        {
            public string Version;
            public DateTime ProcessStartTime;
        }

        /// <summary>
        /// Same naming rule as HtopInfo; each field maps to one JSON key of the htop-stats reply.
        /// </summary>
        public class HtopStats
        {
            public long SentBytes;
            public long RecvBytes;

            public int ThreadsMax;
            public long ThreadsFree;
            public int ThreadsCreated;
            public int EnqueuedRequests;

            public MonitorStats.CurrentData Current;
        }
    }
}

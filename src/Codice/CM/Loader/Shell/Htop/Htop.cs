/*
 * Runs a terminal dashboard, in the style of htop, that polls a server process over a
 * ProcessChannel and shows thread, queue, network, request and load figures. Run builds the views
 * through CreateUi, sends one htop-info command to fill the version label, then hands the widgets
 * to an Updater whose OnTimer the main loop calls once a second. Each tick writes shell commands
 * and reads each reply through ProcessResponse, which gathers lines until one whose command ends
 * in -cmdresult. Menu and status-bar handlers only set the static display mode, sort order and the
 * updater's pause flag, which the next tick reads. Run blocks until a quit action stops the
 * top-level view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Codice.CM.Common.Serialization;
using Codice.CM.Server.Shell;
using static Codice.CM.Server.Shell.HtopStatsCommand;

using PlasticPipe.Server;
using static PlasticPipe.Server.MonitorStats;

using Newtonsoft.Json;

using Terminal.Gui;

namespace Codice.CM.Loader.Shell.Htop
{
    /// <summary>
    /// Keeps its shared state in static fields (display mode, sort order and mUpdater), which the
    /// menu and status-bar lambdas built in CreateUi read and write without holding references to
    /// the Updater.
    /// </summary>
    internal static class Htop
    {
        /// <summary>
        /// Order matters here: Application.Init must come before CreateUi because Create reads
        /// Application.Top, and mUpdater must be assigned before Application.Run because the
        /// status-bar handlers created in Create call through it. The first figures arrive only
        /// after the first one-second timeout, so until then every bar and label shows the text it
        /// was created with.
        /// </summary>
        internal static void Run(Codice.CM.Server.WatchDog.ProcessChannel channel)
        {
            Application.Init();

            Progress threads;
            Progress enqueued;
            Progress networkRecv;
            Progress networkSent;
            Progress requestsLastMinute;
            Progress loadIndex;
            ReadOnlyTextView activeRequests;
            ReadOnlyTextView activeConnections;
            Label versionLabel;
            Label uptimeLabel;
            Label trafficLabel;
            Label requestsLastHourLabel;
            Label processTimeLabel;
            Label networkTimeLabel;
            FrameView requestsArea;
            FrameView connsArea;

            // Create hands back every widget that changes after startup; these locals exist only
            // to pass them on to the Updater constructor.
            CreateUi.Create(out threads, out enqueued, out networkRecv,
                out networkSent, out requestsLastMinute, out loadIndex,
                out activeRequests, out activeConnections,
                out versionLabel, out uptimeLabel, out trafficLabel,
                out requestsLastHourLabel, out processTimeLabel, out networkTimeLabel,
                out requestsArea, out connsArea);

            // Runs synchronously on the calling thread before the main loop starts, so the
            // dashboard does not appear until the server answers htop-info.
            HtopInfo info = GetInfo(channel);

            versionLabel.Text = info.Version;

            // The process start time from the htop-info reply is the base that every tick
            // subtracts from DateTime.Now for uptime, lifetime averages and the load window.
            mUpdater = new Updater(info.ProcessStartTime, channel,
                threads, enqueued, networkRecv, networkSent,
                requestsLastMinute, loadIndex, activeRequests, activeConnections,
                uptimeLabel, trafficLabel, requestsLastHourLabel,
                processTimeLabel, networkTimeLabel, requestsArea, connsArea);

            // Because OnTimer always returns true, the timeout stays registered and fires again
            // each second; the handler runs on the main loop, so a slow reply delays input and the
            // next tick.
            Application.MainLoop.AddTimeout(TimeSpan.FromMilliseconds(1000), mUpdater.OnTimer);

            // Blocks until top.Running is set to false by a quit action; Shutdown then restores
            // the terminal, which Run leaves as it drew it.
            Application.Run();
            Application.Shutdown();
        }

        /// <summary>
        /// Sends htop-info and parses the whole reply as a single JSON HtopInfo; the line count
        /// from ProcessResponse is not needed here and is discarded.
        /// </summary>
        static HtopInfo GetInfo(Codice.CM.Server.WatchDog.ProcessChannel channel)
        {
            ShellChannel.WriteCommand(channel, "htop-info");

            int lineCount;
            string info = ProcessResponse(channel, out lineCount);

            return JsonConvert.DeserializeObject<HtopInfo>(info);
        }

        /// <summary>
        /// Shows a modal Yes/No box 50 columns by 7 rows; MessageBox.Query returns the index of the
        /// pressed button, so only index 0, the first button "Yes", confirms quitting.
        /// </summary>
        static bool Quit()
        {
            int n = MessageBox.Query(50, 7, "Quit", "Are you sure you want to quit htop?", "Yes", "No");
            return n == 0;
        }

        /// <summary>
        /// Reads the reply to the last written command line by line, joining each line's ExtraInfo,
        /// and stops at the first line whose Command ends in -cmdresult; that terminator is neither
        /// appended nor counted. Three data lines followed by the terminator give lineCount 3.
        /// There is no timeout: until the terminator arrives the loop keeps polling every 100 ms on
        /// the calling thread, which for OnTimer is the UI thread. Callers must read each reply
        /// fully before writing the next command, or lines would mix.
        /// </summary>
        static string ProcessResponse(
            Codice.CM.Server.WatchDog.ProcessChannel channel, out int lineCount)
        {
            StringBuilder result = new StringBuilder();

            lineCount = 0;

            Codice.CM.Server.WatchDog.ProcessChannel.Line line = null;

            while (true)
            {
                line = ShellChannel.GetNextLine(channel);

                // A null line means nothing is available yet rather than the end of the reply, so
                // the loop sleeps briefly and polls again instead of spinning.
                if (line == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                if (line.Command.EndsWith("-cmdresult"))
                    break;

                // AppendLine adds a newline after every payload line, including the last, so any
                // non-empty result ends with a line break.
                result.AppendLine(line.ExtraInfo);
                lineCount++;
            }

            return result.ToString();
        }

        /// <summary>
        /// Converts a byte-counter difference into megabits per second using binary megabits: bytes
        /// × 8 / 1024 / 1024, divided by elapsed seconds. Example: 2,621,440 more bytes over 2000
        /// ms gives 2,621,440 × 8 / 1,048,576 = 20 megabits, divided by 2 seconds = 10. Passing 0
        /// as prevBytes and the uptime as ellapsedMs yields the lifetime average instead of the
        /// current rate.
        /// </summary>
        static double CalculateMbps(long prevBytes, long currBytes, double ellapsedMs)
        {
            double sentDelta = (currBytes - prevBytes) * 8 / 1024f / 1024f;

            double timeSeconds = ellapsedMs / 1000f;

            return sentDelta / timeSeconds;
        }

        /// <summary>
        /// Selects what the right-hand list frame shows; the View menu sets it and every tick reads
        /// it, so a switch appears on the next tick.
        /// </summary>
        enum DisplayMode { OpenNetworkConnections, MethodStats }
        /// <summary>
        /// Column by which the method-stats list is ordered, always descending; the Sort menu sets
        /// it.
        /// </summary>
        enum MethodStatsSortOrder
        {
            LastHourRequestCount, 
            LastMinRequestCount,
            LastHourProcessTime,
            LastMinProcessTime,
            LastHourAvg,
            LastMinAvg
        }

        static DisplayMode mDisplayMode = DisplayMode.OpenNetworkConnections;
        /// <summary>
        /// Defaults to the last-minute request count, so on first display the header marks the "#
        /// min" column with asterisks.
        /// </summary>
        static MethodStatsSortOrder mMethodStastsSortOrder = MethodStatsSortOrder.LastMinRequestCount;

        /// <summary>
        /// Holds every widget that changes after startup plus the values that must survive between
        /// ticks: the previous byte totals and time for rates, and the peak rates that scale the
        /// network bars. All updating happens in OnTimer; TogglePause gates it and Refresh forces
        /// it.
        /// </summary>
        class Updater
        {
            /// <summary>
            /// Only stores references; nothing is sent to the channel until the first tick.
            /// </summary>
            internal Updater(
                DateTime processStartTime,
                Codice.CM.Server.WatchDog.ProcessChannel channel,
                Progress threads, Progress enqueued, Progress networkRecv, Progress networkSent,
                Progress requestsLastMinute, Progress loadIndex,
                ReadOnlyTextView activeRequests, ReadOnlyTextView activeConnections,
                Label uptimeLabel, Label trafficLabel, Label requestsLastHourLabel,
                Label processTimeLabel, Label networkTimeLabel, 
                FrameView requestsArea, FrameView connsArea)
            {
                mProcessStartTime = processStartTime;
                mChannel = channel;
                mThreads = threads;
                mEnqueued = enqueued;
                mNetworkRecv  = networkRecv; 
                mNetworkSent = networkSent;
                mRequestsLastMinute = requestsLastMinute;
                mLoadIndex = loadIndex;
                mActiveRequests = activeRequests;
                mActiveConnections = activeConnections;
                mUptimeLabel = uptimeLabel;
                mTrafficLabel = trafficLabel;
                mRequestsLastHourLabel = requestsLastHourLabel;
                mProcessTimeLabel = processTimeLabel;
                mNetworkTimeLabel = networkTimeLabel;
                mRequestsArea = requestsArea;
                mConnsArea = connsArea;
            }

            /// <summary>
            /// Runs one refresh: the active-request list, then either open connections or method
            /// stats depending on mDisplayMode, then htop-stats for the bars and info labels. Each
            /// command is written and its reply fully consumed before the next is written, since
            /// ProcessResponse reads up to the next terminator. It always returns true so the main
            /// loop keeps the timeout, and it ignores caller, which lets Refresh pass null.
            /// </summary>
            internal bool OnTimer(MainLoop caller)
            {
                // While paused each tick returns at once, but Refresh sets mForceRefresh so F5
                // still updates a paused screen.
                if (mPaused && !mForceRefresh)
                    return true;

                ShellChannel.WriteCommand(mChannel, "showmethodlist-noheader");

                int requestsLines;
                // The cursor row is saved before Text is replaced and then clamped to the new line
                // count, so it stays inside a shorter list; for example row 12 with a 5-line reply
                // becomes 5.
                int currRow = mActiveRequests.CurrentRow;

                mActiveRequests.Text = ProcessResponse(mChannel, out requestsLines);
                // The title count is the line count minus one, clamped at zero, so an empty reply
                // shows 0 rather than -1.
                mRequestsArea.Title = string.Format("Active requests ({0})", 
                    requestsLines - 1 < 0 ? 0 : requestsLines - 1);
                mActiveRequests.CurrentRow = Math.Min(requestsLines, currRow);

                // Only one right-hand view is fetched per tick, so switching modes adds no extra
                // command.
                if (mDisplayMode == DisplayMode.OpenNetworkConnections)
                {
                    currRow = mActiveConnections.CurrentRow;

                    ShellChannel.WriteCommand(mChannel, "conns-noheader");
                    int activeConnsLines;
                    mActiveConnections.Text = ProcessResponse(mChannel, out activeConnsLines);
                    mActiveConnections.CurrentRow = Math.Min(activeConnsLines, currRow);
                    mConnsArea.Title = string.Format("Open connections ({0})",
                        activeConnsLines - 1 < 0 ? 0 : activeConnsLines - 1);
                }
                else
                {
                    currRow = mActiveConnections.CurrentRow;

                    ShellChannel.WriteCommand(mChannel, "htop-requests-last-hour");
                    int activeConnsLines;
                    MethodList list = JsonConvert.DeserializeObject<MethodList>(
                        ProcessResponse(mChannel, out activeConnsLines));

                    // The method-stats reply is one JSON document, so the payload line count is
                    // replaced by the number of items; that count also bounds the cursor clamp
                    // further down, while the rendered text has one more line for the header.
                    activeConnsLines = list.Items.Count;

                    mConnsArea.Title = string.Format("Method stats ({0})",
                        activeConnsLines - 1 < 0 ? 0 : activeConnsLines - 1);

                    // Starts ordered by last-hour process time; the switch has no case for
                    // LastHourProcessTime, so that choice falls through to default and keeps this
                    // ordering. OrderByDescending is lazy, so nothing is sorted until the foreach
                    // below enumerates it.
                    IOrderedEnumerable<MethodInfo> ordered = list.Items.OrderByDescending(
                        m => m.LastHourProcessTimeMsec);

                    switch (mMethodStastsSortOrder)
                    {
                        case MethodStatsSortOrder.LastHourRequestCount:
                            ordered = list.Items.OrderByDescending(
                                m => m.LastHourRequestCount);
                            break;
                        case MethodStatsSortOrder.LastMinProcessTime:
                            ordered = list.Items.OrderByDescending(
                                m => m.LastMinProcessTimeMsec);      
                            break;
                        case MethodStatsSortOrder.LastMinRequestCount:
                            ordered = list.Items.OrderByDescending(
                                m => m.LastMinRequestCount);
                            break;
                        case MethodStatsSortOrder.LastHourAvg:
                            ordered = list.Items.OrderByDescending(
                                m => m.LastHourProcAvg);
                            break;
                        case MethodStatsSortOrder.LastMinAvg:
                            ordered = list.Items.OrderByDescending(
                                m => m.LastMinProcAvg);
                            break;
                        default:
                            break;
                    }

                    StringBuilder sb = new StringBuilder();
                    // Header widths match the row format below column by column, 45 left-aligned
                    // for the name, then 7, 8 or 9, 9, 6, 9 and 9, so headings sit over their
                    // values; changing one format means changing the other.
                    string format = "{0, -45}  {1, 7}  {2, 8}  {3, 9}  {4, 6}  {5, 9}  {6, 9}";
                    // MarkSelected wraps the heading of the active sort column in asterisks, for
                    // example "*# min*"; the process-time and average headings each appear twice,
                    // first for the minute figures and then for the hour figures.
                    sb.AppendLine(string.Format(format,
                        "Name",
                        MarkSelected("# min", mMethodStastsSortOrder == MethodStatsSortOrder.LastMinRequestCount),
                        MarkSelected("prt (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastMinProcessTime),
                        MarkSelected("avg (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastMinAvg),
                        MarkSelected("#hour", mMethodStastsSortOrder == MethodStatsSortOrder.LastHourRequestCount),
                        MarkSelected("prt (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastHourProcessTime),
                        MarkSelected("avg (s)", mMethodStastsSortOrder == MethodStatsSortOrder.LastHourAvg)));

                    // Times arrive in milliseconds and are divided by 1000 to show seconds with
                    // two decimals, so 1234 ms prints as 1.23; the counts print as plain integers.
                    string output = "{0, -45}  {1, 7}  {2,9:0.00}  {3,9:0.00}  {4, 6}  {5,9:0.00}  {6,9:0.00}";

                    foreach (MethodInfo info in ordered)
                    {
                        sb.AppendLine(string.Format(output,
                            CallLog.MethodNameToString(info.MethodName),
                            info.LastMinRequestCount, 
                            info.LastMinProcessTimeMsec / 1000f, 
                            info.LastMinProcAvg / 1000f,
                            info.LastHourRequestCount,
                            info.LastHourProcessTimeMsec / 1000f,
                            info.LastHourProcAvg / 1000f));
                    }

                    mActiveConnections.Text = sb.ToString();
                    // Clamped to the item count, which is one less than the rendered lines because
                    // of the header row.
                    mActiveConnections.CurrentRow = Math.Min(activeConnsLines, currRow);
                }

                // A local function may be called before its declaration in C#; it captures nothing
                // and only decorates the heading strings.
                string MarkSelected(string input, bool cond)
                {
                    if (!cond)
                        return input;

                    return '*' + input + '*';
                }

                // htop-stats returns one JSON document holding the thread, queue, byte and
                // per-window timing figures that the rest of the tick renders.
                ShellChannel.WriteCommand(mChannel, "htop-stats");

                int lines;

                HtopStats stats = JsonConvert.DeserializeObject<HtopStats>(
                    ProcessResponse(mChannel, out lines));

                // Busy threads are created minus free; the bar shows them as a fraction of the
                // maximum, capped at 1. Example: 40 created, 10 free and a maximum of 100 give
                // "30/100 threads" and a fraction of 0.3.
                mThreads.Label.Text = string.Format("{0}/{1} threads", 
                    stats.ThreadsCreated - stats.ThreadsFree, stats.ThreadsMax);

                mThreads.Bar.Fraction = Math.Min(1, 
                    (float)(stats.ThreadsCreated - stats.ThreadsFree) / 
                    (float)(stats.ThreadsMax));

                mEnqueued.Label.Text = string.Format("{0} enqueued", stats.EnqueuedRequests);
                // The queue bar treats twice the thread maximum as full, so 50 enqueued with a
                // maximum of 100 threads fills 0.25 and 200 or more fills it completely.
                mEnqueued.Bar.Fraction = Math.Min(1, 
                    (float)stats.EnqueuedRequests / (float)(stats.ThreadsMax * 2));

                // ellapsed is reused below for the lifetime network averages, the hourly request
                // average and the load window, so it must be computed before them.
                TimeSpan ellapsed = DateTime.Now - mProcessStartTime;
                // Days come from TimeSpan.Days and the hours wrap at 24, so 26.5 hours of uptime
                // shows "1 days 02:30:00".
                mUptimeLabel.Text = string.Format("{0} days {1:00}:{2:00}:{3:00}",
                    ellapsed.Days,
                    ellapsed.Hours, ellapsed.Minutes, ellapsed.Seconds);

                mTrafficLabel.Text = string.Format("Sent: {0}. Recv: {1}",
                    TransferStats.GetDesc(stats.SentBytes), TransferStats.GetDesc(stats.RecvBytes));

                mRequestsLastHourLabel.Text = stats.Current.LastHourRequestCount.ToString();

                // Process times arrive in milliseconds; dividing by 1000 and then 60 gives
                // minutes, so 90,000 ms shows as 1.50.
                mProcessTimeLabel.Text = string.Format(
                    "{0:0.00} min last hour. {1:0.00} min last min",
                    stats.Current.LastHourProcTime / 1000f / 60f,
                    stats.Current.LastMinuteProcTime / 1000f / 60f);

                // Network time is also shown as a percentage of process time in the same window,
                // so 30,000 ms of network time within 120,000 ms of processing prints 25.00%.
                mNetworkTimeLabel.Text = string.Format(
                    "{0:0.00} min last hour ({1:0.00}%). {2:0.00} min last min ({3:0.00}%)",
                    stats.Current.LastHourNetworkTime / 1000f / 60f,
                    (100f * stats.Current.LastHourNetworkTime / stats.Current.LastHourProcTime),
                    stats.Current.LastMinuteNetworkTime / 1000f / 60f,
                    (100f * stats.Current.LastMinuteNetworkTime / stats.Current.LastMinuteProcTime));

                // The first tick has no earlier sample, so rates and network bars are skipped and
                // those labels keep their creation text until the second tick.
                if (mPrevDateTime != DateTime.MinValue)
                {
                    // Measured from the end of the previous tick rather than the nominal one
                    // second, so slow replies or an F5 refresh between ticks still divide by the
                    // real interval.
                    double ellapsedMs = (DateTime.Now - mPrevDateTime).TotalMilliseconds;

                    double sentMbps = CalculateMbps(mPrevSent, stats.SentBytes, ellapsedMs);
                    double recvMbps = CalculateMbps(mPrevRecv, stats.RecvBytes, ellapsedMs);

                    // Lifetime averages divide the total byte counters by the whole uptime.
                    double avgSentMbps = CalculateMbps(0, stats.SentBytes, ellapsed.TotalMilliseconds);
                    double avgRecvMbps = CalculateMbps(0, stats.RecvBytes, ellapsed.TotalMilliseconds);

                    mNetworkSent.Label.Text = string.Format("{0:0.00} mbps out. Avg: {1:0.00}",
                        sentMbps, avgSentMbps);
                    mNetworkRecv.Label.Text = string.Format("{0:0.00} mbps in.  Avg: {1:0.00}",
                        recvMbps, avgRecvMbps);

                    // The bars are scaled against the highest rate seen so far, starting at 100,
                    // so a rate never overfills them: with a peak of 100, 25 mbps fills 0.25, and
                    // a new rate of 150 raises the peak and fills the bar completely.
                    mMaxMbpsSent = Math.Max(mMaxMbpsSent, sentMbps);
                    mMaxMbpsRecv = Math.Max(mMaxMbpsRecv, recvMbps);

                    mNetworkRecv.Bar.Fraction = (float)(recvMbps / mMaxMbpsRecv);
                    mNetworkSent.Bar.Fraction = (float)(sentMbps / mMaxMbpsSent);
                }

                // Stored on every tick, the first included, so the next tick has a baseline for
                // its rate.
                mPrevSent = stats.SentBytes;
                mPrevRecv = stats.RecvBytes;
                mPrevDateTime = DateTime.Now;

                // Average requests per minute over the last hour, dividing by the uptime in
                // minutes while the process has run less than an hour. Example: 1800 requests
                // after 30 minutes give 60; after two hours the divisor stays 60, so 1800 requests
                // give 30.
                int avgRequest = (int)Math.Round(
                    stats.Current.LastHourRequestCount / Math.Min(60, ellapsed.TotalMinutes), 0);
                mRequestsLastMinute.Label.Text = string.Format("req/m: {0} / avg: {1}", 
                    stats.Current.LastMinuteRequestCount,
                    avgRequest);
                // The bar shows the last minute relative to that hourly average, capped at 1, so
                // any minute at or above the average fills it.
                float fraction = (float)stats.Current.LastMinuteRequestCount / (float)avgRequest;
                mRequestsLastMinute.Bar.Fraction = Math.Min(1, fraction);

                // The load window is the last minute, or the whole uptime when that is shorter, in
                // milliseconds.
                float ellapsedMinTotalMs = (float)Math.Min(ellapsed.TotalMilliseconds, 60 * 1000);
                // The load index is processing milliseconds per elapsed millisecond of the window:
                // 120,000 ms of processing in the last 60,000 ms gives 2.00, and the hour figure
                // uses a window of up to one hour the same way.
                float lastMinLoadIndex = (float)(stats.Current.LastMinuteProcTime / ellapsedMinTotalMs);
                float lastHourLoadIndex = (float)(stats.Current.LastHourProcTime / Math.Min(ellapsed.TotalMilliseconds, (60*60*1000)));
                // The load bar instead divides by the time every allowed thread could have spent
                // in the window, so with 100 threads over 60,000 ms the capacity is 6,000,000 ms
                // and 120,000 ms of processing fills 0.02.
                float threadsTimePossible = (float)(stats.ThreadsMax) * ellapsedMinTotalMs;
                mLoadIndex.Bar.Fraction = (float)Math.Min(1, stats.Current.LastMinuteProcTime / threadsTimePossible);
                mLoadIndex.Label.Text = string.Format("{0:0.00} load index. Hour: {1:0.00}",
                    lastMinLoadIndex, lastHourLoadIndex);
                return true;
            }

            /// <summary>
            /// Only flips the flag; a paused OnTimer stays registered with the main loop, so
            /// unpausing resumes on the next tick.
            /// </summary>
            internal void TogglePause()
            {
                mPaused = !mPaused;
            }

            /// <summary>
            /// Forces an immediate tick even while paused, then clears the flag so the regular
            /// timer stays paused. It runs from the F5 handler on the UI thread and blocks input
            /// until every reply has been read.
            /// </summary>
            internal void Refresh()
            {
                mForceRefresh = true;
                OnTimer(null);
                mForceRefresh = false;
            }

            Codice.CM.Server.WatchDog.ProcessChannel mChannel;

            Progress mThreads;
            Progress mEnqueued;
            Progress mNetworkRecv;
            Progress mNetworkSent;
            Progress mRequestsLastMinute;
            Progress mLoadIndex;

            ReadOnlyTextView mActiveRequests;
            ReadOnlyTextView mActiveConnections;

            Label mUptimeLabel;
            Label mTrafficLabel;
            Label mRequestsLastHourLabel;
            Label mProcessTimeLabel;
            Label mNetworkTimeLabel;

            FrameView mRequestsArea;
            FrameView mConnsArea;

            DateTime mProcessStartTime;

            /// <summary>
            /// Byte totals from the previous tick; their difference to the current totals over the
            /// elapsed time gives the current rates.
            /// </summary>
            long mPrevRecv;
            long mPrevSent;

            bool mPaused;
            bool mForceRefresh;

            /// <summary>
            /// MinValue marks that no tick has completed yet, and OnTimer skips the rate
            /// calculation while it holds.
            /// </summary>
            DateTime mPrevDateTime = DateTime.MinValue;

            /// <summary>
            /// Starting peak rates that scale the network bars; Math.Max in OnTimer means they only
            /// ever grow.
            /// </summary>
            double mMaxMbpsSent = 100;
            double mMaxMbpsRecv = 100;
        }

        /// <summary>
        /// Pairs a progress bar with the label beside it; OnTimer sets Bar.Fraction and Label.Text
        /// together for each figure.
        /// </summary>
        class Progress
        {
            internal HtopProgressBar Bar;
            internal Label Label;
        }

        /// <summary>
        /// Builds the layout: a load frame and an info frame side by side in the top 30% of the
        /// screen, two list frames below them filling the rest, plus a menu bar and a status bar.
        /// Widgets are returned through out parameters for Run and the Updater.
        /// </summary>
        static class CreateUi
        {
            /// <summary>
            /// Requires Application.Init to have run, since it reads Application.Top and adds
            /// everything to it.
            /// </summary>
            internal static void Create(out Progress threads, out Progress enqueued,
                out Progress networkRecv, out Progress networkSent,
                out Progress requestsLastMinute, out Progress loadIndex,
                out ReadOnlyTextView activeRequests, out ReadOnlyTextView activeConnections,
                out Label versionLabel, out Label uptimeLabel, out Label trafficLabel,
                out Label requestsLastHourLabel, out Label processTimeLabel,
                out Label networkTimeLabel, 
                out FrameView requestsArea, out FrameView connsArea)
            {
                Toplevel top = Application.Top;

                Rect frame = top.Frame;

                top.Add(CreateMenu(top));

                View progressArea = CreateProgressBarsArea(
                    out threads, out enqueued, out networkRecv,
                    out networkSent, out requestsLastMinute, out loadIndex);

                requestsArea = CreateListArea("Active requests", out activeRequests);
                connsArea = CreateListArea("Active connections", out activeConnections);

                View infoArea = CreateInfoArea("Info", out versionLabel, out uptimeLabel,
                    out trafficLabel, out requestsLastHourLabel,
                    out processTimeLabel, out networkTimeLabel);

                // Positions use relative Pos and Dim values, so the layout follows the terminal
                // size: the left column is half the width less the border, and the right column
                // copies its width and height.
                int borderSize = 1;

                progressArea.X = borderSize;
                progressArea.Y = borderSize;
                progressArea.Width = Dim.Percent(50) - borderSize;
                progressArea.Height = Dim.Percent(30) - borderSize;

                infoArea.X = Pos.Right(progressArea);
                infoArea.Y = borderSize;
                infoArea.Width = Dim.Width(progressArea);
                infoArea.Height = Dim.Height(progressArea);

                requestsArea.X = borderSize;
                requestsArea.Y = Pos.Bottom(progressArea);
                requestsArea.Width = Dim.Percent(50) - borderSize;
                // Dim.Fill with the border size leaves one cell below the list frames.
                requestsArea.Height = Dim.Fill(borderSize);

                connsArea.X = Pos.Right(requestsArea);
                connsArea.Y = Pos.Bottom(progressArea);
                connsArea.Width = Dim.Width(requestsArea);
                connsArea.Height = Dim.Fill(borderSize);

                // Only the Normal attribute is set on this scheme; its other attributes stay at
                // their defaults.
                ColorScheme blue = new ColorScheme();
                blue.Normal = Terminal.Gui.Attribute.Make(Color.White, Color.Black);

                // Added before the colour changes below; the list frames keep the schemes they
                // already hold and only their Normal attribute is edited in place.
                top.Add(progressArea, infoArea, requestsArea, connsArea);

                // Captured before the frames' Normal attributes are changed, so its HotFocus can
                // be copied back onto both text views afterwards.
                ColorScheme activeRequestsPrev = activeRequests.ColorScheme;

                progressArea.ColorScheme = blue;
                infoArea.ColorScheme = blue;

                requestsArea.ColorScheme.Normal = blue.Normal;
                connsArea.ColorScheme.Normal = blue.Normal;

                activeRequests.ColorScheme.HotFocus = activeRequestsPrev.HotFocus;
                activeConnections.ColorScheme.HotFocus = activeRequestsPrev.HotFocus;

                // Creates a statusbar at the bottom of the toplevel view. 
                StatusBar statusBar = new StatusBar(new StatusItem[] {
                    new StatusItem(Key.Esc, "~ESC~ Quit", ()=> { 
                        // Esc asks for confirmation; setting Running to false makes
                        // Application.Run in Run return so Shutdown can restore the terminal.
                        if (Quit())
                            top.Running = false; }),
                    new StatusItem(Key.CtrlMask | Key.P, "~Ctrl-P~ Toggle Pause", ()=> {
                        // Goes through the static mUpdater, which Run assigns after Create returns
                        // and before the main loop starts dispatching keys.
                        mUpdater.TogglePause(); }),
                    new StatusItem(Key.F5, "~F5~ Refresh", ()=> {
                        mUpdater.Refresh(); }),
                });

                // Add the views to the Toplevel, since it is the root view.
                top.Add(statusBar);
            }

            /// <summary>
            /// File quits with the same confirmation as Esc, View switches the right-hand list and
            /// Sort picks the method-stats column. Each item only sets a static field, so the
            /// change shows on the next tick, or at once with F5.
            /// </summary>
            static MenuBar CreateMenu(Toplevel top)
            {
                MenuBar result = new MenuBar(new MenuBarItem[] {
                    new MenuBarItem ("_File", new MenuItem [] {
                        new MenuItem ("_Quit", "", () => {
                                if (Quit())
                                    top.Running = false; })}),
                    new MenuBarItem ("_View", new MenuItem [] {
                        new MenuItem ("Method stats", "", () => {
                            mDisplayMode = DisplayMode.MethodStats; }),
                        new MenuItem ("Open conns", "", () => {
                            mDisplayMode = DisplayMode.OpenNetworkConnections; })}),
                    new MenuBarItem ("_Sort", new MenuItem [] {
                        new MenuBarItem ("Method stats", new MenuItem [] {
                            new MenuItem ("Hour request count", "", () => {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastHourRequestCount; }),
                            new MenuItem ("Minute request count", "", () => {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastMinRequestCount; }),
                            new MenuItem ("Hour proc time", "", () => {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastHourProcessTime; }),
                            new MenuItem ("Min proc time", "", () => {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastMinProcessTime; }),
                            new MenuItem ("Hour proc avg", "", () => {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastHourAvg; }),
                            new MenuItem ("Min proc avg", "", () => {
                                mMethodStastsSortOrder = MethodStatsSortOrder.LastMinAvg; })
                        })
                    })
                });

                return result;
            }

            /// <summary>
            /// Stacks six bar and label rows in a frame titled "Load", each bar 70% wide with its
            /// label one column to its right; every row's Y is the bottom of the row above, so the
            /// order here sets the order on screen and matches the rows OnTimer fills.
            /// </summary>
            static View CreateProgressBarsArea(out Progress threads, out Progress enqueued,
                out Progress networkRecv, out Progress networkSent, 
                out Progress requestsLastMinute, out Progress loadIndex)
            {
                ColorScheme greenOnBlack = new ColorScheme();
                greenOnBlack.Normal = Terminal.Gui.Attribute.Make(Color.BrightGreen, Color.Black);
                greenOnBlack.Focus = Terminal.Gui.Attribute.Make(Color.White, Color.DarkGray);

                ColorScheme yellowOnBlack = new ColorScheme();
                yellowOnBlack.Normal = Terminal.Gui.Attribute.Make(Color.BrightCyan, Color.Black);

                List<HtopProgressBar> progressBars = new List<HtopProgressBar>();

                FrameView loadFrame = new FrameView("Load");

                threads = new Progress();

                int barSpaceSize = 70;
                int labelSpaceSize = 30;

                // Height 1 keeps each bar to a single text row so the six rows stack without gaps.
                threads.Bar = new HtopProgressBar()
                    {
                        X = 0,
                        Y = 0,
                        Height = 1,
                        Width = Dim.Percent(barSpaceSize),
                        ColorScheme = greenOnBlack
                    };
                threads.Label = new Label("Thr:") 
                    { 
                        X = Pos.Right(threads.Bar) + 1, 
                        Y = 0, 
                        Width = Dim.Percent(labelSpaceSize),
                        ColorScheme = yellowOnBlack
                    };

                enqueued = new Progress();
                enqueued.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(threads.Bar),
                    Height = 1,
                    Width = Dim.Percent(barSpaceSize),
                    ColorScheme = greenOnBlack
                };
                enqueued.Label = new Label("Enqueued")
                    { 
                        X = Pos.Right(enqueued.Bar) + 1, 
                        Y = Pos.Bottom(threads.Label), 
                        Width = Dim.Percent(labelSpaceSize),
                        ColorScheme = yellowOnBlack
                    };

                networkRecv = new Progress();
                networkRecv.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(enqueued.Bar),
                    Height = 1,
                    Width = Dim.Percent(barSpaceSize),
                    ColorScheme = greenOnBlack
                };
                networkRecv.Label = new Label("recv")
                    { 
                        X = Pos.Right(networkRecv.Bar) + 1, 
                        Y = Pos.Bottom(enqueued.Label), 
                        Width = Dim.Percent(labelSpaceSize),
                        ColorScheme = yellowOnBlack
                    };

                networkSent = new Progress();
                networkSent.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(networkRecv.Bar),
                    Height = 1,
                    Width = Dim.Percent(barSpaceSize),
                    ColorScheme = greenOnBlack
                };
                networkSent.Label = new Label("sent")
                    { 
                        X = Pos.Right(networkSent.Bar) + 1, 
                        Y = Pos.Bottom(networkRecv.Label), 
                        Width = Dim.Percent(labelSpaceSize),
                        ColorScheme = yellowOnBlack
                    };

                requestsLastMinute = new Progress();
                requestsLastMinute.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(networkSent.Bar),
                    Height = 1,
                    Width = Dim.Percent(barSpaceSize),
                    ColorScheme = greenOnBlack
                };
                requestsLastMinute.Label = new Label("sent")
                    { 
                        X = Pos.Right(requestsLastMinute.Bar) + 1, 
                        Y = Pos.Bottom(networkSent.Label), 
                        Width = Dim.Percent(labelSpaceSize),
                        ColorScheme = yellowOnBlack
                    };

                loadIndex = new Progress();
                loadIndex.Bar = new HtopProgressBar()
                {
                    X = 0,
                    Y = Pos.Bottom(requestsLastMinute.Bar),
                    Height = 1,
                    Width = Dim.Percent(barSpaceSize),
                    ColorScheme = greenOnBlack
                };
                loadIndex.Label = new Label("sent")
                    { 
                        X = Pos.Right(loadIndex.Bar) + 1, 
                        Y = Pos.Bottom(requestsLastMinute.Label), 
                        Width = Dim.Percent(labelSpaceSize),
                        ColorScheme = yellowOnBlack
                    };

                loadFrame.Add(
                    threads.Bar, threads.Label,
                    enqueued.Bar, enqueued.Label,
                    networkRecv.Bar, networkRecv.Label,
                    networkSent.Bar, networkSent.Label,
                    requestsLastMinute.Bar, requestsLastMinute.Label, 
                    loadIndex.Bar, loadIndex.Label);

                return loadFrame;
            }

            /// <summary>
            /// Builds six rows, each a caption 20% wide followed by a value label filling the rest;
            /// rows chain by Pos.Bottom of the row above, and only the value labels are returned
            /// for Run and OnTimer to fill.
            /// </summary>
            static View CreateInfoArea(string title, 
                out Label version, out Label uptime,
                out Label traffic, out Label requestsLastHour,
                out Label processTime, out Label networkTime)
            {
                ColorScheme yellowOnBlack = new ColorScheme();
                yellowOnBlack.Normal = Terminal.Gui.Attribute.Make(Color.BrightCyan, Color.Black);

                ColorScheme white = new ColorScheme();
                white.Normal = Terminal.Gui.Attribute.Make(Color.White, Color.Black);

                FrameView result = new FrameView(title);

                Label versionLabel = new Label("Version:")
                {
                    X = 0,
                    Y = 0,
                    Width = Dim.Percent(20), 
                    ColorScheme = yellowOnBlack
                };

                version = new Label("")
                {
                    X = Pos.Right(versionLabel) + 1,
                    Y = 0,
                    Width = Dim.Fill(),
                    ColorScheme = white
                };

                Label uptimeLabel = new Label("Uptime:")
                {
                    X = 0,
                    Y = Pos.Bottom(versionLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = yellowOnBlack
                };

                uptime = new Label("")
                {
                    X = Pos.Right(uptimeLabel) + 1,
                    Y = Pos.Bottom(version),
                    Width = Dim.Fill(),
                    ColorScheme = white
                };

                Label trafficLabel = new Label("Traffic:")
                {
                    X = 0,
                    Y = Pos.Bottom(uptimeLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = yellowOnBlack
                };

                traffic = new Label("")
                {
                    X = Pos.Right(trafficLabel) + 1,
                    Y = Pos.Bottom(uptime),
                    Width = Dim.Fill(),
                    ColorScheme = white
                };

                Label requestsLastHourLabel = new Label("Requests last hour:")
                {
                    X = 0,
                    Y = Pos.Bottom(trafficLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = yellowOnBlack
                };

                requestsLastHour = new Label("")
                {
                    X = Pos.Right(requestsLastHourLabel) + 1,
                    Y = Pos.Bottom(traffic),
                    Width = Dim.Fill(),
                    ColorScheme = white
                };

                Label processTimeLabel = new Label("Process time:")
                {
                    X = 0,
                    Y = Pos.Bottom(requestsLastHourLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = yellowOnBlack
                };

                processTime = new Label("")
                {
                    X = Pos.Right(requestsLastHourLabel) + 1,
                    Y = Pos.Bottom(requestsLastHour),
                    Width = Dim.Fill(),
                    ColorScheme = white
                };

                Label networkTimeLabel = new Label("Network time:")
                {
                    X = 0,
                    Y = Pos.Bottom(processTimeLabel),
                    Width = Dim.Percent(20),
                    ColorScheme = yellowOnBlack
                };

                networkTime = new Label("")
                {
                    X = Pos.Right(networkTimeLabel) + 1,
                    Y = Pos.Bottom(processTime),
                    Width = Dim.Fill(),
                    ColorScheme = white
                };

                result.Add(
                    versionLabel, version,
                    uptimeLabel, uptime,
                    trafficLabel, traffic,
                    requestsLastHourLabel, requestsLastHour,
                    processTimeLabel, processTime,
                    networkTimeLabel, networkTime);

                return result;
            }

            /// <summary>
            /// Wraps a read-only text view that fills its frame; OnTimer replaces its Text
            /// wholesale every tick and restores the cursor row, and the frame title is rewritten
            /// with the item count.
            /// </summary>
            static FrameView CreateListArea(string title, out ReadOnlyTextView textView)
            {
                textView = new ReadOnlyTextView()
                {
                    Width = Dim.Fill(),
                    Height = Dim.Fill(),
                };

                textView.ReadOnly = true;

                FrameView result = new FrameView(title);
                result.Add(textView);

                return result;
            }
        }

        /// <summary>
        /// The updater that Run creates, also used by the status-bar handlers for pause and
        /// refresh; it stays null until Run assigns it.
        /// </summary>
        static Updater mUpdater;
    }
}

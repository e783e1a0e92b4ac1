/*
 * Builds APM event entries for server startup, server stop and periodic resource samples, and
 * queues them in the shared ApmEnqueuedData; nothing is sent from here. Every entry carries the
 * server and node names given at construction and a UTC timestamp. The scheduler calls
 * StartupEvent once, FrequentEvents at its event interval and StopEvent on shutdown.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using Codice.Utils;
using PlasticPipe.Server;

namespace Codice.CM.Server.Apm
{
    public class RegisterApmEvents
    {
        public RegisterApmEvents(
            string serverName,
            string nodeName,
            ApmEnqueuedData apmEnqueuedData)
        {
            mServerName = serverName;
            mNodeName = nodeName;
            mApmEnqueuedData = apmEnqueuedData;
        }

        internal void StartupEvent()
        {
            // extrainfo packs key=value pairs separated by semicolons: server version, OS name and
            // worker pool max threads. Only the startup event fills it.
            ApmEventEntry entry = new ApmEventEntry
            {
                server = mServerName,
                node = mNodeName,
                name = STARTUP_EVENT,
                timestamp = DateTime.UtcNow,
                extrainfo = string.Format("ServerVersion={0};OSVersion={1};MaxThreads={2}",
                    GetVersionInfo(),
                    OSVersionName.GetOSVersionName(),
                    WorkerThreadPool.Get().GetMaxThreads())
            };

            mApmEnqueuedData.AddEvent(entry);
        }

        internal void StopEvent()
        {
            // No value is set, so a stop entry carries the default 0.
            ApmEventEntry entry = new ApmEventEntry
            {
                server = mServerName,
                node = mNodeName,
                name = STOP_EVENT,
                timestamp = DateTime.UtcNow
            };

            mApmEnqueuedData.AddEvent(entry);
        }

        internal void FrequentEvents()
        {
            // Each call queues two memory samples, plus a third entry only when some threads are
            // stuck.
            MemoryEvent();
            GCMemoryEvent();
            BusyActiveMethodCallsEvent(STUCK_METHODS_SECONDS);
        }

        void MemoryEvent()
        {
            // This samples the process virtual memory size, converted to gigabytes.
            ApmEventEntry entry = new ApmEventEntry
            {
                server = mServerName,
                node = mNodeName,
                name = MEMORY_EVENT,
                timestamp = DateTime.UtcNow,
                value = BytesToGb(Process.GetCurrentProcess().VirtualMemorySize64)
            };

            mApmEnqueuedData.AddEvent(entry);
        }

        void GCMemoryEvent()
        {
            // GetTotalMemory(false) reports the managed heap without forcing a collection, so
            // sampling does not trigger a GC.
            ApmEventEntry entry = new ApmEventEntry
            {
                server = mServerName,
                node = mNodeName,
                name = GC_MEMORY_EVENT,
                timestamp = DateTime.UtcNow,
                value = BytesToGb(GC.GetTotalMemory(false))
            };

            mApmEnqueuedData.AddEvent(entry);
        }

        void BusyActiveMethodCallsEvent(int stuckSeconds)
        {
            int numOfStuckMethods = WorkerThreadPool.Get().
                NumOfThreadsBusyMoreThanTheseSeconds(stuckSeconds);

            // With zero stuck threads no entry is queued, so an absent event means none were
            // found.
            if (numOfStuckMethods == 0)
                return;

            // The threshold is part of the event name; with 10 seconds the name is
            // activemethodcalls_more_than_10_sec.
            ApmEventEntry entry = new ApmEventEntry
            {
                server = mServerName,
                node = mNodeName,
                name = string.Format("activemethodcalls_more_than_{0}_sec", stuckSeconds),
                timestamp = DateTime.UtcNow,
                value = numOfStuckMethods
            };

            mApmEnqueuedData.AddEvent(entry);
        }

        static string GetVersionInfo()
        {
            // This reports the version of the assembly that holds this class.
            return typeof(RegisterApmEvents).Assembly.GetName().Version.ToString();
        }

        static double BytesToGb(long bytes)
        {
            // This divides in float and rounds to 4 decimals. For example, 1,610,612,736 bytes
            // gives 1.5, and 1,073,741,824 gives 1.0.
            return Math.Round(bytes / 1024f / 1024f / 1024f, 4);
        }

        readonly ApmEnqueuedData mApmEnqueuedData;
        readonly string mNodeName;
        readonly string mServerName;

        const string STARTUP_EVENT = "serverstartup";
        const string STOP_EVENT = "serverstop";
        const string MEMORY_EVENT = "gbmemory";
        const string GC_MEMORY_EVENT = "gbgcmemory";
        const int STUCK_METHODS_SECONDS = 10;
    }
}

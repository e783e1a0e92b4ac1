/*
 * Builds a fresh PerformanceModel on each call from four sources. These are the call log's
 * last-hour request statistics, TransferStats' sent and received byte counters, the current
 * process's handle, thread, memory and CPU time figures, and the garbage collector's counters.
 * Nothing is cached, so each result reflects the moment it is built.
 */
using System;
using System.Diagnostics;

using PlasticPipe.Server;

using CallLog = PlasticPipe.Server.CallLog;

using Codice.CM.Common.Serialization;
using WebAdmin.Monitor.Models;

namespace WebAdmin.Monitor.Controllers.Performance
{
    public static class PerformanceModelBuilder
    {
        public static PerformanceModel Build()
        {
            PerformanceModel model = new PerformanceModel();

            MonitorStats.Data call_log = CallLog.GetLastHourData();

            model.RequestAvgTime = call_log.RequestAvgTime;
            model.RequestCalls = call_log.RequestCalls;
            model.GetDataAvgTime = call_log.GetDataAvgTime;
            model.GetDataCalls = call_log.GetDataCalls;
            model.InsertDataAvgTime = call_log.InsertDataAvgTime;
            model.InsertDataCalls = call_log.InsertDataCalls;
            model.LoadTreeAvgTime = call_log.LoadTreeAvgTime;
            model.LoadTreeCalls = call_log.LoadTreeCalls;
            model.LoadIndex = call_log.LoadIndex;

            Int64 sentBytes;
            Int64 receivedBytes;
            TransferStats.GetStats(out sentBytes, out receivedBytes);

            model.SentBytes = sentBytes;
            model.ReceivedBytes = receivedBytes;

            // A new Process object is taken for each build, so the property values it caches
            // belong to this snapshot.
            Process proc = Process.GetCurrentProcess();

            model.ProcId = proc.Id;
            model.HandleCount = proc.HandleCount;
            model.ThreadCount = proc.Threads.Count;
            // The memory figures use the 64-bit Process properties and are in bytes.
            model.NonPagedMemoryBytes = proc.NonpagedSystemMemorySize64;
            model.PagedMemoryBytes = proc.PagedMemorySize64;
            model.PagedSystemMemoryBytes = proc.PagedSystemMemorySize64;
            model.PeakPagedMemoryBytes = proc.PeakPagedMemorySize64;
            model.PeakVirtualMemoryBytes = proc.PeakVirtualMemorySize64;
            model.PeakWorkingsetMemoryBytes = proc.PeakWorkingSet64;
            model.PrivateMemoryBytes = proc.PrivateMemorySize64;
            model.VirtualMemoryBytes = proc.VirtualMemorySize64;
            model.WorkingSetBytes = proc.WorkingSet64;

            model.StartTime = proc.StartTime;
            model.PrivilegedProcTime = proc.PrivilegedProcessorTime;
            model.UserProcTime = proc.UserProcessorTime;
            model.TotalProcTime = proc.TotalProcessorTime;

            // Number of collections for each generation since the process started.
            model.GarbageGen0 = GC.CollectionCount(0);
            model.GarbageGen1 = GC.CollectionCount(1);
            model.GarbageGen2 = GC.CollectionCount(2);
            // Passing false reads the managed heap size without forcing a collection first.
            model.GarbageTotalBytes = GC.GetTotalMemory(false);

            return model;
        }
    }
}

/*
 * Flat snapshot filled by PerformanceModelBuilder. It holds last-hour call statistics, byte
 * transfer totals, process memory, handle, thread and CPU time figures, and garbage collector
 * counts. Display names label the fields in views; fields without one fall back to their property
 * names.
 */
using System;

using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Monitor.Models
{
    public class PerformanceModel
    {
        [Display(Name = "Request avg time (last hour)")]
        public double RequestAvgTime { get; set; }
        /// <summary>
        /// Number of requests behind RequestAvgTime; this and the other call counts have no Display
        /// name.
        /// </summary>
        public int RequestCalls { get; set; }

        [Display(Name = "Get data avg time")]
        public double GetDataAvgTime { get; set; }
        public int GetDataCalls { get; set; }

        [Display(Name = "Insert data avg time")]
        public double InsertDataAvgTime { get; set; }
        public int InsertDataCalls { get; set; }

        [Display(Name = "Load tree avg time")]
        public double LoadTreeAvgTime { get; set; }
        public int LoadTreeCalls { get; set; }

        /// <summary>
        /// Copied unchanged from the call log's last-hour data.
        /// </summary>
        [Display(Name = "Load index (last hour)")]
        public double LoadIndex { get; set; }

        /// <summary>
        /// SentBytes and ReceivedBytes come from TransferStats.GetStats.
        /// </summary>
        [Display(Name = "Sent")]
        public Int64 SentBytes { get; set; }

        [Display(Name = "Received")]
        public Int64 ReceivedBytes { get; set; }

        [Display(Name = "Proc Id")]
        public int ProcId { get; set; }

        [Display(Name = "Handle count")]
        public int HandleCount { get; set; }

        [Display(Name = "Thread count")]
        public int ThreadCount { get; set; }

        /// <summary>
        /// Each memory field below holds a byte count from the matching 64-bit Process property, so
        /// large values stay exact.
        /// </summary>
        [Display(Name = "Non paged system mem")]
        public Int64 NonPagedMemoryBytes { get; set; }

        [Display(Name = "Paged mem size")]
        public Int64 PagedMemoryBytes { get; set; }

        [Display(Name = "Paged system mem size")]
        public Int64 PagedSystemMemoryBytes { get; set; }

        [Display(Name = "Peak paged mem size")]
        public Int64 PeakPagedMemoryBytes { get; set; }

        [Display(Name = "Peak virtual mem size")]
        public Int64 PeakVirtualMemoryBytes { get; set; }

        [Display(Name = "Peak working set")]
        public Int64 PeakWorkingsetMemoryBytes { get; set; }

        [Display(Name = "Private mem size")]
        public Int64 PrivateMemoryBytes { get; set; }

        [Display(Name = "Virtual mem size")]
        public Int64 VirtualMemoryBytes { get; set; }

        [Display(Name = "Working set")]
        public Int64 WorkingSetBytes { get; set; }

        /// <summary>
        /// Process start time and CPU times; TotalProcTime is the process's own total and is
        /// reported apart from the privileged and user parts.
        /// </summary>
        [Display(Name = "Start time")]
        public DateTime StartTime { get; set; }

        [Display(Name = "Privileged proc time")]
        public TimeSpan PrivilegedProcTime { get; set; }

        [Display(Name = "User proc time")]
        public TimeSpan UserProcTime { get; set; }

        [Display(Name = "Total proc time")]
        public TimeSpan TotalProcTime { get; set; }

        /// <summary>
        /// Collection counts for each generation; GarbageTotalBytes is the managed heap size, read
        /// without forcing a collection.
        /// </summary>
        [Display(Name = "GC-Gen0")]
        public int GarbageGen0 { get; set; }

        [Display(Name = "GC-Gen1")]
        public int GarbageGen1 { get; set; }

        [Display(Name = "GC-Gen2")]
        public int GarbageGen2 { get; set; }

        [Display(Name = "GC total memory")]
        public Int64 GarbageTotalBytes { get; set; }
    }
}

/*
 * Lists performance counters by name, each with a string-keyed dictionary of its current values.
 */
using System.Collections.Generic;

namespace WebAdmin.Monitor.Models
{
    public class PerformanceCountersModel
    {
        public List<PerformanceCounter> AvailablePerformanceCounters { get; set; }
    }

    public class PerformanceCounter
    {
        public string Name {get;set;}
        public Dictionary<string, object> Values {get;set;}
    }
}

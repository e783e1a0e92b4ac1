/*
 * Buffers APM request and event entries between the threads that record them and the thread that
 * uploads them. Each list has its own lock, so adding requests never waits on adding events. A
 * flush copies and clears its list under the same lock, so an entry added at the same moment lands
 * either in the returned snapshot or in the next flush, never in both and never in neither. The
 * two entry classes are plain property bags that make up the uploaded documents.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Codice.CM.Server.Apm
{
    public class ApmEnqueuedData
    {
        /// <summary>
        /// The list object itself serves as the lock, and FlushRequests locks the same object.
        /// </summary>
        public void AddRequest(ApmRequestEntry requestEntry)
        {
            lock (mEnqueuedRequests)
            {
                mEnqueuedRequests.Add(requestEntry);
            }
        }

        public void AddEvent(ApmEventEntry eventEntry)
        {
            lock (mEnqueuedEvents)
            {
                mEnqueuedEvents.Add(eventEntry);
            }
        }

        public List<ApmRequestEntry> FlushRequests()
        {
            List<ApmRequestEntry> result;
            lock (mEnqueuedRequests)
            {
                // The copy goes to the caller and the buffer is then emptied. An empty buffer
                // yields an empty list, not null.
                result = new List<ApmRequestEntry>(mEnqueuedRequests);
                mEnqueuedRequests.Clear();
            }
            return result;
        }

        public List<ApmEventEntry> FlushEvents()
        {
            List<ApmEventEntry> result;
            lock (mEnqueuedEvents)
            {
                // Same snapshot-and-clear rule as FlushRequests, under the events lock.
                result = new List<ApmEventEntry>(mEnqueuedEvents);
                mEnqueuedEvents.Clear();
            }
            return result;
        }

        private List<ApmRequestEntry> mEnqueuedRequests = new List<ApmRequestEntry>();
        private List<ApmEventEntry> mEnqueuedEvents = new List<ApmEventEntry>();
    }

    [Obfuscation(Exclude = true)]
    public class ApmEventEntry
    {
        public string server { get; set; }
        public string node { get; set; }
        public string name { get; set; }
        public DateTime timestamp { get; set; }
        public double value { get; set; }
        public string extrainfo { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public class ApmRequestEntry
    {
        public string server { get; set; }
        public string node { get; set; }
        public string method { get; set; }
        public DateTime timestamp { get; set; }
        public UInt64 recvb { get; set; }
        public UInt64 recvt { get; set; }
        public UInt64 sentb { get; set; }
        public UInt64 sentt { get; set; }
        public UInt64 proct { get; set; }
        public string user { get; set; }
        public string ip { get; set; }
        public string proto { get; set; }
        public bool ssl { get; set; }
        public bool retried { get; set; }
        public bool aborted { get; set; }
    }
}

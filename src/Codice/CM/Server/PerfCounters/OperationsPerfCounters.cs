/*
 * Keeps one OperationPerfCounter per operation name in a static dictionary guarded by mSyncLock.
 * An operation must be registered before its executions are recorded; recording for an unknown
 * name is silently dropped.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.PerfCounters
{
    public static class OperationsPerfCounters
    {
        /// <summary>
        /// Registers performance counter for the specified operation.
        /// </summary>
        public static void RegisterOperationPerfCounter(string operation)
        {
            // The lock makes check-then-insert atomic, so two threads cannot both register the
            // same name.
            lock (mSyncLock)
            {
                if (mOperationCounters.ContainsKey(operation))
                {
                    // Registering the same name twice is an error rather than a reset of its
                    // counter.
                    throw new NotSupportedException("Operation perf counter is already registered.");
                }

                mOperationCounters[operation] = OperationPerfCounter.Build(operation);
            }
        }
        /// <summary>
        /// Records execution for the specified operation.
        /// </summary>
        public static void RecordOperationExecution(
            string operation,
            int elapsedMilliseconds)
        {
            OperationPerfCounter counter;
            // Only the lookup holds the lock; the counter call below runs outside it, so slow
            // recording never blocks other lookups.
            lock (mSyncLock)
            {
                if (!mOperationCounters.TryGetValue(operation, out counter))
                {
                    return;
                }
            }

            counter.RecordOperationExecution(elapsedMilliseconds);
        }

        static Dictionary<string, OperationPerfCounter>
            mOperationCounters = new Dictionary<string, OperationPerfCounter>();

        static object mSyncLock = new object();
    }
}

/*
 * Built only through Build; the constructor ignores the operation name and
 * RecordOperationExecution discards the elapsed time it receives.
 */
namespace Codice.CM.Server.PerfCounters
{
    internal class OperationPerfCounter
    {
        internal static OperationPerfCounter Build(string operation)
        {
            return new OperationPerfCounter(operation);
        }
        private OperationPerfCounter(string operation)
        {
        }
        internal void RecordOperationExecution(int elapsedMilliseconds) {
        }

    }
}

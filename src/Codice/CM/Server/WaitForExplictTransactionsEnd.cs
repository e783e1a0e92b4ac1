/*
 * Blocks until every explicit transaction running at the time of the call has finished.
 * Transactions that start later are not waited for. It polls the supplied function every 50 ms and
 * has no timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codice.CM.Server
{
    internal static class WaitForExplictTransactionsEnd
    {
        internal static void Wait(Func<List<Guid>> getRunningExplicitTransactions)
        {
            List<Guid> transactionsToWait = getRunningExplicitTransactions();

            if (transactionsToWait.Count == 0)
                return;

            // Each pass ends the wait once no transaction from the first snapshot is still in the
            // current list.
            while (true)
            {
                List<Guid> runningTransactions = getRunningExplicitTransactions();

                if (runningTransactions.Count == 0)
                    return;

                if (!ContainsTransactionsToWait(runningTransactions, transactionsToWait))
                    return;

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Compares every running id with every id in the snapshot and returns true on the first
        /// match.
        /// </summary>
        static bool ContainsTransactionsToWait(
            List<Guid> runningTransactions,
            List<Guid> transactionsToWait)
        {
            foreach (Guid transactionId in runningTransactions)
            {
                foreach (Guid transactionToWait in transactionsToWait)
                {
                    if (transactionId == transactionToWait)
                        return true;
                }
            }

            return false;
        }
    }
}

/*
 * Builds, without throwing it, a plain Exception whose message carries the id of a transaction
 * that was used after it had finished.
 */
using System;

namespace Codice.CM.Server.Transactions
{
    public static class FinishedTransactionErrorBuilder
    {
        public static Exception BuildError(Guid trId)
        {
            return new Exception(string.Format(MSG_INVALID_TRANSACTION_FORMAT, trId));
        }

        const string MSG_INVALID_TRANSACTION_FORMAT =
            "Trying to use a previously finished transaction. Invalid transaction found {0}. Aborting operation";
    }
}

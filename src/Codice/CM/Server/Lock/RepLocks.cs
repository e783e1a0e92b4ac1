/*
 * Splits a storage's locks into the asking transaction's own set, which is null if it has none,
 * and every other transaction's set.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Lock
{
    public class RepLocks
    {
        public TransactionLocks TrLocks;
        public List<TransactionLocks> OtherLocks = new List<TransactionLocks>();
    }
}

/*
 * Holds one transaction's locked ids as an exclusive list and a shared list; LockManager's merge
 * keeps an id from being in both at once.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Lock
{
    [Serializable]
    public class TransactionLocks
    {
        public List<string> ExclusiveLocks = new List<string>();
        public List<string> SharedLocks = new List<string>();
    }
}

/*
 * Declares Lock, UnLock and a lock listing; only Lock takes a name, wkName, alongside the items.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ILockHandler
    {
        void Lock(LockItem[] locks, string wkName);

        void UnLock(LockItem[] locks);

        IList<LockInfo> ListLocks();
    }
}

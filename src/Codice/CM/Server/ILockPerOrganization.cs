/*
 * Acquires and releases a lock keyed by an organization's numeric id.
 */
using System;

namespace Codice.CM.Server
{
    public interface ILockPerOrganization
    {
        void Acquire(UInt32 orgId);
        void Release(UInt32 orgId);
    }
}

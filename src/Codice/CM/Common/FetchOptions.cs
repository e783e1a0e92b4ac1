/*
 * Byte flags that change a fetch: ACLs, no data, and hydrate; None is 0.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum FetchOptions : byte
    {
        None = 0,
        FetchAcls = 1,
        NoData = 2,
        Hydrate = 4
    }
}

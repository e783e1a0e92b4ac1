/*
 * Combinable byte flags for read, write and delete access; there is no zero member.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum CloudStorageAccessModes : byte
    {
        Read = 1,
        Write = 2,
        Delete = 4,
    }
}

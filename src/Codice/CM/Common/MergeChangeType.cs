/*
 * Serializable 16-bit flags for merge changes; All is the OR of the other six, 1+2+4+8+16+32 = 63.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable, Flags]
    public enum MergeChangeType : short
    {
        None = 0,
        Copied = 1,
        Replaced = 2,
        Merged = 4,
        Moved = 8,
        Deleted = 16,
        Added = 32,
        All = Copied | Replaced | Merged | Moved | Deleted | Added
    }
}

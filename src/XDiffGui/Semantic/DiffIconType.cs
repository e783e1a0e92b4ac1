/*
 * Bit flags for diff icons, so one icon can combine kinds; for example, Changed | Moved is 2 + 8 =
 * 10.
 */
using System;

namespace XDiffGui.Semantic
{
    [Flags]
    public enum DiffIconType
    {
        None = 0,
        Added = 1,
        Changed = 2,
        Deleted = 4,
        Moved = 8,
        Renamed = 16,
    }
}

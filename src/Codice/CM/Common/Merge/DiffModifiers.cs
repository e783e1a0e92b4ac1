/*
 * Flags that change a diff; the lowest member is 2, so the bit value 1 has no name.
 */
using System;

namespace Codice.CM.Common.Merge
{
    [Flags]
    public enum DiffModifiers
    {
        None = 0,
        ReturnForApplying = 2,
        ExtendedMergeInfo = 4,
        IncludeChangedDirectories = 8,
        UseSecuredTrees = 16,
    }
}

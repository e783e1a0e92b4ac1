using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Bits 3, 8 to 11, 14 to 20, 30 and 31 are unused. EnsureNoDstChanges (bit 25) is declared
    /// before CreateShelve (bit 24); only the numbers count. There is no zero member, so an empty
    /// set is (MergeOptions)0.
    /// </summary>
    [Flags]
    public enum MergeOptions : uint
    {
        Recursive               = 1,
        Weight                  = 1 << 1,
        Manual                  = 1 << 2,
        Merge                   = 1 << 4,
        Cherrypick              = 1 << 5,
        Subtractive             = 1 << 6,
        Interval                = 1 << 7,
        KeepSource              = 1 << 12,
        KeepDestination         = 1 << 13,
        Forced                  = 1 << 21,
        UseSecuredTrees         = 1 << 22,
        StartingMerge           = 1 << 23,
        EnsureNoDstChanges      = 1 << 25,
        CreateShelve            = 1 << 24,
        SolveConflictsInServer  = 1 << 26,
        SkipMergeRulesCheck     = 1 << 27,
        MergeShelveInServer     = 1 << 28,
        MergeChangesetInServer  = 1 << 29,
    }
}

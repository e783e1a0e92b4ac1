/*
 * Flags for building a tree: recursive, directories only, and DontAllowPrune; None is 0.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum TreeOptions
    {
        None = 0,
        Recursive = 1,
        OnlyDirectories = 1 << 1,
        DontAllowPrune = 1 << 2,
    }
}

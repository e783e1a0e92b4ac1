/*
 * These flags combine, so IgnoreIndent | IgnoreEmptyLines is 0x3, while None, 0, sets no option.
 */
using System;

namespace Codice.CM.SemanticMerge
{
    [Flags]
    public enum CompareOptions
    {
        None = 0x0,
        IgnoreIndent = 0x1,
        IgnoreEmptyLines = 0x2,
        IgnoreFormat = 0x4
    }
}

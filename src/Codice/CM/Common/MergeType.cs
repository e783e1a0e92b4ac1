/*
 * Byte-backed merge kinds: merge, cherrypick, and their interval and subtractive variants,
 * numbered 0 to 4.
 */
namespace Codice.CM.Common
{
    public enum MergeType : byte
    {
        Merge,
        Cherrypicking,
        IntervalCherrypick,
        CherrypickSubtractive,
        IntervalCherrypickSubtractive,
    }
}

/*
 * Byte-backed merge strategy, with Weight as 0, Recursive as 1 and Manual as 2.
 */
namespace Codice.CM.Common
{
    public enum MergeStrategy : byte
    {
        Weight,
        Recursive,
        Manual
    }
}

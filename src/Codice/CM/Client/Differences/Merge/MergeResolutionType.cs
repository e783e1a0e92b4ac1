/*
 * Five merge resolution choices, numbered 0 to 4 in declaration order.
 */
namespace Codice.CM.Client.Differences.Merge
{
    public enum MergeResolutionType
    {
        OnlyOne,
        OnlySrc,
        OnlyDst,
        Try,
        Forced
    }
}

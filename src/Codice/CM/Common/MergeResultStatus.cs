/*
 * Outcomes of a merge calculation, numbered 0 to 7 in declaration order.
 */
namespace Codice.CM.Common
{
    public enum MergeResultStatus
    {
        AncestorCalculated,
        AncestorNotFound,
        MergeNotNeeded,
        AlreadySubtracted,
        MergeNotNeededAlreadyConnected,
        NotConnected,
        InvalidInterval,
        MergeToResultMergeNeeded,
    }
}

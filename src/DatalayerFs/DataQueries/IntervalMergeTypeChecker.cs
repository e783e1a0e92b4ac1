/*
 * Tells whether a link realization is one of the two interval cherry-pick link kinds, judged by
 * its exact link name.
 */
using Codice.CM.Common;

namespace DatalayerFs.DataQueries
{
    internal static class IntervalMergeTypeChecker
    {
        internal static bool IsIntervalMergeType(LinkRealizationInfo linkReal)
        {
            return linkReal.LinkName == "intervalcherrypick"
                || linkReal.LinkName == "intervalcherrypicksubtractive";
        }
    }
}

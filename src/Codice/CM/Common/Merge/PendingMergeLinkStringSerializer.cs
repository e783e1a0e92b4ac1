/*
 * Serializes pending merge links into one string: each link becomes comma-separated fields, and
 * the links are joined with ';'. Every changeset reference is qualified with the same repository
 * name and server. A null array gives an empty string.
 */
namespace Codice.CM.Common.Merge
{
    public static class PendingMergeLinkStringSerializer
    {
        public static string ConvertMergeLinksToString(
            PendingMergeLink[] pendingMergeLinks,
            string repName,
            string server)
        {
            if (pendingMergeLinks == null)
                return string.Empty;

            var mergeLinks = new string[pendingMergeLinks.Length];

            for (int i = 0; i < pendingMergeLinks.Length; i++)
            {
                mergeLinks[i] = GetMergeLinkAsString(pendingMergeLinks[i], repName, server);
            }

            return string.Join(";", mergeLinks);
        }

        private static string GetMergeLinkAsString(
            PendingMergeLink mergeLink,
            string repName,
            string server)
        {
            if (IsInterval(mergeLink))
            {
                // Interval types also carry the base changeset, e.g.
                // "mergetype:intervalcherrypick,base:10@rep:r@repserver:s,source:15@rep:r@repserver:s".
                return string.Format("mergetype:{0},base:{1}@rep:{3}@repserver:{4},source:{2}@rep:{3}@repserver:{4}",
                    GetMergeTypeString(mergeLink.MergeType),
                    mergeLink.BaseChangesetId,
                    mergeLink.SourceChangesetId,
                    repName,
                    server);
            }

            // e.g. a merge from changeset 15 gives "mergetype:merge,source:15@rep:r@repserver:s".
            return string.Format("mergetype:{0},source:{1}@rep:{2}@repserver:{3}",
                GetMergeTypeString(mergeLink.MergeType),
                mergeLink.SourceChangesetId,
                repName,
                server);
        }

        static bool IsInterval(PendingMergeLink mergeLink)
        {
            return mergeLink.MergeType == MergeType.IntervalCherrypick ||
                mergeLink.MergeType == MergeType.IntervalCherrypickSubtractive;
        }

        static string GetMergeTypeString(MergeType mergeType)
        {
            switch (mergeType)
            {
                case MergeType.Cherrypicking:
                    return CHERRY_PICK_LINK;
                case MergeType.CherrypickSubtractive:
                    return CHERRY_PICK_SUBSTRACTIVE_LINK;
                case MergeType.IntervalCherrypick:
                    return INTERVAL_CHERRY_PICK_LINK;
                case MergeType.IntervalCherrypickSubtractive:
                    return INTERVAL_CHERRY_PICK_SUBSTRACTIVE_LINK;
                case MergeType.Merge:
                    return MERGE_LINK;
                // A merge type not listed here leaves the mergetype field empty.
                default:
                    return string.Empty;
            }
        }

        const string MERGE_LINK = "merge";
        const string CHERRY_PICK_LINK = "cherrypick";
        const string INTERVAL_CHERRY_PICK_LINK = "intervalcherrypick";
        const string CHERRY_PICK_SUBSTRACTIVE_LINK = "cherrypicksubtractive";
        const string INTERVAL_CHERRY_PICK_SUBSTRACTIVE_LINK = "intervalcherrypicksubtractive";
    }
}

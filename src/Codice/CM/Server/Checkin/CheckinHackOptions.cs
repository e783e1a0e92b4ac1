/*
 * Reads and strips checkin options that travel as marker entries at the tail of a pending merge
 * link array. A marker is a link of the subtractive interval cherry-pick merge type whose source
 * and base changeset ids both equal -2 (skip the merge-needed check) or -1 (Gluon try-checkin).
 * The option getters walk the array backward and fold recognized markers into flag values.
 * GetCleanMergeLinks drops the trailing markers so that only real merge links are processed
 * further.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Checkin
{
    // CheckinOptions and TryCheckinOptions are declared in CheckinOptions.cs.

    public static class CheckinHackOptions
    {
        internal static TryCheckinOptions GetTryCheckinOptions(PendingMergeLink[] mergeLinks)
        {
            TryCheckinOptions result = TryCheckinOptions.None;

            if (mergeLinks == null || mergeLinks.Length == 0)
            {
                return result;
            }

            // The scan goes backward from the last link. It stops at the first link whose type is
            // not the marker type, so a real link earlier in the array ends the search. A link of
            // the marker type whose ids match neither marker is passed over, and the scan
            // continues.
            for (int n = mergeLinks.Length - 1; n >= 0; n--)
            {
                PendingMergeLink pendingMergeLink = mergeLinks[n];

                if (pendingMergeLink.MergeType != MergeType.IntervalCherrypickSubtractive)
                {
                    return result;
                }

                if (IsGluonTryCheckinOptionMergeLink(pendingMergeLink))
                {
                    result |= TryCheckinOptions.IsGluonTryCheckin;
                    continue;
                }

                if (IsSkipMergeNeededCheckOptionMergeLink(pendingMergeLink))
                {
                    result |= TryCheckinOptions.SkipCheckMergeNeeded;
                    continue;
                }
            }

            return result;
        }

        internal static CheckinOptions GetCheckinOptions(PendingMergeLink[] mergeLinks)
        {
            CheckinOptions result = CheckinOptions.None;

            if (mergeLinks == null || mergeLinks.Length == 0)
            {
                return result;
            }

            // Only the skip-merge-needed marker becomes a flag here. Gluon try-checkin markers are
            // passed over and add nothing.
            for (int n = mergeLinks.Length - 1; n >= 0; n--)
            {
                PendingMergeLink pendingMergeLink = mergeLinks[n];

                if (pendingMergeLink.MergeType != MergeType.IntervalCherrypickSubtractive)
                {
                    return result;
                }

                if (IsSkipMergeNeededCheckOptionMergeLink(pendingMergeLink))
                {
                    result |= CheckinOptions.SkipCheckMergeNeeded;
                    continue;
                }
            }

            return result;
        }

        internal static PendingMergeLink BuildSkipMergeNeededCheckOptionMergeLink()
        {
            // Passes the -2 skip marker twice, together with the marker merge type.
            return new PendingMergeLink(SKIP_MERGE_NEEDED_CHECK_OPTION, SKIP_MERGE_NEEDED_CHECK_OPTION, OPTION_MERGE_LINK_TYPE);
        }

        public static PendingMergeLink[] GetCleanMergeLinks(PendingMergeLink[] mergeLinks)
        {
            if (mergeLinks == null)
            {
                // A null input is returned as null, and an empty array is returned as the same
                // instance.
                return null;
            }

            if (mergeLinks.Length == 0)
            {
                return mergeLinks;
            }

            int numOptions = GetNumOptions(mergeLinks);

            if (numOptions == 0)
            {
                // When there are no trailing markers, the caller gets back the very same array,
                // not a copy.
                return mergeLinks;
            }

            // Markers are assumed to sit only at the tail, so keeping the leading Length minus
            // numOptions entries removes them. Example: [real, gluon(-1,-1), skip(-2,-2)] gives
            // numOptions 2 and a one-element result holding the real link.
            PendingMergeLink[] result = new PendingMergeLink[mergeLinks.Length - numOptions];
            Array.Copy(mergeLinks, result, result.Length);

            return result;
        }

        static int GetNumOptions(PendingMergeLink[] mergeLinks)
        {
            int result = 0;
            // Counts consecutive marker links from the end and stops at the first non-marker. A
            // marker that appears before a real link is therefore not counted.
            for (int i = mergeLinks.Length - 1; i >= 0; i--)
            {
                if (!IsOptionMergeLink(mergeLinks[i]))
                {
                    break;
                }
                result++;
            }
            return result;
        }

        static bool IsOptionMergeLink(PendingMergeLink mergeLink)
        {
            // The merge type is checked first, so a link of another type is never a marker, even
            // if its ids are -1 or -2.
            if (mergeLink.MergeType != OPTION_MERGE_LINK_TYPE)
            {
                return false;
            }

            if (IsSkipMergeNeededCheckOptionMergeLink(mergeLink) || IsGluonTryCheckinOptionMergeLink(mergeLink))
            {
                return true;
            }

            return false;
        }

        static bool IsSkipMergeNeededCheckOptionMergeLink(PendingMergeLink mergeLink)
        {
            return mergeLink.SourceChangesetId == SKIP_MERGE_NEEDED_CHECK_OPTION && mergeLink.BaseChangesetId == SKIP_MERGE_NEEDED_CHECK_OPTION;
        }

        static bool IsGluonTryCheckinOptionMergeLink(PendingMergeLink mergeLink)
        {
            return mergeLink.SourceChangesetId == GLUON_TRY_CHECKIN_OPTION && mergeLink.BaseChangesetId == GLUON_TRY_CHECKIN_OPTION;
        }
        const MergeType OPTION_MERGE_LINK_TYPE = MergeType.IntervalCherrypickSubtractive;
        const long SKIP_MERGE_NEEDED_CHECK_OPTION = -2;
        const long GLUON_TRY_CHECKIN_OPTION = -1;
    }
}

/*
 * Builds the exception thrown when a checkin needs a merge first. It logs the changeset numbers
 * involved, then describes each changeset as "branch#number" when both changesets can be found. If
 * either lookup fails, it falls back to the bare numbers.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    internal static class MergeNeededExceptionBuilder
    {
        internal static CmMergeNeededException BuildMergeNeededException(
            RepId repId,
            long loadedCset,
            long headCset)
        {
            string log = string.Format(
                "A merge is needed from cset {0} to cset {1} in order to checkin",
                loadedCset, headCset);

            ItemHandler.log.InfoFormat(log);

            ChangesetInfo headInfo = GetChangesetInfo(repId, headCset);
            ChangesetInfo loadedInfo = GetChangesetInfo(repId, loadedCset);

            // If either changeset cannot be found, both sides are reported by number alone, so the
            // exception can still be built.
            if (headInfo == null || loadedInfo == null)
                return new CmMergeNeededException(headCset.ToString(), loadedCset.ToString());

            string headSpec = ResolveBranchName.GetBranchName(repId, headInfo.BranchId)
                + "#" + headCset.ToString();
            string loadedSpec = ResolveBranchName.GetBranchName(repId, loadedInfo.BranchId)
                + "#" + loadedCset.ToString();

            return new CmMergeNeededException(headSpec, loadedSpec);
        }

        static ChangesetInfo GetChangesetInfo(RepId repId, long csNumber)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(repId, csNumber);
        }
    }
}

/*
 * Filters review comments by location spec without reading spec text per row. Build scans the
 * repository's review comment specs file with NameReader.ReadOffsets, collecting the offsets of
 * names accepted by the predicate. Matches then only checks whether a row's LocationSpecOffset is
 * in that set, so when no name passes, no row matches.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentLocationCondition : IFindCondition<ReviewCommentRow>
    {
        /// <summary>
        /// Private, so instances come only from Build with a precomputed offset set.
        /// </summary>
        private FindByReviewCommentLocationCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        internal static IFindCondition<ReviewCommentRow> Build(
            uint orgId,
            RepId repId,
            System.Func<string, bool> commentLocationCondition,
            StorageFiles storageFiles)
        {
            HashSet<long> nameOffsets = NameReader.ReadOffsets(
                commentLocationCondition,
                storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
            return new FindByReviewCommentLocationCondition(nameOffsets);
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mNameOffsets.Contains(current.LocationSpecOffset);
        }

        private HashSet<long> mNameOffsets;
    }
}

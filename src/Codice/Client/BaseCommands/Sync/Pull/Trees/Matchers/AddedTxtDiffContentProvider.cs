/*
 * Supplies the size and diff-comparable text of added nodes to the file similarity calculator. The
 * text comes either from a newly written file, whose disk path is in the checkin data, or from a
 * reused Plastic revision that is obtained through the cached downloader.
 * DownloadAllReusedRevisionData registers the disk path of every reused revision among the
 * candidates and then triggers one DownloadAll for the whole batch. Built comparables are kept in
 * an LRU cache keyed by disk path.
 */
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class AddedTxtDiffContentProvider
        : FileSimilarityCalculator.ITxtContentInfoProvider<TreeChangedNode>
    {
        internal AddedTxtDiffContentProvider(
            IPlasticCachedDownloader reusedRevisionContentdownloader,
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder)
        {
            mReusedRevisionContentdownloader = reusedRevisionContentdownloader;
            mDiffComparableBuilder = diffComparableBuilder;
        }

        public long GetSize(TreeChangedNode added)
        {
            // The size is read from the added node's checkin data.
            return added.CheckinData.Size;
        }

        public IDiffComparable GetDiffComparable(TreeChangedNode added)
        {
            string addedTxt = GetAddedData(added);

            IFileDiffComparable result;
            // The cache key is the disk path, so added nodes that resolve to the same path share
            // one comparable.
            if (mAddedDiffComparableCache.TryGetTextFile(addedTxt, out result))
                return result;

            result = mDiffComparableBuilder.BuildDiffComparable(
                addedTxt, FileDiff.CHANGES_PER_UNIT_MOCK_HASH);
            mAddedDiffComparableCache.SetTextFile(addedTxt, result);
            return result;
        }

        internal void DownloadAllReusedRevisionData(
            System.Collections.Generic.IList<TreeChangedNode> addedCandidates)
        {
            foreach (TreeChangedNode added in addedCandidates)
            {
                // Only reused-revision checkins need downloading; new-data checkins already carry
                // a disk path.
                if (!(added.CheckinData is GitPullerReusedRevisionCheckinData))
                    continue;

                mReusedRevisionContentdownloader.GetDataDiskPath(
                    ((GitPullerReusedRevisionCheckinData)added.CheckinData).ReusedRevision);
            }

            mReusedRevisionContentdownloader.DownloadAll();
        }

        string GetAddedData(TreeChangedNode added)
        {
            if (added.CheckinData is GitPullerNewDataCheckinData)
                return ((GitPullerNewDataCheckinData)added.CheckinData).DiskPath;

            // Any checkin data that is not new data is cast directly to the reused-revision type,
            // so another type would throw InvalidCastException.
            GitPullerReusedRevisionCheckinData reusedRevisionData =
                        (GitPullerReusedRevisionCheckinData)added.CheckinData;

            string addedPath = mReusedRevisionContentdownloader.GetDataDiskPath(
                reusedRevisionData.ReusedRevision);
            return addedPath;
        }

        /// <summary>
        /// Each provider instance owns its own cache, and both of its limits are fixed here.
        /// </summary>
        readonly CandidateTextFileLruCache mAddedDiffComparableCache =
            new CandidateTextFileLruCache(51200, 10485760);

        readonly SimilarityMatcherTxtDiffComparableBuilder mDiffComparableBuilder;
        readonly IPlasticCachedDownloader mReusedRevisionContentdownloader;
    }
}

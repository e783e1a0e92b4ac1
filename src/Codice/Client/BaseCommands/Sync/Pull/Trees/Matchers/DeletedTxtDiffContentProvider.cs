/*
 * Supplies the size and diff-comparable text of a deleted node to the similarity calculator,
 * downloading the deleted revision's data the first time it is needed. The comparable is memoized
 * in a single field regardless of which node is passed. The caller must therefore call
 * ResetDiffComparable before moving on to another deleted node, or the previous node's content is
 * returned again.
 */
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class DeletedTxtDiffContentProvider
        : FileSimilarityCalculator.ITxtContentInfoProvider<TreeChangedNode>
    {
        internal DeletedTxtDiffContentProvider(
            IPlasticCachedDownloader deletedContentdownloader,
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder)
        {
            mDiffComparableBuilder = diffComparableBuilder;
            mDeletedContentdownloader = deletedContentdownloader;
        }

        public long GetSize(TreeChangedNode deleted)
        {
            // The size comes from the deleted node's revision info, whereas added nodes read it
            // from checkin data.
            return deleted.RevInfo.Size;
        }

        public IDiffComparable GetDiffComparable(TreeChangedNode deleted)
        {
            if (mDiffComparable == null)
            {
                string deletedPath = mDeletedContentdownloader.GetDataDiskPath(deleted.RevInfo);
                // The download runs right away because the path is used on the next step to build
                // the comparable.
                mDeletedContentdownloader.DownloadAll();

                mDiffComparable = mDiffComparableBuilder.BuildDiffComparable(
                    deletedPath, FileDiff.CHANGES_PER_UNIT_BASE_MOCK_HASH);
            }

            return mDiffComparable;
        }

        internal void ResetDiffComparable()
        {
            mDiffComparable = null;
        }

        IDiffComparable mDiffComparable;
        readonly SimilarityMatcherTxtDiffComparableBuilder mDiffComparableBuilder;
        readonly IPlasticCachedDownloader mDeletedContentdownloader;
    }
}

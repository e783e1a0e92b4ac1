/*
 * Converts an ordered list of changesets into git commits and saves each changeset's commit SHA,
 * along with the mappings of its tree revisions, in the sync storage. For each changeset it
 * fetches the tree, converts it to a foreign tree, downloads and prepares the files, updates
 * submodule data and hashes the commit through GitMapper. Downloaded files are removed after each
 * changeset. CancelToken lets another thread stop the loop between these steps.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Codice.LogWrapper;

using Codice.Foreign;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;

namespace Codice.GitRepo
{
    internal static class GitMappingsCalculator
    {
        internal class CancelToken
        {
            /// <summary>
            /// Any thread may call this; the counter only grows, so the token cannot be reset.
            /// </summary>
            internal void CancelOperation()
            {
                Interlocked.Increment(ref mCancelValue);
            }

            internal bool IsCanceled()
            {
                return Interlocked.Read(ref mCancelValue) > 0;
            }

            long mCancelValue;
        }

        internal static void ExportMappings(
            RepositoryInfo repInfo,
            IList<ChangesetInfo> changesets,
            IList<MergeLink> merges,
            GitXlinkTranslator xlinkTranslator,
            SyncStorage storage,
            CancelToken cancelToken)
        {
            if (changesets == null || changesets.Count == 0)
                return;

            GitMapper mapper = new GitMapper(storage.GetObjectsFolder());

            SyncFileDownloader fileDownloader = new SyncFileDownloader(repInfo);
            RevisionTreeMapper treeRevisionTreeMapper = new RevisionTreeMapper(storage);

            GitXlinkPusher xlinkPusher = new GitXlinkPusher(fileDownloader, xlinkTranslator);

            ChangesetList changesetList = new ChangesetList(changesets, merges);

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // The zero root revision is read once and reused for every changeset's foreign tree.
            long lZeroRootRevId = GitExportChangesetOperations.GetZeroRootRevId(
                itemHandler, repInfo.Id);

            ForeignTreeBuilder foreignTreeBuilder = ForeignTreeBuilder.BuildForGitServer(
                storage, xlinkTranslator, fileDownloader, lZeroRootRevId, repInfo.Name);

            int iTotalChangesetCount = changesetList.GetChangesetCount();

            int iChangesetCount = 1;
            while (changesetList.HasMoreChangeset())
            {
                if (cancelToken.IsCanceled())
                    return;

                ChangesetInfo changesetInfo = changesetList.NextChangeset();

                mLog.InfoFormat("Going to calculate mappings for cs:{0} ({1}/{2})",
                    changesetInfo.ChangesetId, iChangesetCount++, iTotalChangesetCount);

                TreeNode tree = itemHandler.GetPartialChangesetTree(
                    repInfo.Id, changesetInfo.ChangesetId).Data;

                // Cancellation is checked after each fetch and before the downloads; later, when
                // files are already on disk, they are removed before returning.
                if (cancelToken.IsCanceled())
                    return;

                TreeForeignNode foreignTree = foreignTreeBuilder.BuildForeignTree(tree);

                fileDownloader.DownloadAll();

                GitExportChangesetOperations.ConvertSymlinks(foreignTreeBuilder.Symlinks);

                if (cancelToken.IsCanceled())
                {
                    fileDownloader.RemoveDownloadedFiles();
                    return;
                }

                xlinkPusher.UpdateGitModules(foreignTree, tree);

                GitCommit commit = GitExportChangesetOperations.BuildGitCommit(storage, changesetInfo, changesetList);

                string commitSha = mapper.CalculateMappings(commit, foreignTree);

                // Revision mappings are saved before the changeset mapping, so a changeset that
                // has a commit SHA also has its tree revisions mapped.
                treeRevisionTreeMapper.MapTrees(tree, foreignTree, null);

                storage.SavePushedChangesetMapping(changesetInfo.ChangesetId, commitSha);

                fileDownloader.RemoveDownloadedFiles();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}

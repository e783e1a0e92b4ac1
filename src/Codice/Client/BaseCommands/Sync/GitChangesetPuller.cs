/*
 * Imports a list of Git commits as Plastic changesets, one at a time in list order, skipping any
 * commit whose revision already has a changeset mapping in sync storage. For each commit it
 * resolves the parent and merge-source changesets through storage mappings and fetches the Git
 * tree. It then either checks in a changeset without changes or uploads changed data and checks in
 * a computed change tree. After each checkin the tree mapper receives the resulting tree and
 * storage records the commit-to-changeset mapping, while the last commit per branch is kept in
 * memory and written to storage only if the pull fails. Step timings accumulate in the shared
 * SyncTimer, which is printed at the end.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.LogWrapper;


namespace Codice.Client.BaseCommands.Sync
{
    public class GitChangesetPuller
    {
        /// <summary>
        /// Receives each checked-in Plastic tree with its Git tree; reusedToAddedRevs is null for
        /// commits checked in without changes.
        /// </summary>
        public interface ICommitTreeMapper {
            void MapTrees(
                string commit,
                TreeNode tree,
                TreeForeignNode foreignTree,
                Dictionary<string, long> reusedToAddedRevs);
        }

        /// <summary>
        /// The item handler comes from the connection for the repository's server and is shared by
        /// the checkin importer and the data uploader.
        /// </summary>
        public GitChangesetPuller(
            RepositoryInfo repInfo,
            IGitPuller puller,
            string blobPreloadPath,
            GitXlinkTranslator xlinkTranslator,
            SyncStorage storage,
            GitBranchResolver branchResolver,
            DiffOptions diffOptions,
            StatusContainer status,
            SyncCommit.PlasticOwnerType ownerType)
        {
            mRepInfo = repInfo;
            mPuller = puller;
            mPreloadedBlobsPath = blobPreloadPath;
            mXlinkTranslator = xlinkTranslator;
            mSyncStorage = storage;
            mBranchResolver = branchResolver;
            mDiffOptions = diffOptions;
            mStatusContainer = status;

            mRevisionTreeRetriever = new PlasticRevisionTreeRetriever(repInfo);
            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);
            mCheckinImporter = new CheckinImporter(repInfo, mItemHandler);
            mTreeLoader = new TreeLoader(mRepInfo);
            mOwnerType = ownerType;
        }

        /// <summary>
        /// Processes commits strictly in list order, so a commit's parent must already be mapped,
        /// either by an earlier sync or earlier in this list; otherwise GetTreeNode throws for
        /// commits whose tree has to be calculated.
        /// </summary>
        public void PullCommits(
            List<GitCommit> foreignCsetsToPull,
            ICommitTreeMapper treeMapper)
        {
            try
            {
                SyncPhase phase = new SyncPhase(
                    PhaseIdentifier.Importing,
                    "BISYNC_PULLING_CHANGESETS",
                    foreignCsetsToPull.Count);

                mStatusContainer.Push(phase);

                // Counts commits skipped because they were already imported; reported when the
                // phase completes.
                int numDiscarded = 0;

                for (int i = 0; i < foreignCsetsToPull.Count; i++)
                {
                    // Progress is 1-based: the third commit (i = 2) reports 3.
                    phase.SetCurrentStatus(i + 1);

                    GitCommit gitCommit = foreignCsetsToPull[i];

                    if (IsAlreadyImported(gitCommit))
                    {
                        numDiscarded++;
                        continue;
                    }

                    mLog.InfoFormat("Going to pull commit '{0}' ({1}/{2})",
                        gitCommit.Revision, i, foreignCsetsToPull.Count);

                    int beginCommitPull = Environment.TickCount;

                    PullCommit(gitCommit, treeMapper);

                    SyncTimer.Get().UpdateTimer(
                        SyncTimer.SyncTimerTypes.PullCommits,
                        beginCommitPull);

                    LogPullCommitTimers.Log(gitCommit.Revision);

                    // Runs only for commits actually pulled, so if the first commit is skipped the
                    // repository date is not reset.
                    PostPullOperations(gitCommit, i);
                }

                phase.SetAsCompletedWithDiscarded(numDiscarded);
            }
            catch
            {
                SaveCurrentBranchMappings();
                throw;
            }
            finally
            {
                // Timers are printed whether the pull succeeded or failed.
                SyncTimer.Get().Print();
            }
        }

        /// <summary>
        /// Builds fresh per-commit download caches and releases them in the finally block, so
        /// cached data never carries over to the next commit.
        /// </summary>
        void PullCommit(GitCommit c, ICommitTreeMapper treeMapper)
        {
            IPlasticCachedDownloader plasticCachedDownloader =
                new PlasticCachedDownloader(mRepInfo);

            IGitCachedDataPuller gitCachedPuller = BuildCachedDataPuller(
                mPreloadedBlobsPath, mPuller);

            try
            {
                long parentCset = GetParent(c);
                TreeForeignNode gitTree = GetForeignTree(c.Revision);
                IList<long> mergeSourceCsets = GetMergeSources(c);

                // A reference tree is already mapped to a Plastic revision, so its root revision
                // is read from storage and nothing is calculated or uploaded.
                if (gitTree != null && gitTree.IsReference)
                {
                    CheckInResult returnedData = CheckingCommitWithoutChanges(
                        c, parentCset,
                        GetRootRevisionId(gitTree.Revision),
                        mergeSourceCsets);

                    MapCheckinResult(c, returnedData, gitTree, treeMapper, null);
                    return;
                }

                // Loads the Plastic tree of the Git parent; a commit with no parent (NO_REVISION)
                // gets the tree of changeset 0.
                TreeNode plasticParentTree = GetTreeNode(c.Parent);
                GitTreePuller.Result calculatedPlasticTrees = CalculatePlasticTrees(
                    plasticParentTree, gitTree, mergeSourceCsets,
                    plasticCachedDownloader, gitCachedPuller);

                // A null change tree means the calculated trees hold no changes, so the changeset
                // points at the existing root revision of the server tree.
                if (calculatedPlasticTrees.PlasticTrees.ChgTree == null)
                {
                    CheckInResult returnedData = CheckingCommitWithoutChanges(
                        c, parentCset,
                        calculatedPlasticTrees.PlasticTrees.ServerTree.RevInfo.Id,
                        mergeSourceCsets);

                    MapCheckinResult(c, returnedData, gitTree, treeMapper, null);
                    return;
                }

                CheckInResult result = CheckinCommitWithChanges(
                    c, parentCset, plasticParentTree, mergeSourceCsets,
                    calculatedPlasticTrees.PlasticTrees);

                // Only this path passes the reused-to-added revision map to the tree mapper.
                MapCheckinResult(c, result, gitTree, treeMapper,
                    calculatedPlasticTrees.ReusedToAddedRevisions);
            }
            finally
            {
                plasticCachedDownloader.Clear();
                // The cached puller is disposed only when its type implements IDisposable.
                if (gitCachedPuller is IDisposable)
                    (gitCachedPuller as IDisposable).Dispose();
            }
        }

        static IGitCachedDataPuller
            BuildCachedDataPuller(
            string preloadedBlobsPath,
            IGitPuller gitPuller)
        {
            return new GitCachedDataPuller(gitPuller);
        }

        /// <summary>
        /// Calculates the change tree and server tree from the Git tree, the parent tree and the
        /// merge sources; storage mappings reach the tree puller through RevisionTranslator.
        /// </summary>
        GitTreePuller.Result CalculatePlasticTrees(
            TreeNode plasticParentTree,
            TreeForeignNode gitTree,
            IList<long> mergeSourceCsets,
            IPlasticCachedDownloader plasticCachedDownloader,
            IGitCachedDataPuller gitCachedPuller)
        {
            int dirTreesApplyTime = Environment.TickCount;

            GitTreePuller.Result result = GitTreePuller.PullGitTree(
                gitTree,
                plasticParentTree,
                mergeSourceCsets,
                mDiffOptions,
                new RevisionTranslator(mSyncStorage),
                mRevisionTreeRetriever,
                plasticCachedDownloader,
                gitCachedPuller,
                mXlinkTranslator,
                mTreeLoader);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.ApplyChanges,
                dirTreesApplyTime);

            return result;
        }

        /// <summary>
        /// Checks in a changeset whose root is an existing revision, so no data is uploaded and no
        /// merges are calculated.
        /// </summary>
        CheckInResult CheckingCommitWithoutChanges(
            GitCommit c,
            long parent,
            long rootRevId,
            IList<long> mergeSourceCsets)
        {
            int beginCheckin = Environment.TickCount;

            CheckinSource checkinSource = BuildCheckinSource(
                c.Comment,
                GetTimestamp(c),
                parent,
                BuildPendingMergeLinks(mergeSourceCsets));

            CheckInResult checkinResult = mCheckinImporter.PerformCheckin(
                checkinSource,
                rootRevId,
                c.Revision.ToString(),
                GetBranchId(c, parent),
                GetOwner(c));

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges,
                beginCheckin);

            return checkinResult;
        }

        /// <summary>
        /// The order matters: data is uploaded before checkin, revision merges are calculated on
        /// the change tree with the same merge links that go into the checkin source, and only
        /// after checkin is the server tree updated from the result and saved.
        /// </summary>
        CheckInResult CheckinCommitWithChanges(
            GitCommit c,
            long parentCset,
            TreeNode parentTree,
            IList<long> mergeSourceCsets,
            GitTreePuller.PlasticTrees plasticTrees)
        {
            int beginDataUpload = Environment.TickCount;

            GitDataUploader.UploadChangedData(
                mRepInfo, plasticTrees.ChgTree, mItemHandler);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.UploadData, beginDataUpload);

            // The same variable is reused to time each later step separately.
            beginDataUpload = Environment.TickCount;

            PendingMergeLink[] mergeLinks = BuildPendingMergeLinks(mergeSourceCsets);

            GitRevisionMergesCalculator.CalculateRevisionMerges(
                plasticTrees.ChgTree,
                parentTree,
                mergeLinks,
                mTreeLoader);

            CheckinSource checkinSource = BuildCheckinSource(
                c.Comment,
                GetTimestamp(c),
                parentCset,
                mergeLinks);
            
            CheckInResult result = mCheckinImporter.PerformCheckin(
                checkinSource,
                plasticTrees.ChgTree,
                c.Revision,
                GetBranchId(c, parentCset),
                GetOwner(c));

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges,
                beginDataUpload);

            TreeNode ciTree = result.Tree.Data;

            beginDataUpload = Environment.TickCount;

            GitPlasticResultTreeUpdater.UpdateTreeWithCiResult(
                plasticTrees.ServerTree, ciTree);

            mTreeLoader.SaveTree(plasticTrees.ServerTree);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.UpdateTree, beginDataUpload);

            return result;
        }

        void MapCheckinResult(
            GitCommit c,
            CheckInResult ciResult,
            TreeForeignNode gitTree,
            ICommitTreeMapper treeMapper,
            Dictionary<string, long> reusedToAddedRevs)
        {
            int beforeRevisionMapping = Environment.TickCount;

            // The checkin result may carry no tree; the mapper then receives null.
            TreeNode ciTree = null;
            if (ciResult.Tree != null)
                ciTree = ciResult.Tree.Data;

            // Without a Git tree no revision mapping is done, but the changeset mapping is still
            // saved.
            if (gitTree != null)
                treeMapper.MapTrees(c.Revision, ciTree, gitTree, reusedToAddedRevs);

            MapChangeset(c, ciResult);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.MapRevisions,
                beforeRevisionMapping);
        }

        /// <summary>
        /// -1 is storage's not-found value; a reference commit whose tree was never mapped cannot
        /// be imported, so this throws.
        /// </summary>
        long GetRootRevisionId(string foreignTree)
        {
            long revId = mSyncStorage.GetRevisionMapping(foreignTree);

            if (revId == -1)
                throw new Exception("Error importing reference commit: Referenced tree not found.");

            return revId;
        }

        void MapChangeset(
            GitCommit c,
            CheckInResult ciResult)
        {
            int beforeChangesetMapping = Environment.TickCount;

            mSyncStorage.SavePulledChangesetMapping(
                ciResult.CreatedChangesetId, c);

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.MapChangeset,
                beforeChangesetMapping);

            // Records the latest pulled commit per branch; later commits overwrite earlier ones,
            // e.g. commits A then B on branch 5 leave 5 -> B.
            long branchId = mBranchResolver.GetBranchId(c.Revision, -1);
            mCurrentBranchMappings[branchId] = c.Revision;
        }

        /// <summary>
        /// Unlike GetParent, an unmapped revision is an error here unless it is NO_REVISION, which
        /// falls back to changeset 0.
        /// </summary>
        TreeNode GetTreeNode(string rev)
        {
            int beforeGetTrees = Environment.TickCount;

            long changeset = mSyncStorage.GetChangesetMapping(rev);

            if (changeset == -1)
            {
                if (rev != ForeignRevision.NO_REVISION)
                    throw new Exception(
                        string.Format(
                            Localization.GetString("BISYNC_COMMIT_NOT_FOUND"), rev));
                changeset = 0;
            }

            TreeNode result = mTreeLoader.LoadTree(changeset);

            SyncTimer.Get().UpdateTimer(
               SyncTimer.SyncTimerTypes.GetTrees, beforeGetTrees);

            // A missing tree is only logged; the caller receives null.
            if (result == null)
            {
                mLog.ErrorFormat(
                    Localization.GetString("BISYNC_TREE_NOT_RETRIEVED"), changeset);
                return null;
            }

            return result;
        }

        TreeForeignNode GetForeignTree(string rev)
        {
            int beforeGetForeignTrees = Environment.TickCount;

            TreeForeignNode result = mPuller.GetForeignTree(rev);

            SyncTimer.Get().UpdateTimer(
               SyncTimer.SyncTimerTypes.GetForeignTrees, beforeGetForeignTrees);

            if (result == null)
            {
                mLog.ErrorFormat(
                    Localization.GetString("BISYNC_FOREIGN_TREE_NOT_RETRIEVED"), rev);
                return null;
            }

            return result;
        }

        /// <summary>
        /// A missing or unmapped parent both yield changeset 0 instead of throwing.
        /// </summary>
        long GetParent(GitCommit c)
        {
            if (ForeignRevision.IsNullOrEmpty(c.Parent))
                return 0;

            long result = mSyncStorage.GetChangesetMapping(c.Parent);

            if (result != -1)
                return result;

            return 0;
        }

        /// <summary>
        /// Merge parents without a changeset mapping are silently dropped, e.g. Merges [x, y] with
        /// only y mapped gives [changeset of y].
        /// </summary>
        long[] GetMergeSources(GitCommit commit)
        {
            if (commit.Merges == null)
                return new long[0];

            List<long> result = new List<long>();

            foreach (string revision in commit.Merges)
            {
                long changeset = mSyncStorage.GetChangesetMapping(revision);

                if (changeset != -1)
                    result.Add(changeset);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Iteration 0 is the first index of the list; the repository date is reset to that
        /// commit's timestamp. Clear releases the commit's data once it is imported.
        /// </summary>
        void PostPullOperations(GitCommit c, int iteration)
        {
            if (iteration == 0)
                mCheckinImporter.ResetRepositoryDate(GetTimestamp(c));

            c.Clear();
        }

        /// <summary>
        /// A commit counts as imported when its revision already has a changeset mapping.
        /// </summary>
        bool IsAlreadyImported(GitCommit c)
        {
            if (mSyncStorage.GetChangesetMapping(c.Revision) != -1)
            {
                mLog.InfoFormat(
                    Localization.GetString("BISYNC_COMMIT_DISCARDED"), c.Revision);
                return true;
            }
            return false;
        }

        long GetBranchId(GitCommit c, long parentCset)
        {
            return mBranchResolver.GetBranchId(c.Revision, parentCset);
        }

        /// <summary>
        /// Owner type chooses author or committer; GetTimestamp makes the same choice, so owner and
        /// date always come from the same identity.
        /// </summary>
        string GetOwner(GitCommit c)
        {
            if (mOwnerType == SyncCommit.PlasticOwnerType.Author)
                return c.AuthorInfo.Name;

            return c.CommitterInfo.Name;
        }

        long GetTimestamp(GitCommit c)
        {
            GitCommit.UserInfo userInfo = (mOwnerType == SyncCommit.PlasticOwnerType.Author) ?
                c.AuthorInfo : c.CommitterInfo;

            // UtcTicks counts 100-nanosecond intervals since 0001-01-01 UTC.
            return userInfo.Timestamp.UtcTicks;
        }

        /// <summary>
        /// Each source becomes a Merge link with the first constructor argument set to -1; a null
        /// list gives null, an empty list gives an empty array.
        /// </summary>
        PendingMergeLink[] BuildPendingMergeLinks(IList<long> mergeSourceCsets)
        {
            if (mergeSourceCsets == null)
                return null;

            List<PendingMergeLink> result = new List<PendingMergeLink>();

            foreach (long source in mergeSourceCsets)
            {
                MergeType type = MergeType.Merge;
                result.Add(new PendingMergeLink(-1, source, type));
            }

            return result.ToArray();
        }

        /// <summary>
        /// For each branch id, stores the reference name of its last pulled commit together with
        /// that commit's current changeset mapping.
        /// </summary>
        void SaveCurrentBranchMappings()
        {
            foreach (KeyValuePair<long, string> mapping in mCurrentBranchMappings)
            {
                string branch = mBranchResolver.GetReferenceName(mapping.Value);
                long cset = mSyncStorage.GetChangesetMapping(mapping.Value);
                mSyncStorage.SaveBranchMapping(mapping.Key, branch, cset);
            }
        }

        /// <summary>
        /// Ticks are cast to ulong for the checkin source; the comment passes through
        /// CheckinImporter.GetComment before it is stored.
        /// </summary>
        CheckinSource BuildCheckinSource(
            string comment,
            long utcTicks,
            long parentCset,
            PendingMergeLink[] mergelinks)
        {
            int beginCheckinSourceBuild = Environment.TickCount;

            CheckinSource cs = new CheckinSource();

            cs.pendingMergeLinks = new SerializedPendingMergeLinks(mergelinks);
            cs.utcTimeTicks = (ulong)utcTicks;
            cs.comment = CheckinImporter.GetComment(comment);
            cs.parentCset = parentCset;

            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.CheckInChanges,
                beginCheckinSourceBuild);

            return cs;
        }

        /// <summary>
        /// Adapts sync storage to IRevisionTranslator, mapping between Plastic revision ids and
        /// foreign revisions in both directions.
        /// </summary>
        class RevisionTranslator : IRevisionTranslator
        {
            internal RevisionTranslator(SyncStorage storage)
            {
                mSyncStorage = storage;
            }

            public string GetForeignRevision(long revId)
            {
                return mSyncStorage.GetRevisionMapping(revId);
            }

            public long GetRevisionId(string rev)
            {
                return mSyncStorage.GetRevisionMapping(rev);
            }

            SyncStorage mSyncStorage;
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
        SyncStorage mSyncStorage;
        IGitPuller mPuller;
        GitBranchResolver mBranchResolver;

        /// <summary>
        /// Branch id to last pulled commit revision; written only in MapChangeset and read only
        /// when a pull fails.
        /// </summary>
        Dictionary<long, string> mCurrentBranchMappings = new Dictionary<long, string>();

        IRevisionTreeRetriever mRevisionTreeRetriever;
        StatusContainer mStatusContainer;
        RepositoryInfo mRepInfo;
        CheckinImporter mCheckinImporter;
        IItemHandler mItemHandler;
        TreeLoader mTreeLoader;
        SyncCommit.PlasticOwnerType mOwnerType;
        GitXlinkTranslator mXlinkTranslator;
        DiffOptions mDiffOptions;
        string mPreloadedBlobsPath;
    }
}

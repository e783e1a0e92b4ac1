/*
 * Serves one exported repository to the git protocol: it imports pushed pack files into sync
 * storage, and for fetches it lists branch and tag references and builds pack files from
 * changesets. A push enters through Commands, which verifies and opens the pack and splits the ref
 * commands into heads and tags. It then reads commits through GitPackage and GitPuller and hands
 * them to ImportGitPackage under a per-repository storage lock. Fetches use ListReferences,
 * LookupCommit and GetPackFile, which read changeset, branch and tag mappings from the "git" sync
 * storage keyed by the repository GUID. ListReferences also records branches whose head has no
 * mapping, and the push path checks pushed commits against that list, so ListReferences must have
 * run on the same instance first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using LibGit2Sharp;

using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.CM.Common.Sync;
using Codice.Foreign;
using Codice.GitRepo.Pack;

namespace Codice.GitRepo
{
    class RepositoryProxy : IRepositoryProxy
    {
        internal RepositoryProxy(
            RepositoryInfo repInfo,
            Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator translator,
            DiffOptions diffOptions)
        {
            mRepInfo = repInfo;
            mGitXlinkTranslator = translator;
            mDiffOptions = diffOptions;
        }

        //Push
        public IEnumerable<CommandResult> Commands(
            IEnumerable<PktCommand> commands, string idxpath)
        {
            string packPath = CleanPackagePath(idxpath);

            // Both the .idx and .pack checksums are checked before anything is read, so a damaged
            // upload fails before any storage is touched.
            VerifyPackFilesIntegrity(packPath);

            // Unsupported refs already get a failed result here and take no part in the import
            // below.
            UpdatedReferencesCalculator.UpdatedReferences updatedReferences =
                UpdatedReferencesCalculator.CalculateUpdatedReferences(commands);

            // The database is disposed before GitPackFilesDisposer removes the pack files, on
            // success and on failure alike.
            LibGit2Sharp.ObjectDatabase objDatabase = new LibGit2Sharp.ObjectDatabase(packPath);
            try
            {
                GitPackage gitPackage = new GitPackage(objDatabase);
                CommitList commitList = gitPackage.ReadPackage(
                    updatedReferences.Heads, updatedReferences.Tags);

                // The puller is disposed when the import ends, whether or not it throws.
                using (GitPuller gitPuller = new GitPuller(gitPackage))
                {
                    ImportGitPackage(gitPuller, commitList,
                        updatedReferences.HeadsRefs, updatedReferences.TagsRefs, objDatabase, idxpath);
                }
            }
            finally
            {
                objDatabase.Dispose();
                GitPackFilesDisposer.Dispose(packPath);
            }

            // Results are returned only if the import finished without throwing; each keeps the
            // outcome set by UpdatedReferencesCalculator, in the order the commands arrived.
            return updatedReferences.ResultCommands;
        }

        /// <summary>
        /// Maps the wanted and common commits to changeset ids and walks the changesets between
        /// them. It then sorts them and packs them into a temporary file whose path is returned;
        /// the caller owns that file.
        /// </summary>
        public string GetPackFile(
           IEnumerable<LibGit2Sharp.ObjectId> wants,
           IEnumerable<LibGit2Sharp.ObjectId> common,
           LibGit2Sharp.PackBuilderProgress progress)
        {
            ExportProgressUpdater exportProgressUpdater = null;
            ReadonlySyncStorage readonlyStorage = ReadonlySyncStorage.Build("git", mRepInfo.GUID);

            try
            {
                List<long> commonMappedCsets = new List<long>();

                foreach (LibGit2Sharp.ObjectId common_id in common)
                {
                    commonMappedCsets.Add(readonlyStorage.GetChangesetMapping(common_id.Sha));
                }

                List<long> wantMappedCsets = new List<long>();
                foreach (LibGit2Sharp.ObjectId want_id in wants)
                {
                    mLog.DebugFormat("want (rep:{0}) {1}", mRepInfo.Name, want_id.Sha);

                    wantMappedCsets.Add(readonlyStorage.GetChangesetMapping(want_id.Sha));
                }

                ChangesetWalkOptions walkOptions = new ChangesetWalkOptions();
                walkOptions.AlreadyMappedCsetIds = readonlyStorage.GetAllChangesetIdsMapped();
                walkOptions.SkipUnlinkedCsets = true;

                ChangesetWalkResult walkResult =
                    ServiceHandlers.GetItemHandler().GetUnlinkedFromBaseChangesets(
                        mRepInfo.Id, commonMappedCsets, wantMappedCsets, walkOptions);

                StatusContainer statusContainer = new StatusContainer();

                // A thread-pool item reports progress from the StatusContainer that is also passed
                // to the pack builder; Finish in the finally block stops it even when packing
                // throws.
                exportProgressUpdater = new ExportProgressUpdater(statusContainer, progress);
                ThreadPool.QueueUserWorkItem(exportProgressUpdater.UpdateProgress);

                // ChangesetSorter fixes the order in which BuildPackFile writes the changesets.
                walkResult.Changesets.Sort(new ChangesetSorter());

                ChangesetList changesetList = new ChangesetList(walkResult.Changesets, walkResult.Merges);

                return BuildPackFile(changesetList, readonlyStorage, statusContainer);
            }
            finally
            {
                if (exportProgressUpdater != null)
                    exportProgressUpdater.Finish();
            }
        }

        //Fetch
        public IEnumerable<KeyValuePair<LibGit2Sharp.ObjectId, string>> ListReferences()
        {
            List<KeyValuePair<LibGit2Sharp.ObjectId, string>> references =
                new List<KeyValuePair<LibGit2Sharp.ObjectId, string>>();

            // Branch references are added first, then tags; BranchesRetriever checks the branch
            // list for duplicates before any mapping is read.
            ReadonlySyncStorage readonlyStorage = ReadonlySyncStorage.Build("git", mRepInfo.GUID);

            List<Codice.CM.Common.BranchInfo> branches = BranchesRetriever.GetBranches(mRepInfo.Id);

            BranchesRetriever.CheckDuplicatedBranches(branches, mRepInfo.Name);

            // This is the only place the field is set; a later push on this instance reads it in
            // CheckPushConflicts.
            mReferencesWithHeadNotMapped = GetBranchReferencesWithHeadNotMapped(
                readonlyStorage, branches);

            FillBranchReferences(readonlyStorage, branches, references);

            FillTagReferences(readonlyStorage, references);

            foreach (KeyValuePair<LibGit2Sharp.ObjectId, string> reference in references)
            {
                mLog.DebugFormat("ListReferences (rep:{0}) {1} - {2}",
                    mRepInfo.Name, reference.Key.Sha, reference.Value);
            }

            return references;
        }

        //Fetch
        public bool LookupCommit(LibGit2Sharp.ObjectId commit)
        {
            // A changeset id of -1 means the SHA has no mapping, so the commit is reported as
            // unknown.
            IReadonlyChangesetStorage storageMappings = GetStorageMappingsForLookup();

            return storageMappings.GetChangesetId(commit.Sha) != -1;
        }

        void ImportGitPackage(
            GitPuller gitPuller,
            CommitList commitList,
            List<ForeignReference> headRefs,
            List<ForeignReference> tagRefs,
            LibGit2Sharp.ObjectDatabase objDatabase,
            string idxpath)
        {
            // Commits are processed and checked for conflicts before the lock is taken, so a
            // rejected push never holds it.
            List<GitCommit> commits = gitPuller.ProcessCommits(commitList);

            CheckPushConflicts(commits, gitPuller);

            // Allows one push per repository at a time: the lock is keyed like the storage, by
            // "git" and the repository GUID, and Lock receives the message describing a push
            // already in progress.
            StorageLock syncStorageLock = StorageLock.Get("git", mRepInfo.GUID);
            syncStorageLock.Lock(
                string.Format(
                    "The server is already attending a git push operation in the repository '{0}'. Please, try again later.",
                    mRepInfo.Name));

            // The inner finally closes the storage before this outer finally releases the lock.
            try
            {
                SyncStorage storage = SyncStorage.BuildSyncStorage("git", mRepInfo.GUID);
                try
                {

                    // Copy Git objects into objects folder
                    PackageObjectDumper.Dump(idxpath, storage.GetObjectsFolder());

                    // Branch mappings are initialized from the pushed heads before the resolver
                    // and the changeset puller use branchMapper.
                    BranchReferenceMapper branchMapper = new BranchReferenceMapper(mRepInfo, storage);
                    branchMapper.InitializeMappings(headRefs);

                    string xlinksFilename = string.Empty;

                    GitBranchResolver resolver = new GitBranchResolver(gitPuller, branchMapper);

                    GitChangesetPuller cspuller = new GitChangesetPuller(
                        mRepInfo, gitPuller,
                        xlinksFilename, mGitXlinkTranslator,
                        storage, resolver,
                        mDiffOptions, new StatusContainer(),
                        SyncCommit.PlasticOwnerType.Author);

                    // Tree mapping reads objects from the opened pack database. It keeps commit
                    // objects in a CommitObjectsStorage placed in the parent folder of the
                    // storage's objects folder.
                    cspuller.PullCommits(
                        commits, new GitPushTreeMapper(
                            storage, objDatabase, new CommitObjectsStorage(
                                Path.GetDirectoryName(storage.GetObjectsFolder()))));

                    // Branch heads are updated only after every commit is pulled; empty branches
                    // and then tags follow.
                    BranchHeadsUpdater.UpdateBranchHeads(
                        mRepInfo, storage, gitPuller, branchMapper);

                    ImportEmptyBranches(headRefs, storage, branchMapper);

                    GitTagPuller.PullTags(mRepInfo, storage, tagRefs, gitPuller);
                }
                finally
                {
                    storage.Close();
                }
            }
            finally
            {
                syncStorageLock.Release();
            }
        }

        /// <summary>
        /// Asks branchMapper for a branch reference for each pushed head whose revision already
        /// maps to a changeset; heads whose revision maps to -1 are skipped.
        /// </summary>
        static void ImportEmptyBranches(
            List<ForeignReference> headRefs,
            SyncStorage storage,
            BranchReferenceMapper branchMapper)
        {
            foreach (ForeignReference headRef in headRefs)
            {
                long cset = storage.GetChangesetMapping(headRef.Revision);
                if (cset == -1)
                    continue;

                branchMapper.GetBranchReference(headRef, cset);
            }
        }

        /// <summary>
        /// Rejects the whole push if any processed commit belongs to a reference that
        /// ListReferences found with an unmapped head. For example, if branch task1's head
        /// changeset has no git mapping, pushing any commit whose reference name is task1 throws
        /// before the lock is taken.
        /// </summary>
        void CheckPushConflicts(
            List<GitCommit> changesets,
            GitPuller puller)
        {
            var toCheck = new Dictionary<string, object>();
            foreach (string reference in mReferencesWithHeadNotMapped)
            {
                toCheck.Add(reference, null);
            }

            foreach (var changeset in changesets)
            {
                string reference = puller.GetReferenceName(changeset.Revision);
                if (toCheck.ContainsKey(reference))
                {
                    throw new Exception("The branch cannot be pushed because " +
                        "there are commits not mapped by the Plastic SCM server yet. " +
                        "Please, wait some minutes and retry the operation.");
                }
            }
        }

        /// <summary>
        /// Opens the read-only changeset storage on first use and reuses it for later lookups on
        /// this instance.
        /// </summary>
        IReadonlyChangesetStorage GetStorageMappingsForLookup()
        {
            if (mReadonlyChangesetStorage == null)
                mReadonlyChangesetStorage = SyncStorage.GetReadonlyChangesetStorage(
                    "git", mRepInfo.GUID);

            return mReadonlyChangesetStorage;
        }

        /// <summary>
        /// Adds refs/heads entries only for branches that have a mapping with a real changeset id
        /// and a last valid reference. The main branch also gets a HEAD entry for the same commit
        /// just before its own entry, so mapping reference main yields HEAD and refs/heads/main.
        /// </summary>
        void FillBranchReferences(
            ReadonlySyncStorage readonlyStorage,
            List<BranchInfo> branches,
            List<KeyValuePair<LibGit2Sharp.ObjectId, string>> references)
        {
            LastValidBranchReferenceCalculator.ChangesetIgnorer changesetIgnorer =
                LastValidBranchReferenceCalculator.BuildChangesetIgnorer(mRepInfo.Id);

            var includedReferences = new Dictionary<string, object>();

            foreach (Codice.CM.Common.BranchInfo branch in branches)
            {
                TranslatedForeignReference mapping = readonlyStorage.GetBranchMapping(branch.Id);
                if (mapping == null || mapping.CsetId == -1)
                    continue;

                string changesetId = LastValidBranchReferenceCalculator.CalculateLastValidReference(
                    mRepInfo.Id, branch, changesetIgnorer, readonlyStorage);

                if (changesetId == null)
                    continue;

                string refName = "refs/heads/" + mapping.Reference;
                if (MainBranchChecker.IsMainBranch(branch))
                    references.Add(new KeyValuePair<LibGit2Sharp.ObjectId, string>(
                        new LibGit2Sharp.ObjectId(changesetId), "HEAD"));

                references.Add(new KeyValuePair<LibGit2Sharp.ObjectId, string>(
                    new LibGit2Sharp.ObjectId(changesetId), refName));

                // includedReferences holds the names seen so far, so a repeated refs/heads name
                // triggers the warning.
                if (includedReferences.ContainsKey(refName))
                    mLog.WarnFormat("The reference name '{0}' for the branch '{1}' is duplicated. " +
                        "Probably, there are several branches with similar names like /main/task /main-task. " +
                        "The changed reference notificationhas been skipped in the git pull/clone operation",
                        refName, branch.Name);
                else
                    includedReferences.Add(refName, null);
            }
        }

        /// <summary>
        /// Returns without adding anything when the marker list is null. It skips markers whose
        /// changeset or tag has no mapping, and each remaining marker becomes refs/tags/ plus its
        /// mapped reference, pointing at the mapped commit.
        /// </summary>
        void FillTagReferences(
            ReadonlySyncStorage readonlyStorage,
            List<KeyValuePair<LibGit2Sharp.ObjectId, string>> references)
        {
            Codice.CM.Interfaces.IMarkerHandler markerHandler =
                ServiceHandlers.GetMarkerHandler();

            CM.Common.MarkerInfo[] markers =
                markerHandler.GetMarkerList(mRepInfo.Id);

            if (markers == null)
                return;

            foreach (CM.Common.MarkerInfo marker in markers)
            {
                if (!readonlyStorage.HasChangesetMapping(marker.Changeset))
                    continue;

                TranslatedForeignReference mapping = readonlyStorage.GetTagMapping(marker.Id);
                if (mapping == null)
                    continue;

                string changesetId = readonlyStorage.GetChangesetMapping(marker.Changeset);

                references.Add(new KeyValuePair<LibGit2Sharp.ObjectId, string>(
                    new LibGit2Sharp.ObjectId(changesetId), "refs/tags/" + mapping.Reference));
            }
        }

        /// <summary>
        /// Collects the reference names of branches whose head changeset has no git mapping,
        /// skipping heads with changeset id 0. The stored mapping name is used when there is one;
        /// otherwise ReferenceNamesConverter derives it from the branch.
        /// </summary>
        List<string> GetBranchReferencesWithHeadNotMapped(
            Codice.Client.BaseCommands.Sync.Storage.ReadonlySyncStorage readonlyStorage,
            List<Codice.CM.Common.BranchInfo> branches)
        {
            var result = new List<string>();

            foreach (Codice.CM.Common.BranchInfo branch in branches)
            {
                if (branch.Changeset == 0)
                    continue;

                if (readonlyStorage.HasChangesetMapping(branch.Changeset))
                    continue;

                TranslatedForeignReference mapping = readonlyStorage.GetBranchMapping(branch.Id);
                if (mapping != null)
                    result.Add(mapping.Reference);
                else
                    result.Add(ReferenceNamesConverter.GetBranchReferenceName(branch));
            }
            return result;
        }

        /// <summary>
        /// If packing throws, the temporary file is deleted and the exception rethrown, so only a
        /// finished pack leaves a file behind.
        /// </summary>
        static string BuildPackFile(
            ChangesetList changesetList,
            ReadonlySyncStorage readonlyStorage,
            StatusContainer status)
        {
            string result = Path.GetTempFileName();

            try
            {
                // GetTempFileName has already created an empty file, so FileMode.Open opens that
                // file rather than creating one.
                using (FileStream file = new FileStream(result, FileMode.Open))
                {
                    GitServerPackBuilder.PackChangesets(
                        changesetList, file, readonlyStorage, status);
                }
                return result;
            }
            catch
            {
                File.Delete(result);
                throw;
            }
        }

        /// <summary>
        /// Accepts either the .idx path or the base name: x.idx gives x.idx and x.pack, and x gives
        /// the same two paths.
        /// </summary>
        static void VerifyPackFilesIntegrity(string path)
        {
            string idxPath;
            string packPath;

            if (path.EndsWith(".idx"))
            {
                idxPath = path;
                packPath = path.Replace(".idx", ".pack");
            }
            else
            {
                idxPath = path + ".idx";
                packPath = path + ".pack";
            }

            GitPackChecksum.Verify(idxPath);
            GitPackChecksum.Verify(packPath);
        }

        /// <summary>
        /// Turns backslashes into slashes, collapses doubled slashes, then switches to the platform
        /// separator; for example a\b//c.idx becomes a/b/c.idx and then a\b\c.idx on Windows.
        /// </summary>
        string CleanPackagePath(string idxpath)
        {
            return idxpath
                .Replace("\\", "/")
                .Replace("//", "/")
                .Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Set on first use by GetStorageMappingsForLookup.
        /// </summary>
        IReadonlyChangesetStorage mReadonlyChangesetStorage;
        RepositoryInfo mRepInfo;
        Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator mGitXlinkTranslator;

        DiffOptions mDiffOptions;

        /// <summary>
        /// Set by ListReferences and read by CheckPushConflicts.
        /// </summary>
        List<string> mReferencesWithHeadNotMapped;

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Git");
    }
}

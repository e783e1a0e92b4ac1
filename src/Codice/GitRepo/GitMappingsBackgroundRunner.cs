/*
 * Runs a background thread that periodically computes git mappings for the Plastic data that does
 * not have them yet. On each pass it visits the exported repositories in descending ID order. For
 * each one it holds a storage lock, finds branches, markers and branch-head changesets without
 * mappings, and computes them: branches first, then changesets through GitMappingsCalculator, then
 * markers. The static fields set in Start are read by the thread. The cancel token set by Stop is
 * also handed to GitMappingsCalculator, so cancellation can interrupt a pass in the middle of a
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.Foreign;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;

using Codice.GitRepo.Config;

namespace Codice.GitRepo
{
    public static class GitMappingsBackgroundRunner
    {
        public static void Start(
            int mappingInterval,
            int mappingCsetsLimitBeforeDumping,
            List<string> branchesToForceMap)
        {
            mMappingInterval = mappingInterval;
            mMappingCsetsLimitBeforeDumping = mappingCsetsLimitBeforeDumping;
            // Runs before the thread starts so that the first pass already sees the forced branch
            // names.
            SetBranchesToForceMapping(branchesToForceMap);

            mThread = new Thread(Run);
            mThread.Name = "GitMappingsCalculator";
            mThread.IsBackground = true;
            mThread.Start();
        }

        public static void Stop()
        {
            if (mThread == null)
                return;

            // The token is a monotonic counter, so once Stop runs the token stays canceled for the
            // life of the process.
            mCancelToken.CancelOperation();
            // Polls every 500 ms with no timeout, so Stop blocks until the current changeset or
            // repository step notices the cancellation and the thread exits.
            while (mThread.IsAlive)
            {
                Thread.Sleep(500);
            }
            mThread = null;
        }

        /// <summary>
        /// Expects a non-null list. An empty list leaves mForcedBranchNames unchanged, which is
        /// null unless an earlier call set it. The dictionary is used as a set, so duplicate names
        /// collapse into one entry.
        /// </summary>
        static void SetBranchesToForceMapping(List<string> branches)
        {
            if (branches.Count == 0)
                return;
            mForcedBranchNames = new Dictionary<string, object>();
            foreach (string branch in branches)
            {
                mForcedBranchNames[branch] = null;
            }
        }

        static void Run()
        {
            try
            {
                LogManager.SetThreadContextProperty("ThreadId",
                    "GitMappings-" + Thread.CurrentThread.ManagedThreadId.ToString());

                // Starting the clock here means the first pass runs only after one full interval;
                // with an interval of 60000, that is roughly 60 s after Start.
                int iLastMappingCalculation = Environment.TickCount;

                while (true)
                {
                    if (mCancelToken.IsCanceled())
                        return;

                    // The 500 ms sleep keeps the cancellation check responsive while waiting for
                    // the interval to pass.
                    Thread.Sleep(500);

                    if ((Environment.TickCount - iLastMappingCalculation) < mMappingInterval)
                        continue;

                    int iStart = Environment.TickCount;
                    // Records each pass in the call log as a git server method from the local
                    // address; only the elapsed time is filled in, and every other counter is 0.
                    PlasticPipe.Server.CallLog.StartGitServerMethod("127.0.0.1");

                    try
                    {
                        CalculateMappings();
                    }
                    finally
                    {
                        PlasticPipe.Server.CallLog.EndMethod(
                            0,
                            "local",
                            0, /* iSend */
                            0, /* iReceive */
                            0, /* iProcess */
                            0, /* iQueue */
                            Environment.TickCount - iStart,
                            0 /* cpu */
                            );
                    }

                    // The clock resets when a pass ends, so the interval is measured from the end
                    // of one pass to the start of the next.
                    iLastMappingCalculation = Environment.TickCount;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in mappings gitserver thread: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static void CalculateMappings()
        {
            Server.InitCallContext();

            RepositoryInfo[] repositories = GetRepositoriesSortedById();
            if (repositories == null || repositories.Length == 0)
                return;

            GitServerConfData configuration = GitServerConf.GetConfiguration();

            foreach (RepositoryInfo repInfo in repositories)
            {
                // Cancellation is checked between repositories; inside a repository, only
                // GitMappingsCalculator checks it.
                if (mCancelToken.IsCanceled())
                    return;

                if (!configuration.IsExported(repInfo.Name))
                    continue;

                try
                {
                    // A failure in one repository is logged and the pass moves on to the next
                    // repository.
                    CalculateRepositoryMappings(repInfo);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "The calculation of the git shas for the repository '{0}' cannot continue. Error: {1}",
                        repInfo.Name, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
            }
        }

        static void CalculateRepositoryMappings(RepositoryInfo repInfo)
        {
            // The lock and the storage are both keyed by STORAGE_TYPE and the repository GUID. The
            // message passed to Lock is the text given to whoever finds the lock held.
            StorageLock storageLock = StorageLock.Get(STORAGE_TYPE, repInfo.GUID);
            storageLock.Lock(string.Format("The server is calculating the Git mappings for the new "
                + "Plastic changes in the repository '{0}'. Please, try again later.",
                repInfo.Name));

            try
            {
                // mMappingCsetsLimitBeforeDumping is passed on as the storage's changeset limit
                // before dumping.
                SyncStorage syncStorage = SyncStorage.BuildSyncStorage(
                    STORAGE_TYPE, repInfo.GUID, mMappingCsetsLimitBeforeDumping);
                try
                {
                    NotMapped notMappedObjtects = FindNotMappedObjects(repInfo, syncStorage);

                    if (!AreMissingMappings(notMappedObjtects))
                        return;

                    // Order matters for markers: CalculateMarkersMappings only maps markers whose
                    // changeset already has a mapping, so changesets mapped in this same pass
                    // count.
                    CalculateBranchesMappings(notMappedObjtects.Branches, syncStorage);
                    CalculateChangesetsMapping(repInfo, notMappedObjtects.ChangesetWalk, syncStorage);
                    CalculateMarkersMappings(notMappedObjtects.Markers, syncStorage);
                }
                finally
                {
                    // The storage is closed before the lock is released, including when a step
                    // throws.
                    syncStorage.Close();
                }
            }
            finally
            {
                storageLock.Release();
            }
        }

        static NotMapped FindNotMappedObjects(RepositoryInfo repInfo, SyncStorage storage)
        {
            // The branch list is fetched once and shared by the branch search and the changeset
            // head search.
            IList<BranchInfo> branches = BranchesRetriever.GetBranches(repInfo.Id);

            NotMapped notMapped = new NotMapped();
            notMapped.Branches = FindNotMappedBranches(branches, storage);
            notMapped.Markers = FindNotMappedMarkers(repInfo, storage);
            notMapped.ChangesetWalk = FindNotMappedChangesets(repInfo, branches, storage);

            return notMapped;
        }

        static IList<BranchInfo> FindNotMappedBranches(
            IList<BranchInfo> branches, SyncStorage storage)
        {
            IList<BranchInfo> missingBranches = new List<BranchInfo>();

            foreach (BranchInfo branch in branches)
            {
                TranslatedForeignReference sMapping = storage.GetBranchMapping(branch.Id);
                // Branches whose head Changeset is 0 are never reported as missing.
                if (sMapping == null && branch.Changeset != 0)
                    missingBranches.Add(branch);
            }

            return missingBranches;
        }

        static IList<MarkerInfo> FindNotMappedMarkers(
            RepositoryInfo repInfo, SyncStorage storage)
        {
            MarkerInfo[] markers = ServiceHandlers.GetMarkerHandler().GetMarkerList(repInfo.Id);
            // A null marker list yields null, which both AreMissingMappings and
            // CalculateMarkersMappings treat as nothing to do.
            if (markers == null)
                return null;

            IList<MarkerInfo> missingMarkers = new List<MarkerInfo>();
            foreach (MarkerInfo marker in markers)
            {
                TranslatedForeignReference sMapping = storage.GetTagMapping(marker.Id);
                if (sMapping == null)
                    missingMarkers.Add(marker);
            }
            return missingMarkers;
        }

        /// <summary>
        /// True if any of the three parts is non-null and non-empty. A null ChangesetWalk means
        /// there are no changesets to map.
        /// </summary>
        static bool AreMissingMappings(NotMapped notMappedObjtects)
        {
            if (notMappedObjtects == null)
                return false;

            if (notMappedObjtects.Markers != null && notMappedObjtects.Markers.Count > 0)
                return true;

            if (notMappedObjtects.Branches != null && notMappedObjtects.Branches.Count > 0)
                return true;

            return notMappedObjtects.ChangesetWalk != null
                && notMappedObjtects.ChangesetWalk.Changesets != null
                && notMappedObjtects.ChangesetWalk.Changesets.Count > 0;
        }

        static ChangesetWalkResult FindNotMappedChangesets(
            RepositoryInfo repInfo,
            IList<BranchInfo> branches,
            SyncStorage storage)
        {
            // Only branch heads without a mapping start the walk; if every head is mapped, no walk
            // is requested at all.
            List<long> lHeadsWithoutMappings = CaculateHeadsWithoutMappings(branches, storage);

            if (lHeadsWithoutMappings.Count == 0)
            {
                mLog.InfoFormat("There are not new changesets to map for repository '{0}'", repInfo.Name);
                return null;
            }

            mLog.InfoFormat("Mappings for the repository '{0}' are going to be calculated.", repInfo.Name);

            // The same set of mapped changeset IDs goes to the walk both as an argument and inside
            // the options.
            var alreadyMappedCsetIds = storage.GetAllChangesetIdsMapped();
            ChangesetWalkOptions options = new ChangesetWalkOptions();
            options.AlreadyMappedCsetIds = alreadyMappedCsetIds;
            options.SkipUnlinkedCsets = true;

            // Forced branch id (if there is any)
            options.ForcedBranchIds = GetForcedBranchIds(branches);

            ChangesetWalkResult changesetWalk = ServiceHandlers.GetItemHandler()
                .GetUnlinkedFromBaseChangesets(
                repInfo.Id, alreadyMappedCsetIds, lHeadsWithoutMappings,
                options);

            // Returning null here keeps CalculateChangesetsMapping from creating a GitMapper for
            // an empty list.
            if (changesetWalk.Changesets.Count == 0)
            {
                mLog.InfoFormat(
                    "All the changesets to map were ignored for repository '{0}'",
                    repInfo.Name);
                return null;
            }

            return changesetWalk;
        }

        /// <summary>
        /// Collects each distinct unmapped head once. For example, two branches whose heads are
        /// both changeset 42 give [42]. List.Contains makes this quadratic in the number of
        /// branches.
        /// </summary>
        static List<long> CaculateHeadsWithoutMappings(
            IList<BranchInfo> branches, SyncStorage readonlyStorage)
        {
            List<long> lHeadsWithoutMappings = new List<long>();

            foreach (BranchInfo branch in branches)
            {
                if (branch.Changeset == 0)
                    continue;

                string sMapping = readonlyStorage.GetChangesetMapping(branch.Changeset);
                if (ForeignRevision.IsNullOrEmpty(sMapping) &&
                    !lHeadsWithoutMappings.Contains(branch.Changeset))
                    lHeadsWithoutMappings.Add(branch.Changeset);
            }

            return lHeadsWithoutMappings;
        }

        static void CalculateChangesetsMapping(
            RepositoryInfo repInfo,
            ChangesetWalkResult changesetWalk,
            SyncStorage storage)
        {
            if (changesetWalk == null)
                return;

            GitMappingsCalculator.ExportMappings(
                repInfo,
                changesetWalk.Changesets,
                changesetWalk.Merges,
                GitServerXlinkTranslator.Build(repInfo),
                storage,
                mCancelToken);
        }

        static void CalculateBranchesMappings(
            IList<BranchInfo> missingBranches, SyncStorage storage)
        {
            if (missingBranches == null)
                return;

            foreach (BranchInfo branch in missingBranches)
            {
                // The mapping is checked again before saving, so a branch mapped since the search
                // is not overwritten.
                TranslatedForeignReference sMapping = storage.GetBranchMapping(branch.Id);

                if (sMapping == null)
                {
                    string sBranchRefName = ReferenceNamesConverter.GetBranchReferenceName(branch);

                    storage.SaveBranchMapping(
                        branch.Id, sBranchRefName, 0);
                }
            }
        }

        static void CalculateMarkersMappings(IList<MarkerInfo> missingMarkers, SyncStorage storage)
        {
            if (missingMarkers == null)
                return;

            foreach (MarkerInfo marker in missingMarkers)
            {
                TranslatedForeignReference sMapping = storage.GetTagMapping(marker.Id);

                // Markers whose changeset has no mapping yet are left alone; FindNotMappedMarkers
                // finds them again on a later pass.
                if (sMapping == null && storage.HasChangesetMapping(marker.Changeset))
                {
                    string sMarkerName = ReferenceNamesConverter.FromMarkerName(marker.Name);

                    storage.SaveTagMapping(marker.Id, sMarkerName, marker.Changeset);
                }
            }
        }

        /// <summary>
        /// Returns null when the list cannot be read; CalculateMappings then skips the whole pass.
        /// </summary>
        static RepositoryInfo[] GetRepositoriesSortedById()
        {
            try
            {
                RepositoryInfo[] arrReps = ServiceHandlers.GetRepositoryHandler().GetRepositoryList();
                if (arrReps == null || arrReps.Length == 0)
                    return arrReps;

                List<RepositoryInfo> sortedList = new List<RepositoryInfo>(arrReps);
                sortedList.Sort(new RepositoyIdComparer());
                // Sorting ascending and then reversing gives descending order; for example, IDs
                // (1,0), (2,0), (2,1) become (2,1), (2,0), (1,0).
                sortedList.Reverse();

                return sortedList.ToArray();
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("The repository list couldn't be retrieved. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Returns null when no forced names were configured. Otherwise it returns the IDs of
        /// branches whose names match exactly under the dictionary's default case-sensitive
        /// comparer; that list may be empty.
        /// </summary>
        static List<long> GetForcedBranchIds(IList<BranchInfo> branches)
        {
            if (mForcedBranchNames == null)
                return null;

            var forcedBranchIds = new List<long>();
            foreach (var branch in branches)
            {
                if (mForcedBranchNames.ContainsKey(branch.Name))
                    forcedBranchIds.Add(branch.Id);
            }

            return forcedBranchIds;
        }

        class RepositoyIdComparer : IComparer<RepositoryInfo>
        {
            /// <summary>
            /// Orders by Id.Id and breaks ties with ModuleId.
            /// </summary>
            public int Compare(RepositoryInfo x, RepositoryInfo y)
            {
                if (x.Id.Id == y.Id.Id)
                    return x.Id.ModuleId.CompareTo(y.Id.ModuleId);

                return x.Id.Id.CompareTo(y.Id.Id);
            }
        }

        /// <summary>
        /// Any of the three fields may be null; AreMissingMappings and the Calculate methods check
        /// for null before use.
        /// </summary>
        class NotMapped
        {
            internal IList<BranchInfo> Branches;
            internal IList<MarkerInfo> Markers;
            internal ChangesetWalkResult ChangesetWalk;
        }

        static GitMappingsCalculator.CancelToken mCancelToken = new GitMappingsCalculator.CancelToken();

        static Thread mThread;
        static int mMappingCsetsLimitBeforeDumping;
        static Dictionary<string, object> mForcedBranchNames;
        static int mMappingInterval;

        /// <summary>
        /// Key shared by StorageLock and SyncStorage; the same value must be used for both so that
        /// they refer to the same repository storage.
        /// </summary>
        const string STORAGE_TYPE = "git";

        static ILog mLog = LogManager.GetLogger("Git");

        static readonly ILog mStorageLog = LogManager.GetLogger("storage");
    }
}

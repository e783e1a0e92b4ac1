/*
 * Compares the branch heads of two repositories, through a local and a remote
 * IReplicationSyncProvider, and reports which changesets each branch has to receive or send.
 * GetSynchronizationStatus runs the steps in a fixed order. ProcessHeadsChanges sorts branches
 * into new local, new remote and changed sets, and ObtainPendingChangesetsDirection decides which
 * side of each changed branch moved. ObtainPendingChangesets then fetches candidate changesets for
 * those sides, and GetPendingBranchesInfo asks each provider for branch details and merges
 * everything into PendingBranch entries. The steps share results through mNewLocalBranches,
 * mNewRemoteBranches and mChangedBranches, which ProcessHeadsChanges recreates on each call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class ReplicationSynchronizer
    {
        public ReplicationSynchronizer(
            IReplicationSyncProvider localProvider,
            IReplicationSyncProvider remoteProvider)
        {
            mLocalProvider = localProvider;
            mRemoteProvider = remoteProvider;
        }

        /// <summary>
        /// Source always describes the remote repository; Branches is null when neither side
        /// produced branch info to describe.
        /// </summary>
        public ReplicationSyncStatus GetSynchronizationStatus(BranchesFilter filter)
        {
            ProcessHeadsChanges(filter);
            ObtainPendingChangesetsDirection();
            ObtainPendingChangesets();

            List<PendingBranch> pendingBranches = GetPendingBranchesInfo();

            ReplicationSyncStatus replicationSyncStatus = new ReplicationSyncStatus();
            replicationSyncStatus.Source = mRemoteProvider.GetReplicationSource();
            replicationSyncStatus.Branches = pendingBranches;
            return replicationSyncStatus;
        }

        /// <summary>
        /// Classifies by branch GUID. A branch present only remotely goes to mNewRemoteBranches,
        /// one present only locally goes to mNewLocalBranches, and one present on both sides with
        /// different head changesets goes to mChangedBranches. For example, local {A:h1, B:h2} and
        /// remote {B:h3, C:h4} give new remote C, new local A, and changed B with LocalHead h2 and
        /// RemoteHead h3. Branches whose heads match on both sides appear in no list.
        /// </summary>
        void ProcessHeadsChanges(BranchesFilter filter)
        {
            // The elapsed time is logged in the finally block, so it is written even when a
            // provider call throws.
            int iTicks = Environment.TickCount;

            try
            {
                mNewLocalBranches = new List<Guid>();
                mNewRemoteBranches = new List<Guid>();
                mChangedBranches = new List<ChangedBranch>();

                Dictionary<Guid, Guid> localHeadsByBranch = BuildHeadsByBranchCache(
                    mLocalProvider.GetBranchesHeads(filter));

                Dictionary<Guid, Guid> remoteHeadsByBranch = BuildHeadsByBranchCache(
                    mRemoteProvider.GetBranchesHeads(filter));

                foreach (Guid remoteBranchGuid in remoteHeadsByBranch.Keys)
                {
                    if (!localHeadsByBranch.ContainsKey(remoteBranchGuid))
                    {
                        mNewRemoteBranches.Add(remoteBranchGuid);
                        continue;
                    }

                    Guid remoteBranchHead = remoteHeadsByBranch[remoteBranchGuid];
                    Guid localBranchHead = localHeadsByBranch[remoteBranchGuid];

                    if (remoteBranchHead == localBranchHead)
                        continue;

                    ChangedBranch changedBranch = new ChangedBranch();
                    changedBranch.Branch = remoteBranchGuid;
                    changedBranch.LocalHead = localBranchHead;
                    changedBranch.RemoteHead = remoteBranchHead;

                    mChangedBranches.Add(changedBranch);
                }

                foreach (Guid localBranchGuid in localHeadsByBranch.Keys)
                {
                    if (!remoteHeadsByBranch.ContainsKey(localBranchGuid))
                        mNewLocalBranches.Add(localBranchGuid);
                }
            }
            finally
            {
                mLog.DebugFormat("ProcessHeadsChanges time {0} ms",
                    Environment.TickCount - iTicks);
            }
        }

        /// <summary>
        /// Maps branch GUID to head changeset. A null or empty list gives an empty map, and a
        /// branch listed twice makes Dictionary.Add throw.
        /// </summary>
        Dictionary<Guid, Guid> BuildHeadsByBranchCache(IList<BranchHead> heads)
        {
            Dictionary<Guid, Guid> headsByBranch = new Dictionary<Guid, Guid>();

            if (heads == null || heads.Count == 0)
                return headsByBranch;

            foreach (BranchHead head in heads)
                headsByBranch.Add(head.Branch, head.Changeset);

            return headsByBranch;
        }

        /// <summary>
        /// Both flags on each changed branch start true. A side's flag is cleared when its head
        /// already exists on the other side. If the remote repository holds the local head, the
        /// local branch has nothing new to send; if the local repository holds the remote head,
        /// there is nothing new to receive. Heads are deduplicated first so that each GUID is asked
        /// about once. Example: local head L, remote head R, and the remote reports L as existing;
        /// bIsLocallyChanged becomes false and only the incoming side stays pending.
        /// </summary>
        void ObtainPendingChangesetsDirection()
        {
            int iTicks = Environment.TickCount;

            try
            {
                if (mChangedBranches.Count == 0)
                    return;

                List<Guid> localHeads = new List<Guid>();
                List<Guid> remoteHeads = new List<Guid>();

                foreach (ChangedBranch branch in mChangedBranches)
                {
                    if (!remoteHeads.Contains(branch.RemoteHead))
                        remoteHeads.Add(branch.RemoteHead);

                    if (!localHeads.Contains(branch.LocalHead))
                        localHeads.Add(branch.LocalHead);
                }

                // The check crosses over: local heads are checked against the remote provider, and
                // remote heads against the local one.
                localHeads = mRemoteProvider.GetExistingCsets(localHeads);
                remoteHeads = mLocalProvider.GetExistingCsets(remoteHeads);

                foreach (ChangedBranch branch in mChangedBranches)
                {
                    if (localHeads.Contains(branch.LocalHead))
                        branch.bIsLocallyChanged = false;

                    if (remoteHeads.Contains(branch.RemoteHead))
                        branch.bIsRemotellyChanged = false;
                }
            }
            finally
            {
                mLog.DebugFormat("ObtainPendingChangesetsDirection time {0} ms",
                    Environment.TickCount - iTicks);
            }
        }

        /// <summary>
        /// For each side still flagged, one batched call gets the candidate changesets of those
        /// branches from the side that changed, passing the other repository's GUID as the excluded
        /// replication source. The other side then filters that list. The results are spread back
        /// onto each branch: LocalCandidates later become outgoing changesets and RemoteCandidates
        /// incoming ones.
        /// </summary>
        void ObtainPendingChangesets()
        {
            int iTicks = Environment.TickCount;

            try
            {
                if (mChangedBranches.Count == 0)
                    return;

                List<Guid> localBranches = new List<Guid>();
                List<Guid> remoteBranches = new List<Guid>();

                foreach (ChangedBranch branch in mChangedBranches)
                {
                    if (branch.bIsLocallyChanged && !localBranches.Contains(branch.Branch))
                        localBranches.Add(branch.Branch);

                    if (branch.bIsRemotellyChanged && !remoteBranches.Contains(branch.Branch))
                        remoteBranches.Add(branch.Branch);
                }

                IList<BranchCandidates> localBranchesCandidates = null;

                // Skipped when no branch is flagged on this side, which saves both round trips.
                if (localBranches.Count > 0)
                {
                    localBranchesCandidates = mLocalProvider.GetBranchesCandidates(
                        localBranches, mRemoteProvider.GetRepositoryGuid());

                    localBranchesCandidates = mRemoteProvider.FilterCandidates(
                        localBranchesCandidates);
                }

                IList<BranchCandidates> remoteBranchesCandidates = null;

                if (remoteBranches.Count > 0)
                {
                    remoteBranchesCandidates = mRemoteProvider.GetBranchesCandidates(
                        remoteBranches, mLocalProvider.GetRepositoryGuid());

                    remoteBranchesCandidates = mLocalProvider.FilterCandidates(
                        remoteBranchesCandidates);
                }

                foreach (ChangedBranch branch in mChangedBranches)
                {
                    if (branch.bIsLocallyChanged)
                        branch.LocalCandidates = GetCandidates(branch.Branch, localBranchesCandidates);

                    if (branch.bIsRemotellyChanged)
                        branch.RemoteCandidates =
                            GetCandidates(branch.Branch, remoteBranchesCandidates);
                }
            }
            finally
            {
                mLog.DebugFormat("ObtainPendingChangesets time {0} ms",
                    Environment.TickCount - iTicks);
            }
        }

        /// <summary>
        /// Linear search for the branch's entry. Returns null when the list is null, when the
        /// branch is absent, or when its changeset list is null or empty, so callers never receive
        /// an empty list.
        /// </summary>
        IList<Guid> GetCandidates(
            Guid brGuid, IList<BranchCandidates> branchesCandidates)
        {
            if (branchesCandidates == null)
                return null;

            foreach(BranchCandidates candidates in branchesCandidates)
                if (candidates.Branch == brGuid)
                {
                    if (candidates.Changesets == null || candidates.Changesets.Count == 0)
                        return null;

                    return candidates.Changesets;
                }

            return null;
        }

        /// <summary>
        /// Local info covers new local branches and changed branches, while remote info covers only
        /// new remote branches; changed-branch details always come from the local side.
        /// </summary>
        List<PendingBranch> GetPendingBranchesInfo()
        {
            int iTicks = Environment.TickCount;

            try
            {
                SyncNewObjectsInfoResponse localInfo = GetLocalInfo();
                SyncNewObjectsInfoResponse remoteInfo = GetRemoteInfo();

                return GetPendingBranchesInfo(localInfo, remoteInfo);
            }
            finally
            {
                mLog.DebugFormat("ObtainPendingChangesetsInfo time {0} ms",
                    Environment.TickCount - iTicks);
            }
        }

        /// <summary>
        /// Empty request lists are turned into null. When both are null, the provider is not called
        /// and null is returned.
        /// </summary>
        SyncNewObjectsInfoResponse GetLocalInfo()
        {
            SyncNewObjectsInfoRequest request = new SyncNewObjectsInfoRequest();

            request.NewBranches = new List<Guid>();
            request.Branches = new List<Guid>();

            foreach (Guid newLocalBranch in mNewLocalBranches)
                request.NewBranches.Add(newLocalBranch);

            foreach (ChangedBranch branch in mChangedBranches)
                request.Branches.Add(branch.Branch);

            if (request.NewBranches.Count == 0)
                request.NewBranches = null;

            if (request.Branches.Count == 0)
                request.Branches = null;

            if (request.NewBranches == null && request.Branches == null)
                return null;

            return mLocalProvider.GetNewObjectsInfo(request);
        }

        SyncNewObjectsInfoResponse GetRemoteInfo()
        {
            if (mNewRemoteBranches == null || mNewRemoteBranches.Count == 0)
                return null;

            SyncNewObjectsInfoRequest request = new SyncNewObjectsInfoRequest();

            request.NewBranches = new List<Guid>();
            request.Branches = null;

            foreach (Guid newRemoteBranch in mNewRemoteBranches)
                request.NewBranches.Add(newRemoteBranch);

            return mRemoteProvider.GetNewObjectsInfo(request);
        }

        /// <summary>
        /// Entries are appended in a fixed order: changed branches first, then new local branches
        /// as outgoing, then new remote branches as incoming. A null result, rather than an empty
        /// list, means neither info was obtained.
        /// </summary>
        List<PendingBranch> GetPendingBranchesInfo(
            SyncNewObjectsInfoResponse localInfo,
            SyncNewObjectsInfoResponse remoteInfo)
        {
            if (localInfo == null && remoteInfo == null)
                return null;

            List<PendingBranch> pendingBranches = new List<PendingBranch>();

            AddChangedBranchesInfo(localInfo == null ? null : localInfo.Branches, pendingBranches);

            AddNewBranchesInfo(
                localInfo == null ? null : localInfo.NewBranches, pendingBranches, false);

            AddNewBranchesInfo(
                remoteInfo == null ? null : remoteInfo.NewBranches, pendingBranches, true);

            return pendingBranches;
        }

        /// <summary>
        /// Only changed branches for which the local info returned a SyncBranchInfo are listed, and
        /// the others are dropped. A listed branch keeps whatever candidates the earlier steps set,
        /// so either direction, or both, may be null.
        /// </summary>
        void AddChangedBranchesInfo(
            IList<SyncBranchInfo> branches,
            List<PendingBranch> pendingBranches)
        {
            if (mChangedBranches == null)
                return;

            Dictionary<Guid, SyncBranchInfo> branchesByGuid = BuildBrInfoByGuidCache(branches);

            if (branchesByGuid == null || branchesByGuid.Count == 0)
                return;

            SyncBranchInfo brInfo;

            foreach(ChangedBranch branch in mChangedBranches)
            {
                PendingBranch pendingBranch = new PendingBranch();

                if (!branchesByGuid.TryGetValue(branch.Branch, out brInfo))
                    continue;

                pendingBranch.Branch = brInfo;
                pendingBranch.IncommingChangesets = branch.RemoteCandidates;
                pendingBranch.OutgoingChangesets = branch.LocalCandidates;

                pendingBranches.Add(pendingBranch);
            }
        }

        /// <summary>
        /// New branches with no changesets are skipped. bIncoming picks the direction: true fills
        /// IncommingChangesets and false fills OutgoingChangesets, leaving the other one null.
        /// </summary>
        void AddNewBranchesInfo(
            IList<NewSyncBranchInfo> newBranches,
            List<PendingBranch> pendingBranches,
            bool bIncoming)
        {
            if (newBranches == null)
                return;

            foreach(NewSyncBranchInfo newBranch in newBranches)
            {
                if (newBranch.Changesets == null || newBranch.Changesets.Count == 0)
                    continue;

                PendingBranch pendingBranch = new PendingBranch();
                pendingBranch.Branch = newBranch.Branch;

                if (bIncoming)
                    pendingBranch.IncommingChangesets = newBranch.Changesets;
                else
                    pendingBranch.OutgoingChangesets = newBranch.Changesets;

                pendingBranches.Add(pendingBranch);
            }
        }

        /// <summary>
        /// Returns null rather than an empty map for a null or empty list, which
        /// AddChangedBranchesInfo treats as nothing to add. A repeated GUID makes Dictionary.Add
        /// throw.
        /// </summary>
        Dictionary<Guid, SyncBranchInfo> BuildBrInfoByGuidCache(
            IList<SyncBranchInfo> branches)
        {
            if (branches == null || branches.Count == 0)
                return null;

            Dictionary<Guid, SyncBranchInfo> branchesByGuid = new Dictionary<Guid, SyncBranchInfo>();

            foreach(SyncBranchInfo brInfo in branches)
                branchesByGuid.Add(brInfo.GUID, brInfo);

            return branchesByGuid;
        }

        /// <summary>
        /// Per-branch working record filled in three steps: heads by ProcessHeadsChanges, direction
        /// flags by ObtainPendingChangesetsDirection, and candidate lists by
        /// ObtainPendingChangesets.
        /// </summary>
        class ChangedBranch
        {
            internal Guid Branch;
            internal Guid RemoteHead;
            internal Guid LocalHead;

            internal bool bIsLocallyChanged = true;
            internal bool bIsRemotellyChanged = true;
            internal IList<Guid> LocalCandidates;
            internal IList<Guid> RemoteCandidates;
        }

        IReplicationSyncProvider mLocalProvider;
        IReplicationSyncProvider mRemoteProvider;

        IList<Guid> mNewLocalBranches;
        IList<Guid> mNewRemoteBranches;
        List<ChangedBranch> mChangedBranches;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

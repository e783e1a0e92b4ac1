/*
 * Moves branch heads to the changesets that foreign references now point at after a sync. The
 * static UpdateBranchHeads builds an instance and runs UpdateHeads once. For each reference the
 * resolver reports, SyncStorage maps the foreign revision to a local changeset and
 * BranchReferenceMapper maps the reference name to a branch. The branch head is then either set to
 * that changeset or reset to the head recorded before the sync.
 */
using Codice.CM.Common;
using Codice.Foreign;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Sync
{
    public class BranchHeadsUpdater
    {
        public static void UpdateBranchHeads(
            RepositoryInfo repInfo,
            SyncStorage storage,
            ICommitReferenceResolver commitResolver,
            BranchReferenceMapper branchMapper)
        {
            BranchHeadsUpdater updater = new BranchHeadsUpdater(
                repInfo, storage, commitResolver, branchMapper);
            updater.UpdateHeads();
        }

        BranchHeadsUpdater(
            RepositoryInfo repInfo,
            SyncStorage storage,
            ICommitReferenceResolver branchResolver,
            BranchReferenceMapper refMapper)
        {
            mSyncStorage = storage;
            mRepInfo = repInfo;
            mBranchResolver = branchResolver;
            mRefMapper = refMapper;
            // Both handlers come from the connection for the repository's server, so every later
            // query and head update goes to that server.
            mBranchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);
            mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
        }

        void UpdateHeads()
        {
            var headsToUpdate = mBranchResolver.GetHeadsToUpdate();

            if (headsToUpdate.Count == 0)
                return;

            foreach (ForeignReference foreignReference in headsToUpdate)
            {
                long cloudCsetId = mSyncStorage.GetChangesetMapping(foreignReference.Revision);

                // -1 means the revision has no mapped changeset, so the reference is skipped and
                // its branch is left as it is.
                if (cloudCsetId == -1)
                    continue;

                string branchName =
                    mRefMapper.GetBranchNameFromReference(foreignReference.Name);

                var brInfo = mBranchHandler.GetBranchInfoByName(mRepInfo.Id, branchName);

                if (brInfo == null)
                    continue;

                // The reference is recorded against the branch before the head moves, whichever
                // head is chosen below.
                mRefMapper.SaveForeignReferenceInBranch(brInfo.Id, foreignReference.Name, cloudCsetId);

                if (NeedToRestoreTheBranchHead(foreignReference.Name, brInfo))
                    RestorePreviousBranchHead(foreignReference.Name, brInfo);
                else
                    UpdateBranchHead(brInfo.Id, cloudCsetId);
            }
        }

        /// <summary>
        /// Returns true only when all three hold: the branch has two or more heads not yet merged,
        /// an original head was recorded for the reference (neither 0 nor -1), and no foreign
        /// revision is mapped to that original head.
        /// </summary>
        bool NeedToRestoreTheBranchHead(string refName, BranchInfo brInfo)
        {
            var pendingMergeHeads = mItemHandler.GetNotMergedHeadsOnBranch(mRepInfo.Id, brInfo.Id);

            if (pendingMergeHeads == null)
                return false;

            if (pendingMergeHeads.Count <= 1)
                return false;

            long originalHead = mRefMapper.GetOriginalBranchHead(refName);
            if (originalHead == 0 || originalHead == -1)
                return false;

            string originalOid = mSyncStorage.GetChangesetMapping(originalHead);

            return ForeignRevision.IsNullOrEmpty(originalOid);
        }

        void RestorePreviousBranchHead(string refName, BranchInfo brInfo)
        {
            long originalHead = mRefMapper.GetOriginalBranchHead(refName);

            if (originalHead == -1)
                return;

            UpdateBranchHead(brInfo.Id, originalHead);
        }

        void UpdateBranchHead(long brId, long csetId)
        {
            mBranchHandler.UpdateBranchHead(mRepInfo.Id, brId, csetId);
        }

        RepositoryInfo mRepInfo;
        SyncStorage mSyncStorage;
        ICommitReferenceResolver mBranchResolver;
        IBranchHandler mBranchHandler;
        IItemHandler mItemHandler;
        BranchReferenceMapper mRefMapper;
    }
}

/*
 * Server-side replication operation that builds a replication package for a repository and then
 * serves it in pieces. The constructor picks a Cloner when the branch id is -1 and a branch
 * Replicator otherwise, both built under the caller's security name. Execute creates the whole
 * package under a kept-alive long transaction, after which callers read it through GetPackage by
 * offset and size. Status and cancellation are passed through to the same replicator.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication.Clone;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class FetchPackageOperation : ReplicationOperation
    {
        public bool IsLastSegment { get { return mbIsLastSegment; } }

        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            ReplicationOperationBasicInfo replicationOperationBasicInfo = new ReplicationOperationBasicInfo();

            replicationOperationBasicInfo.repInfo = mRepInfo;

            // The branch handler is looked up by name on each call; the cast throws if the service
            // is of another type.
            IBranchHandler branchHandler =
                (IBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");

            replicationOperationBasicInfo.brInfo = branchHandler.GetBranchInfo(mRepInfo.Id, mBrId);
            return replicationOperationBasicInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mRepInfo.Id;
        }

        internal FetchPackageOperation(
            RepositoryInfo repInfo,
            long brId,
            ReplicationParameters replicationParams)
        {
            // Partial packages are rejected before any field is set, so no operation object is
            // returned for them.
            if (replicationParams.IsPartialReplicationPackage())
                throw new Exception("Partial replication is not supported yet");

            mBrId = brId;
            mRepInfo = repInfo;
            if (mBrId == -1) // special case: clone
            {
                mReplicator = Cloner.Build(
                    repInfo, SecurityManager.SecurityFactory.GetNameFromSeid(), replicationParams);
            }
            else
            {
                mReplicator = Replicator.Build(
                    repInfo, mBrId, SecurityManager.SecurityFactory.GetNameFromSeid(), replicationParams);
            }
        }

        internal override void Execute()
        {
            // The implict transaction will be kept alive; in a new
            // transaction fetch operation may flush modified session objects, and WRITE LOCK tables
            // overwriting data added in previous transactions

            int iSavedLongTransactionKeepAlive =
                DataManagerFactory.Get().SetLongTransactionKeepAlive();

            try
            {
                // Fetching has to be like a query, as Pushing needs the write lock as it creates new data
                mReplicator.CreatePackage();

                // Reached only if CreatePackage did not throw, so a failed fetch is never marked
                // finished.
                SetAsFinished();
            }
            finally
            {
                // Runs on success and on failure, so the keep-alive setting saved above is always
                // restored.
                DataManagerFactory.Get().RestoreTransactionKeepAlive(iSavedLongTransactionKeepAlive);
            }
        }

        protected override ReplicationStatus DoGetStatus()
        {
            return mReplicator.GetStatus();
        }

        internal override void Cancel()
        {
            mReplicator.Cancel();
            // WaitForCancel is called only after Cancel has been requested on the replicator.
            mReplicator.WaitForCancel();
        }

        internal byte[] GetPackage(long offset, int size)
        {
            byte[] package = mReplicator.GetPackage(offset, size);
            // Reflects only the most recent GetPackage call and stays false until the first one.
            mbIsLastSegment = mReplicator.IsLastSegment();
            return package;
        }

        long mBrId;
        RepositoryInfo mRepInfo;
        IReplicator mReplicator;
        bool mbIsLastSegment;
    }
}

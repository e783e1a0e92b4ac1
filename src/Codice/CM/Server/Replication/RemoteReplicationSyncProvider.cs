/*
 * Wraps each replication query to a repository on another server so that it runs under a call
 * context carrying that server's organization and the given credentials. The constructor resolves
 * the organization from the repository's server and gets the IReplicationHandler for that server
 * through ServiceLocator. It stores both in fields that the base class reads. Each overridden
 * query swaps the current call context with BeginRemoteCall, delegates to the base implementation,
 * and restores the saved context in a finally block. The caller's context therefore comes back
 * even when the handler throws.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication
{
    internal class RemoteReplicationSyncProvider : ReplicationSyncProvider
    {
        internal RemoteReplicationSyncProvider(RepositoryInfo repInfo, Credentials auth)
        {
            mRepInfo = repInfo;
            mAuth = auth;

            mOrganization = ServerOrganizationParser
                .GetOrganizationFromServer(repInfo.Server);

            // Assigned here rather than through the base constructor, so the base type's
            // parameterless constructor is the one used.
            mReplHandler = (IReplicationHandler)ServiceLocator
                .GetServiceLocallyOrRemotely(
                    mRepInfo.Server,
                    typeof(IReplicationHandler),
                    "ReplicationHandler",
                    null);
        }

        public override IList<BranchHead> GetBranchesHeads(
            BranchesFilter filter)
        {
            CmCallContext ctx = BeginRemoteCall();

            try
            {
                return base.GetBranchesHeads(filter);
            }
            finally
            {
                EndRemoteCall(ctx);
            }
        }

        public override List<Guid> GetExistingCsets(List<Guid> csetGuids)
        {
            CmCallContext ctx = BeginRemoteCall();

            try
            {
                return base.GetExistingCsets(csetGuids);
            }
            finally
            {
                EndRemoteCall(ctx);
            }
        }

        public override IList<BranchCandidates> FilterCandidates(
            IList<BranchCandidates> branchesCandidates)
        {
            CmCallContext ctx = BeginRemoteCall();

            try
            {
                return base.FilterCandidates(branchesCandidates);
            }
            finally
            {
                EndRemoteCall(ctx);
            }
        }

        public override IList<BranchCandidates> GetBranchesCandidates(
            List<Guid> branches, Guid excludedReplicationSource)
        {
            CmCallContext ctx = BeginRemoteCall();

            try
            {
                return base.GetBranchesCandidates(
                    branches, excludedReplicationSource);
            }
            finally
            {
                EndRemoteCall(ctx);
            }
        }

        public override SyncNewObjectsInfoResponse GetNewObjectsInfo(
            SyncNewObjectsInfoRequest request)
        {
            CmCallContext ctx = BeginRemoteCall();

            try
            {
                return base.GetNewObjectsInfo(request);
            }
            finally
            {
                EndRemoteCall(ctx);
            }
        }

        /// <summary>
        /// Returns the context that was current before the swap, and callers must pass it back to
        /// EndRemoteCall. If installing the cloned context fails, the original is restored before
        /// the exception is rethrown, so no half-set context reaches the caller.
        /// </summary>
        CmCallContext BeginRemoteCall()
        {
            CmCallContext originalCtx = CmCallContext.Current.Get();

            try
            {
                CmCallContext.Current.SetClonedCallContext(originalCtx, mOrganization, mAuth);

                return originalCtx;
            }
            catch
            {
                EndRemoteCall(originalCtx);

                throw;
            }
        }

        void EndRemoteCall(
            CmCallContext ctx)
        {
            CmCallContext.Current.Set(ctx);
        }

        Credentials mAuth;
        string mOrganization;
    }
}

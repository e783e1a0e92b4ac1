/*
 * Adapts an IReplicationHandler to the IReplicationSyncProvider shape used by the synchronizer.
 * Each query passes the repository Id from mRepInfo to the handler, wraps list arguments in
 * Serialized containers and unwraps the Data of the reply. A null reply becomes a null result.
 * GetRepositoryGuid and GetReplicationSource read only mRepInfo and never contact the handler. The
 * query methods are virtual so that a subclass can run them under another call context.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.CM.Common.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class ReplicationSyncProvider : IReplicationSyncProvider
    {
        protected RepositoryInfo mRepInfo;
        protected IReplicationHandler mReplHandler;

        /// <summary>
        /// Lets a subclass assign mRepInfo and mReplHandler itself.
        /// </summary>
        protected ReplicationSyncProvider()
        {
        }

        internal ReplicationSyncProvider(
            RepositoryInfo repInfo, IReplicationHandler replHandler)
        {
            mRepInfo = repInfo;
            mReplHandler = replHandler;
        }

        public virtual IList<BranchHead> GetBranchesHeads(BranchesFilter filter)
        {
            try
            {
                SerializedBranchesHeads serializedBranchesHeads = mReplHandler.GetBranchesHeads(
                    mRepInfo.Id, filter);

                if (serializedBranchesHeads == null)
                    return null;

                return serializedBranchesHeads.Data;
            }
            catch (Exception e)
            {
                // Only this query logs failures; the exception is rethrown unchanged after the
                // message and stack trace are written to the Replication log.
                mLog.ErrorFormat("There was an error invoking GetBranchesHeads. {0}", e.Message);
                mLog.DebugFormat(e.StackTrace);

                throw;
            }
        }

        /// <summary>
        /// Returns the GUIDs that the handler reports as existing in this repository; the
        /// synchronizer uses this to tell which side already holds a head.
        /// </summary>
        public virtual List<Guid> GetExistingCsets(List<Guid> csetGuids)
        {
            SerializedGuids serializedGuids = mReplHandler.GetExistingCsets(
                mRepInfo.Id, new SerializedGuids(csetGuids));

            if (serializedGuids == null)
                return null;

            return serializedGuids.Data;
        }

        public virtual IList<BranchCandidates> GetBranchesCandidates(
            List<Guid> branches, Guid excludedReplicationSource)
        {
            SerializedBranchesCandidates serializedBranchesCandidates =
                mReplHandler.GetBranchesCandidates(
                    mRepInfo.Id, new SerializedGuids(branches), excludedReplicationSource);

            if (serializedBranchesCandidates == null)
                return null;

            return serializedBranchesCandidates.Data;
        }

        public virtual IList<BranchCandidates> FilterCandidates(IList<BranchCandidates> branchesCandidates)
        {
            // A null or empty candidate list returns null without a handler round trip, so callers
            // get null rather than an empty list in that case.
            if (branchesCandidates == null || branchesCandidates.Count == 0)
                return null;

            SerializedBranchesCandidates serializedBranchesCandidates =
                mReplHandler.FilterBranchesCandidates(
                    mRepInfo.Id,
                    new SerializedBranchesCandidates(branchesCandidates));

            if (serializedBranchesCandidates == null)
                return null;

            return serializedBranchesCandidates.Data;
        }

        public Guid GetRepositoryGuid()
        {
            return mRepInfo.GUID;
        }

        public virtual SyncNewObjectsInfoResponse GetNewObjectsInfo(
            SyncNewObjectsInfoRequest request)
        {
            SerializedSyncNewObjectsInfoResponse serializedInfo =
                mReplHandler.GetNewObjectsInfo(
                    mRepInfo.Id,
                    new SerializedSyncNewObjectsInfoRequest(request));

            if (serializedInfo == null)
                return null;

            return serializedInfo.Data;
        }

        /// <summary>
        /// Builds the description from the GUID, name and server of mRepInfo; the synchronizer uses
        /// the remote provider's copy as the Source of its status.
        /// </summary>
        public ReplicationSourceInfo GetReplicationSource()
        {
            ReplicationSourceInfo source = new ReplicationSourceInfo();

            source.GUID = mRepInfo.GUID;
            source.RepositoryName = mRepInfo.Name;
            source.Server = mRepInfo.Server;

            return source;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

/*
 * Works out which file revisions of a branch, or of one changeset, lack local data but can be
 * fetched from a remote repository. It also builds the id translator used to fetch them.
 * CalculateHydrateInfo first collects changesets and gathers the file revisions of each changeset
 * tree. It then drops revisions that have local data, maps local ids to GUIDs and then to remote
 * ids, and drops any the remote lacks. Every stage can return null on an empty result or
 * cancellation. Only after the final filter are the changesets still holding revisions locked, and
 * the result is returned.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Client.Common;

namespace Codice.CM.Server.Replication.Hydrate
{
    internal class HydrateOperation
    {
        internal static HydrateInfo CalculateHydrateInfo(
            RepId localRepId,
            RepositoryInfo remoteRepInfo,
            BranchInfo brInfo,
            LocalCallContext localCallContext,
            RemoteCallContext remoteCallContext,
            IReplicationHandler remoteReplicationHandler,
            CancelToken cancelToken,
            UpdateSatusDelegate statusUpdater)
        {
            UpdateStatus(EnumReplicationStatus.CalculatingInitialChangeset, 0, statusUpdater);

            List<ChangesetInfo> csetsToCheck = GetChangesetToCheckForHydration(localRepId, brInfo);
            // If there are no changesets, or a cancel request arrives, the operation ends with
            // null before any tree is loaded.
            if (csetsToCheck.Count == 0 || cancelToken.IsCanceled())
                return null;

            // revsById is filled across all changesets and shrunk by each filter. revIdsByCset
            // keeps each changeset's own ids so the lock step can tell which changesets still
            // matter.
            Dictionary<long, RevisionInfo> revsById = new Dictionary<long, RevisionInfo>();
            Dictionary<ChangesetInfo, HashSet<long>> revIdsByCset =
                new Dictionary<ChangesetInfo, HashSet<long>>(csetsToCheck.Count);

            UpdateStatus(EnumReplicationStatus.FetchingRevisions, 0, statusUpdater);

            CalculateLoadedRevisions(
                localRepId, csetsToCheck, revsById, revIdsByCset, cancelToken, statusUpdater);

            // This cancel check also covers CalculateLoadedRevisions returning early with partial
            // results.
            if (revsById.Count == 0 || cancelToken.IsCanceled())
                return null;

            FilterRevisionWithData(localRepId, revsById);

            if (revsById.Count == 0 || cancelToken.IsCanceled())
                return null;

            UpdateStatus(EnumReplicationStatus.ReconcilingObjects, 0, statusUpdater);

            HydrateObjectIdTranslator translator = BuildHydrateTranslator(
                localRepId, remoteRepInfo, revsById.Values,
                localCallContext, remoteCallContext, remoteReplicationHandler, cancelToken);

            // A null translator means cancellation was seen while resolving ids.
            if (translator == null)
                return null;

            FilterNotExistingRevisionOnRemote(revsById, translator);

            if (revsById.Count == 0 || cancelToken.IsCanceled())
                return null;

            // Locking comes last, so only changesets holding revisions that survived every filter
            // are locked.
            TransactionManager.Get().Locker.LockChangesetsInReplication(
                localRepId, GetChangesetsToHydrate(revIdsByCset, revsById.Keys));

            HydrateInfo result = new HydrateInfo();
            result.RevisionsToHydrate = new List<RevisionInfo>(revsById.Values);
            result.Translator = translator;

            return result;
        }

        static List<ChangesetInfo> GetChangesetToCheckForHydration(
            RepId repId, BranchInfo brInfo)
        {
            // A positive branch id selects every changeset on that branch. Otherwise only the
            // changeset whose number is in brInfo.Changeset is checked.
            if (brInfo.Id > 0)
                return DataQueryFactory.Get().GetChangesetsOnBranch(repId, brInfo.Id);

            List<long> csetNumbers = new List<long>();
            csetNumbers.Add(brInfo.Changeset);

            return DataQueryFactory.Get().FindChangesetsByNumber(repId, csetNumbers);
        }

        static void CalculateLoadedRevisions(
            RepId repId,
            List<ChangesetInfo> csetsToCheck,
            Dictionary<long, RevisionInfo> revsById,
            Dictionary<ChangesetInfo, HashSet<long>> revIdsByCset,
            CancelToken cancelToken,
            UpdateSatusDelegate statusUpdater)
        {
            int startTime = Environment.TickCount;

            int processedTrees = 0;

            foreach (ChangesetInfo csetToCheck in csetsToCheck)
            {
                if (cancelToken.IsCanceled())
                    return;

                TreeNode tree = DataQueryFactory.Get().GetChangesetTree(
                    repId, csetToCheck.ChangesetId, false, "/");

                // The set is registered before it is filled, so the dictionary holds the same
                // instance the finder adds ids to.
                HashSet<long> revIdsOnCset = new HashSet<long>();
                revIdsByCset.Add(csetToCheck, revIdsOnCset);

                HydrateFilesFinder.FindFileRevisionsOnTree(tree, revsById, revIdsOnCset);

                // Progress is the number of trees processed so far, for example 3 after the third
                // changeset.
                UpdateStatus(EnumReplicationStatus.FetchingRevisions, ++processedTrees, statusUpdater);
            }

            mLog.DebugFormat("Hydrate - Process {0} changesets trees: {1}ms",
                processedTrees, Environment.TickCount - startTime);
        }

        static void FilterRevisionWithData(
            RepId repId, Dictionary<long, RevisionInfo> revsById)
        {
            // Revisions the blob query reports as already having data are removed, so only
            // revisions with no local data remain.
            List<long> revIdsWithData = DataQueryFactory.GetBlobQuery().GetRevisionIdsWithData(
                repId, revsById.Keys);

            foreach (long revIdWithData in revIdsWithData)
            {
                revsById.Remove(revIdWithData);
            }
        }

        static HydrateObjectIdTranslator BuildHydrateTranslator(
            RepId localRepId,
            RepositoryInfo remoteRepInfo,
            ICollection<RevisionInfo> revisionsToHydrate,
            LocalCallContext localCallContext,
            RemoteCallContext remoteCallContext,
            IReplicationHandler remoteReplicationHandler,
            CancelToken cancelToken)
        {
            int startTime = Environment.TickCount;

            // Local ids are mapped to GUIDs first, because the remote is asked to resolve GUIDs
            // into its own ids.
            Dictionary<long, Guid> guidByRevId = GetLocalRevisionIdGuidMapping(
                localRepId, revisionsToHydrate);

            mLog.DebugFormat("Hydrate - Calculate local guids for {0} revisions to hydrate: {1}ms",
                revisionsToHydrate.Count, Environment.TickCount - startTime);

            if (cancelToken.IsCanceled())
                return null;

            startTime = Environment.TickCount;

            Dictionary<Guid, long> revIdByGuidAtRemote = GetRemoteGuidRevIdMapping(
                remoteRepInfo, guidByRevId.Values,
                localCallContext, remoteCallContext, remoteReplicationHandler);

            mLog.DebugFormat("Hydrate - Calculate remote ids for {0} revisions to hydrate: {1}ms",
                revisionsToHydrate.Count, Environment.TickCount - startTime);

            if (cancelToken.IsCanceled())
                return null;

            // The cancel checks above return null between the two slow lookups, so no translator
            // is built once cancellation is seen.
            return HydrateObjectIdTranslator.Build(guidByRevId, revIdByGuidAtRemote);
        }

        static void FilterNotExistingRevisionOnRemote(
            Dictionary<long, RevisionInfo> revsById,
            HydrateObjectIdTranslator translator)
        {
            List<long> revIdsNotOnRemote = new List<long>();
            // Ids are collected first and removed in a second loop, because removing entries from
            // a Dictionary while enumerating its Keys throws.
            foreach (long revIdToHydrate in revsById.Keys)
            {
                if (!translator.IsRevisionOnRemote(revIdToHydrate))
                    revIdsNotOnRemote.Add(revIdToHydrate);
            }

            if (revIdsNotOnRemote.Count == 0)
                return;

            foreach (long revIdNotOnRemote in revIdsNotOnRemote)
            {
                revsById.Remove(revIdNotOnRemote);
            }
        }

        static List<ChangesetInfo> GetChangesetsToHydrate(
            Dictionary<ChangesetInfo, HashSet<long>> revIdsByCset,
            ICollection<long> revIdsToHydrate)
        {
            List<ChangesetInfo> csetsWithHydrateRevisions = new List<ChangesetInfo>();

            foreach (KeyValuePair<ChangesetInfo, HashSet<long>> revIdsInCset in revIdsByCset)
            {
                // Example: changesets holding {1, 2} and {3}, with only 3 left to hydrate, yield
                // just the second changeset.
                if (ContainsRevisionsToHydrate(revIdsInCset.Value, revIdsToHydrate))
                    csetsWithHydrateRevisions.Add(revIdsInCset.Key);
            }

            return csetsWithHydrateRevisions;
        }

        static Dictionary<long, Guid> GetLocalRevisionIdGuidMapping(
            RepId repId, ICollection<RevisionInfo> revs)
        {
            Dictionary<long, Guid> guidByRevId = new Dictionary<long, Guid>(revs.Count);
            List<long> revIdsWithoutGuid = new List<long>();

            foreach (RevisionInfo rev in revs)
            {
                // Revisions whose GUID equals Guid.Empty are gathered and resolved with one batch
                // query instead of one query each.
                if (rev.GUID == Guid.Empty)
                {
                    revIdsWithoutGuid.Add(rev.Id);
                    continue;
                }
                guidByRevId.Add(rev.Id, rev.GUID);
            }

            if (revIdsWithoutGuid.Count == 0)
                return guidByRevId;

            Guid[] guids = DataQueryFactory.Get().GetGuidsFromObjectIds(repId, revIdsWithoutGuid.ToArray());
            for (int i = 0; i < revIdsWithoutGuid.Count; i++)
            {
                // This relies on the returned array lining up index by index with
                // revIdsWithoutGuid.
                guidByRevId[revIdsWithoutGuid[i]] = guids[i];
            }
            return guidByRevId;
        }

        static Dictionary<Guid, long> GetRemoteGuidRevIdMapping(
            RepositoryInfo remoteRepInfo,
            ICollection<Guid> revGuids,
            LocalCallContext localCallContext,
            RemoteCallContext remoteCallContext,
            IReplicationHandler remoteReplicationHandler)
        {
            Dictionary<Guid, long> revIdByGuidAtRemote = new Dictionary<Guid, long>(revGuids.Count);

            // Remote calls need the remote call context, and finally switches back to the local
            // one whether the call succeeds or fails.
            remoteCallContext.Set();
            try
            {
                List<Guid> sourceRevGuids = new List<Guid>(revGuids);

                List<long> remoteIds = remoteReplicationHandler.GetObjectIdsFromGuids(
                    remoteRepInfo.Id, sourceRevGuids);

                for (int i = 0; i < sourceRevGuids.Count; i++)
                {
                    // Assumes remoteIds matches sourceRevGuids position by position. GUIDs the
                    // remote does not hold come back with a non-positive id and are not mapped.
                    if (remoteIds[i] <= 0)
                        continue;

                    revIdByGuidAtRemote[sourceRevGuids[i]] = remoteIds[i];
                }

                return revIdByGuidAtRemote;
            }
            catch (Exception e)
            {
                // A not-supported-method error from the remote becomes a CmException naming the
                // server, and any other error is rethrown unchanged.
                if (!NotSupportedMethod.IsNotSupportedMethodError(e))
                    throw;

                mLog.DebugFormat(
                    "Hydrate - Remote server doesn't support block GUID resolution. Block call error: {0}",
                    e.Message);

                throw new CmException("FETCH_WITH_NO_DATA_NOT_SUPPORTED", remoteRepInfo.Server);
            }
            finally
            {
                localCallContext.Set();
            }
        }

        static bool ContainsRevisionsToHydrate(
            HashSet<long> csetRevIds, ICollection<long> revIdsToHydrate)
        {
            foreach (long revId in revIdsToHydrate)
            {
                if (csetRevIds.Contains(revId))
                    return true;
            }

            return false;
        }

        static void UpdateStatus(
            EnumReplicationStatus status, long progress, UpdateSatusDelegate statusUpdater)
        {
            // Every stage reports through this helper, and progress stays 0 except while changeset
            // trees are being fetched.
            ReplicationStatus replicationStatus = new ReplicationStatus();
            replicationStatus.Status = status;
            replicationStatus.Progress = progress;
            statusUpdater(replicationStatus);
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
        internal delegate void UpdateSatusDelegate(ReplicationStatus status);
    }

    /// <summary>
    /// Holds the revisions left after every filter in CalculateHydrateInfo, together with the
    /// translator from their local ids to remote ids.
    /// </summary>
    internal class HydrateInfo
    {
        internal List<RevisionInfo> RevisionsToHydrate;
        internal HydrateObjectIdTranslator Translator;
    }
}

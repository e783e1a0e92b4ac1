/*
 * Puts permission checks in front of a chained IItemHandler that does the actual work. Most public
 * calls either check a repository, branch or object permission before delegating, filter or prune
 * what the chained handler returns, or simply forward the call. The chained handler is set once
 * through Chain and is shared by every method; most methods return null, false or nothing while it
 * is unset. Trees, diffs, query results and branch explorer data are cut down to what the calling
 * user may see, using the owning changeset's branch and owner. When the caller forbids pruning,
 * the code throws instead if pruning would have been needed. The nested
 * ReleaseDiagramSecurityCheck removes rows from release diagram DataTables for objects the user
 * cannot view.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Web;
using System.IO;
using System.Data;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;
using Codice.CM.Server.Annotate;
using Codice.CM.Server.Cloaked;
using Codice.CM.Server.Diff;
using Codice.CM.Server.Lock;
using Codice.CM.Server.Merge;
using Codice.CM.Server.MergeRules;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Replication;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class SecuredItemHandler : MarshalByRefObject, IChain, IItemHandler, ICmService
    {
        /// <summary>
        /// Shared performance logger. Try-checkin and checkin durations, and the time spent
        /// filtering query and explorer results, are written here in milliseconds measured with
        /// Environment.TickCount.
        /// </summary>
        public static readonly Codice.LogWrapper.ILog mPerfLog = 
            Codice.LogWrapper.LogManager.GetLogger("UpdatePerf");
        static readonly Codice.LogWrapper.ILog mOperationsLog = 
            Codice.LogWrapper.LogManager.GetLogger("Operations");

        /// <summary>
        /// Next handler in the chain. Only Chain writes it, and every delegating method reads it;
        /// methods that test it for null return null, false or nothing until a chain is set.
        /// </summary>
        IItemHandler mChained;

        /// <summary>
        /// A MarshalByRefObject that returns null here gets an infinite remoting lease, so the
        /// handler is not collected while remote clients still hold a reference.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(
            object dst,
            string interfaceName)
        {
            // Only the first target offered under the IItemHandler name is kept. Later calls, and
            // targets offered for any other interface name, are ignored.
            if (interfaceName == "IItemHandler" && mChained == null)
            {
                mChained = (IItemHandler)dst;
            }
        }

        public void SetGarage(ServiceGarage garage)
        {
            // SetGarage, InitService and ShutdownService are passed on only when the chained
            // handler also implements ICmService; otherwise they do nothing.
            if (mChained is ICmService)
            {
                ((ICmService)mChained).SetGarage(garage);
            }
        }

        public void InitService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).InitService();
            }
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).ShutdownService();
            }
        }

        public DiffResult Diff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags)
        {
            // A full diff is a subtree diff rooted at "/" with no client-side changed trees.
            return SubtreeDiff(
                repId, srcCsetId, dstCsetId, "/", flags);
        }

        public DiffResult DiffWithChanges(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            SerializedTreeChangedNode srcChangedTree,
            SerializedTreeChangedNode dstChangedTree,
            DiffModifiers flags)
        {
            // Unwraps the serialized changed trees. A null wrapper, or one whose Data is not a
            // TreeChangedNode, becomes null, which is the same value SubtreeDiff passes.
            return RunSubtreeDiff(
                repId,
                srcCsetId,
                dstCsetId,
                srcChangedTree == null ? null : srcChangedTree.Data as TreeChangedNode,
                dstChangedTree == null ? null : dstChangedTree.Data as TreeChangedNode,
                "/",
                flags);
        }

        public DiffResult SubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags)
        {
            // Diff limited to cmPath, with no changed trees supplied by the client.
            return RunSubtreeDiff(
                repId, srcCsetId, dstCsetId, null, null, cmPath, flags);
        }

        /// <summary>
        /// Diffs two changesets and prunes the result to what the caller may see. Read permission
        /// is required on the destination changeset's branch, and its absence throws. The source
        /// changeset is not looked up or permission-checked here. Pruning uses the destination
        /// branch, cmPath and the destination changeset's owner.
        /// </summary>
        DiffResult RunSubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            TreeChangedNode srcChangedTree,
            TreeChangedNode dstChangedTree,
            string cmPath,
            DiffModifiers flags)
        {
            ChangesetInfo dstCset = GetChangesetByNumber(repId, dstCsetId);

            // A missing destination changeset throws with its number instead of returning an empty
            // diff.
            if (dstCset == null)
                throw new CmException("CHANGESET_DOESNTEXIST", dstCsetId);

            // This check comes before the diff runs, so an unreadable branch never reaches
            // DiffOperation.
            CheckPermission(repId, dstCset.BranchId, Permissions.read, true);

            DiffResult diff = DiffOperation.Diff(
                repId, srcCsetId, dstCset, srcChangedTree, dstChangedTree, cmPath, flags);

            // An empty diff skips both pruning and InitializeForAgregation.
            if (diff.Diffs.Count == 0)
                return diff;

            // When UseSecuredTrees is set, neither PruneDifferences nor InitializeForAgregation is
            // called here.
            if (DiffOperation.IsFlagSet(flags, DiffModifiers.UseSecuredTrees))
                return diff;

            diff.Diffs = SecurityManager.SecurityFactory.GetCheckPermission().PruneDifferences(
                repId, dstCset.BranchId, cmPath, diff.Diffs, dstCset.Owner);

            // Runs on the pruned collection, so it only sees the entries left after pruning.
            diff.Diffs.InitializeForAgregation();
            return diff;
        }

        /// <summary>
        /// Plain pass-through: writes and reads of object data are forwarded without any permission
        /// check in this handler.
        /// </summary>
        public void SetObjectsData(
            RepId repId,
            LongArray objIds,
            BaseObjectDataInfo[] datas,
            ULongArray segments)
        {
            if (mChained == null)
                return;

            mChained.SetObjectsData(repId, objIds, datas, segments);
        }

        public RevisionInfo GetRevisionInfo(
            RepId repId,
            long revisionId)
        {
            if (mChained == null)
                return null;

            return mChained.GetRevisionInfo(repId, revisionId);
        }

        public RevisionInfoArray GetRevisionsInfo(
            RepId repId,
            List<long> revisionIds)
        {
            if (mChained == null)
                return null;

            return mChained.GetRevisionsInfo(repId, revisionIds);
        }

        public DataPacket GetObjectData(
            RepId repId,
            long objId,
            EnumDataType dataType,
            ulong segment)
        {
            if (mChained == null)
                return null;

            return mChained.GetObjectData(repId, objId, dataType, segment);
        }

        public DataPacket GetObjectsData(
            RepId repId,
            LongArray revIds,
            EnumDataType[] types,
            ULongArray segments)
        {
            if (mChained == null)
                return null;

            return mChained.GetObjectsData(repId, revIds, types, segments);
        }

        public void RemoveFilesData(
            RepId repId,
            LongArray revIds)
        {
            if (mChained == null)
                return;

            mChained.RemoveFilesData(repId, revIds);
        }

        /// <summary>
        /// Validates a pending check-in without committing it. The steps are: build options from
        /// the pending merge links and the CheckChanged request, check permissions on the changed
        /// tree, check moved items against secured paths, then run the try-checkin operation.
        /// Exceptions from the security step and from the operation are returned together, security
        /// ones first.
        /// </summary>
        public CheckinException[] TryCheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            TryCheckinSource tryCiSource)
        {
            if (mChained == null)
                return null;

            // Loaded at most once. It is filled here only when items were moved, then handed to
            // RunTryCheckinOperation, which loads it itself only if it is still null.
            TreeNode serverTree = null;

            int start = Environment.TickCount;

            PendingMergeLink[] pendingMergeLinks = tryCiSource.pendingMergeLinks == null ?
                null : tryCiSource.pendingMergeLinks.Data;

            // The pending merge links decide whether this is a Gluon try-checkin. That in turn
            // decides below whether security problems are collected into a list or checked by
            // CheckPermission.
            TryCheckinOptions options = CheckinHackOptions.GetTryCheckinOptions(pendingMergeLinks);

            if (tryCiSource.bCheckChanged)
                options |= TryCheckinOptions.CheckChanged;

            // A Gluon try-checkin gets its problems back as a list. Otherwise the permission check
            // runs and null is returned, so securityExceptions is null for every non-Gluon call.
            List<CheckinException> securityExceptions = CheckCheckinTreePermissions(
                repId, brId, changedTree, options.HasFlag(TryCheckinOptions.IsGluonTryCheckin));

            IList<long> movedItems = MovedItemsFinder.FindMovedItemIds(changedTree.Data);
            // Moved items need the owner and the full recursive server tree of the loaded
            // changeset, so CheckMovedSecuredPathsCollisions can compare the changed tree against
            // it.
            if (movedItems.Count > 0)
            {
                SEID owner = DataQueryFactory.Get().GetChangesetOwner(
                    repId, tryCiSource.loadedChangesetId);

                // A loaded changeset with no owner is treated as not found and aborts the
                // try-checkin.
                if (owner == null)
                    throw new CmException("CS_NOT_FOUND", tryCiSource.loadedChangesetId);

                // This is the tree that is later passed on, which spares RunTryCheckinOperation a
                // second load.
                serverTree = mChained.GetChangesetTree(
                    repId, tryCiSource.loadedChangesetId, "/", TreeOptions.Recursive).Data;

                SecurityManager.SecurityFactory.GetCheckPermission()
                    .CheckMovedSecuredPathsCollisions(
                        repId, brId, movedItems, changedTree.Data, serverTree, owner);
            }

            // The logged time covers the tree-permission check and, when items were moved, the
            // server tree load and collision check.
            mPerfLog.InfoFormat(
                "TryCheckin initial security check [{0}] ms",
                Environment.TickCount - start);

            start = Environment.TickCount;

            CheckinException[] tryExceptions = RunTryCheckinOperation(
                repId,
                brId,
                changedTree,
                tryCiSource.loadedChangesetId,
                tryCiSource.comment,
                CheckinHackOptions.GetCleanMergeLinks(pendingMergeLinks),
                serverTree,
                options);

            mPerfLog.InfoFormat(
                "TryCheckin operation [{0}] ms",
                Environment.TickCount - start);

            // With no security list, the operation's result is returned as is, possibly null.
            // Otherwise operation exceptions are appended after the security ones: 2 security plus
            // 1 operation exception gives an array of 3.
            if (securityExceptions == null)
                return tryExceptions;

            if (tryExceptions != null)
                securityExceptions.AddRange(tryExceptions);

            return securityExceptions.ToArray();
        }
        
        public CheckInResult CheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            CheckinSource ciSource)
        {
            if (mChained == null)
                return null;

            int start = Environment.TickCount;

            // No permission check is made in this method; the call is forwarded and only its
            // duration is logged.
            CheckInResult result = mChained.CheckIn(repId, brId, changedTree, ciSource);

            mPerfLog.InfoFormat(
                "Checkin operation [{0}] ms",
                Environment.TickCount - start);

            return result;
        }

        public CheckInResult CheckIn(
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource)
        {
            if (mChained == null)
                return null;

            int start = Environment.TickCount;

            // Same timing wrapper, for a check-in given a root revision id.
            CheckInResult result = mChained.CheckIn(
                repId, brId, rootRevId, ciSource);

            mPerfLog.InfoFormat(
                "Checkin operation [{0}] ms",
                Environment.TickCount - start);

            return result;
        }

        public ChildItem[] GetRevisionChildren(
            RepId repId,
            long directoryRevisionId)
        {
            if (mChained == null)
                return null;

            return mChained.GetRevisionChildren(
                repId, directoryRevisionId);
        }

        public HistoryBase[] GetRevisionHistory(
            RepId repId,
            long itemId)
        {
            if (mChained == null)
                return null;

            // The chained history is filtered through FilterRevisionHistory with the current
            // permission checker before it is returned.
            HistoryBase[] list = mChained.GetRevisionHistory(repId, itemId);

            return FilterRevisionHistory.Filter(
                list, SecurityManager.SecurityFactory.GetCheckPermission());
        }

        public HistoryBase[] GetRevisionTree(
            RepId repId,
            long itemId)
        {
            // Always throws, whatever the arguments.
            throw new Exception("The revision tree is not available anymore.");
        }

        public AnnotateNode GetAnnotate(RevisionInfo revInfo)
        {
            if (mChained == null)
                return null;

            return mChained.GetAnnotate(revInfo);
        }

        public AnnotateNode GetAnnotateGraphForBranchDifferences(
            RepId repId,
            long brId,
            long itemId,
            long revId)
        {
            if (mChained == null)
                return null;

            return mChained.GetAnnotateGraphForBranchDifferences(
                repId, brId, itemId, revId);
        }

        public AnnotateNode GetAnnotateGraphForChangesetDifferences(
            RepId repId,
            long csetId,
            long itemId,
            long revId)
        {
            if (mChained == null)
                return null;

            return mChained.GetAnnotateGraphForChangesetDifferences(
                repId, csetId, itemId, revId);
        }

        public ItemInfo GetItemInfo(
            RepId repId,
            long itemId)
        {
            if (mChained == null)
                return null;

            return mChained.GetItemInfo(repId, itemId);
        }

        public string[] GetLastItemNames(
            RepId repId,
            LongArray itemIds)
        {
            if (mChained == null)
                return null;

            return mChained.GetLastItemNames(repId, itemIds);
        }

        public void ChangeRevisionType(RepId repId, long itemId, EnumRevisionType type)
        {
            if (mChained == null)
                return;

            mChained.ChangeRevisionType(repId, itemId, type);
        }

        /// <summary>
        /// Prefix of a raw query that only administrators may run. The prefix is stripped before
        /// the query is forwarded, and every cache is cleared first.
        /// </summary>
        static readonly string EXEC_QUERY = "execquery";
        /// <summary>
        /// Prefix of a children query. It also requires an administrator but is forwarded
        /// unchanged.
        /// </summary>
        static readonly string CH_QUERY = "children";
        
        /// <summary>
        /// Runs a raw query through the chained handler. The advancedquery repository permission is
        /// required for every query. After that, prefixed queries need an administrator, while
        /// unprefixed ones are screened for modifying keywords.
        /// </summary>
        public object ExecuteQuery(
            RepId repId,
            string query)
        {          
            if (mChained == null)
                return null;

            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                repId, Permissions.advancedquery))
            {
                // Outside an import context the denial is a regular ACL exception. During an
                // import, a plain Exception with an explanatory message is thrown instead.
                if (!CmCallContext.Current.IsImportCtx())
                    throw SecurityManager.SecurityHandler.NewSecurityAclException(new SOTRepository(repId),
                        Permissions.advancedquery.ToString());

                throw new Exception(
                    "You don't have advancedquery permission on the repository. The server has " +
                    "been updated to require advancedquery for import operations due security " +
                    "reasons. Alternatively you can update your client to a newer version that " +
                    "will not require advancedquery anymore.");
            }

            // StartsWith is case-sensitive here, so "EXECQUERY select" is not treated as prefixed
            // and goes through the keyword screen instead.
            bool isExecQuery = query.StartsWith(EXEC_QUERY);

            // Unprefixed queries are rejected by returning null, not by throwing, when the
            // upper-cased text contains any listed keyword anywhere, even inside another word. For
            // example, "select lastupdate" becomes "SELECT LASTUPDATE", which contains "UPDATE",
            // so null is returned.
            if (!isExecQuery && !query.StartsWith(CH_QUERY))
            {
                if (CheckInvalids(
                        query.ToUpper(),
                        new string[] { "DROP", "DELETE", "ALTER", "GRANT", "REVOKE", "INSERT", "UPDATE" }))
                {
                    return null;
                }
            }
            else
            {
                // Both prefixed forms need an administrator; a non-administrator gets
                // SECURITY_CANT_RUN_EXECQUERY even when advancedquery was granted.
                SEID user = CmCallContext.Current.GetUser();

                if (!SecurityManager.SecurityFactory.IsAdministrator(user))
                {
                    throw new CmSecurityException("SECURITY_CANT_RUN_EXECQUERY");
                }

                if (isExecQuery)
                {
                    // For "execquery SELECT 1" the nine-character prefix is cut, leaving " SELECT
                    // 1" with its leading space, and all caches are cleared before it runs.
                    query = query.Substring(EXEC_QUERY.Length);

                    CacheManager.ClearAll();
                }
            }

            return mChained.ExecuteQuery(repId, query);
        }

        public object GetReleaseDiagramInfo(
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            int stage)
        {
            if (mChained == null)
                return null;

            object diagramResults = mChained.GetReleaseDiagramInfo(
                repId, utcStartTicks, utcEndTicks, stage);

            // Filtering happens after the chained call, and only the filtering time is logged.
            int start = Environment.TickCount;

            SerializedBranchExplorerData ds = diagramResults as SerializedBranchExplorerData;

            ReleaseDiagramSecurityCheck diagramCheck = new ReleaseDiagramSecurityCheck();
            // Stage 0 filters branches and the changesets on them, stage 1 filters labels, and any
            // other stage returns the data unfiltered.
            if (stage == 0)
            {
                diagramCheck.CleanDatasetForStage0(repId, ds);
            }
            else if (stage == 1)
            {
                diagramCheck.CleanDatasetForStage1(repId, ds);
            }

            mPerfLog.DebugFormat("GetReleaseDiagramInfo time checking security {0} ms",
                Environment.TickCount - start);

            return diagramResults;
        }

        public BranchExplorerData GetBranchExplorer(
            RepId repId,
            long utcStartTicks,
            long utcEndTicks)
        {
            if (mChained == null)
                return null;

            // The chained result is cast to ServerBranchExplorerData, whose SecurityCheckDatas
            // feed the cleaning of branches, changesets and labels. The same object is returned
            // after the cleaning calls.
            ServerBranchExplorerData data = (ServerBranchExplorerData)
                mChained.GetBranchExplorer(repId, utcStartTicks, utcEndTicks);

            int start = Environment.TickCount;

            // Branches and changesets are cleaned together before labels; labels get their own
            // call with the same security data.
            BranchExplorerSecurityCheck.CleanBranchesAndChangesets(
                repId, data.SecurityCheckDatas, data.Branches, data.Changesets);

            BranchExplorerSecurityCheck.CleanLabels(
                repId, data.SecurityCheckDatas, data.Labels);

            mPerfLog.DebugFormat("GetBranchExplorer time checking security {0} ms",
                Environment.TickCount - start);

            return data;
        }

        public object ExecuteSimpleQuery(
            RepId repId,
            Query query)
        {
            if (mChained == null)
                return null;

            // The query runs unfiltered first. CheckQuerySecurity then removes entries from the
            // result object, so the returned reference holds only the filtered entries.
            object result = mChained.ExecuteSimpleQuery(repId, query);

            int start = Environment.TickCount;
            CheckQuerySecurity(repId, query, result);
            mPerfLog.DebugFormat("ExecuteSimpleQuery time checking security {0} ms", Environment.TickCount - start);

            return result;
        }

        public object[] ExecuteSimpleQuery(
            RepIdArray repIds,
            Query[] queries)
        {
            if (mChained == null)
                return null;

            object[] results = mChained.ExecuteSimpleQuery(repIds, queries);

            int start = Environment.TickCount;
            // Results are matched to queries and repositories by index: results[i] is checked
            // against queries[i] in repIds.Data[i].
            for (int i = 0; i < queries.Length; i++)
            {
                CheckQuerySecurity(repIds.Data[i], queries[i], results[i]);
            }

            mPerfLog.DebugFormat(
                "ExecuteSimpleQuery[] - Time checking security: {0} ms", Environment.TickCount - start);

            return results;
        }

        /// <summary>
        /// Turns a revision spec into a RevisionInfo. It returns null for an invalid spec, an
        /// unknown changeset, no read permission on the changeset's branch, or nothing resolved, so
        /// callers cannot tell these cases apart.
        /// </summary>
        public RevisionInfo ResolveRevSpec(RepId repId, RevSpec spec)
        {
            if (!SecuredRevisionSpecResolver.IsValidSpec(spec))
                return null;

            ChangesetInfo cset = SecuredRevisionSpecResolver.GetChangesetFromRevSpec(
                repId, spec);

            if (cset == null)
                return null;

            // Read permission is checked without throwing, so a denied branch looks the same as an
            // unknown changeset.
            if (!CheckPermission(repId, cset.BranchId, Permissions.read, false))
                return null;

            // An item-id spec in an incomplete changeset is answered by a direct revision lookup
            // instead of a tree. That lookup throws when path permissions would need checking.
            if (!cset.bIsComplete && SecuredRevisionSpecResolver.IsItemIdSpec(spec))
                return GetUnsecuredRevisionInfoFromItemIdSpec(repId, spec, cset);

            // Resolve returns the item's tree, and the revision info on its root node is the
            // answer.
            RevisionTree revTree = SecuredRevisionSpecResolver.Resolve(repId, spec, cset);
            if (revTree != null)
                return revTree.Tree.RevInfo;
            return null;
        }

        public ChangesetInfo GetChangesetInfo(
            RepId repId,
            long csNumber)
        {
            if (mChained == null)
                return null;

            return mChained.GetChangesetInfo(repId, csNumber);
        }

        public List<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            List<long> csNumbers)
        {
            if (mChained == null)
                return null;

            return mChained.GetChangesetsInfo(repId, csNumbers);
        }

        public ChangesetInfo GetChangesetInfo(
            RepId repId,
            System.Guid csGuid)
        {
            if (mChained == null)
                return null;

            return mChained.GetChangesetInfo(repId, csGuid);
        }

        public void UpdateObject(
            RepId repId,
            RepObjectInfo repObjInfo)
        {
            if (mChained == null)
                return;

            // The changecomment permission is checked on the object itself, using the repository
            // id carried by repObjInfo rather than the repId argument.
            CheckPermission(repObjInfo.RepId, repObjInfo.Id, Permissions.changecomment, true);

            mChained.UpdateObject(repId, repObjInfo);
        }

        public MergeResult CalculateMerge(
            SerializedMergeSource source)
        {
            // The branch and attribute handlers are looked up by name in the ServiceGarage on each
            // call. This handler is passed in both to the calculation and to the merge rule
            // operations.
            return SecuredCalculateMerge.Calculate(
                source.Data,
                this,
                (IBranchHandler)ServiceGarage.Get().FindService("BranchHandler"),
                StoreMergeRulesService.Get(),
                new MergeRuleOperations((IAttributeHandler)ServiceGarage.Get().FindService(
                    "AttributeHandler"),
                    this)).Result;
        }

        public CalculateMergeResult InternalCalculateMergeToForXlink(
            MergeSource source)
        {
            // Same calculation as MergeTo performs; the merge date ticks it produces are discarded
            // here.
            long mergeDateTimeTicks;
            return SecuredCalculateMerge.CalculateForMergeTo(source,
                (IBranchHandler)ServiceGarage.Get().FindService("BranchHandler"),
                StoreMergeRulesService.Get(),
                new MergeRuleOperations((IAttributeHandler)ServiceGarage.Get().FindService(
                    "AttributeHandler"),
                    this), out mergeDateTimeTicks);
        }

        public MergeToResult MergeTo(
            SerializedMergeSource source,
            string comment)
        {
            long mergeDateTimeTicks;
            CalculateMergeResult calcResult = SecuredCalculateMerge.CalculateForMergeTo(source.Data,
                (IBranchHandler)ServiceGarage.Get().FindService("BranchHandler"),
                StoreMergeRulesService.Get(),
                new MergeRuleOperations((IAttributeHandler)ServiceGarage.Get().FindService(
                    "AttributeHandler"),
                    this), out mergeDateTimeTicks);

            // Stays Guid.Empty unless SolveConflictsInServer is set in the merge options, in which
            // case it is read from the merge source.
            Guid solveConflictsGuid = Guid.Empty;

            if (MergeOptionsChecker.IsOptionSet(
                source.Data.mergeOptions, MergeOptions.SolveConflictsInServer))
            {
                solveConflictsGuid = MergeToHackTriggerTransaction.GetFromMergeSource(
                    source.Data);
            }

            // The merge is performed with the date ticks produced by the calculation above, so
            // both steps share one timestamp.
            return Codice.CM.Server.Merge.MergeTo.Merge(
                source.Data, mergeDateTimeTicks, calcResult, comment, solveConflictsGuid);
        }

        public void MoveChangeset(RepId repId, long changesetId, long branchId)
        {
            if (mChained == null)
                return;

            // Both the changeset's current branch and the target branch must exist and grant
            // change permission. Existence is checked first, so a missing branch reports
            // CANT_LOCATE_OBJECT_IN_REP instead of a security error.
            ChangesetInfo changesetInfo = GetChangesetByNumber(repId, changesetId);
            if (changesetInfo == null)
                throw new CmException("CANT_LOCATE_CHANGESET_TO_MOVE_IN_DATABASE", changesetId);

            if (!IsExistingBranch(repId, changesetInfo.BranchId))
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", changesetInfo.BranchId);

            if (!IsExistingBranch(repId, branchId))
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", branchId);

            //check on the source branch
            CheckPermission(repId, changesetInfo.BranchId, Permissions.change, true);

            //check on the destination branch
            CheckPermission(repId, branchId, Permissions.change, true);

            mChained.MoveChangeset(repId, changesetId, branchId);
        }

        public bool DeleteChangeset(RepId repId, long changesetId)
        {
            if (mChained == null)
                return false;

            ChangesetInfo changesetInfo = GetChangesetByNumber(repId, changesetId);
            if (changesetInfo == null)
                throw new CmException("CANT_LOCATE_CHANGESET_TO_DELETE_IN_DATABASE", changesetId);

            // Deleting needs rmchangeset on the branch that holds the changeset, not on the
            // changeset itself.
            CheckPermission(repId, changesetInfo.BranchId, Permissions.rmchangeset, true);

            return mChained.DeleteChangeset(repId, changesetId);
        }

        /// <summary>
        /// Deletes the items with all their revisions; needs the obliterate permission on the
        /// repository.
        /// </summary>
        public void Obliterate(RepId repId, LongArray itemIds)
        {
            if (mChained == null)
                return;

            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(
                repId, Permissions.obliterate))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(new SOTRepository(repId),
                    Permissions.obliterate.ToString());
            }

            mChained.Obliterate(repId, itemIds);
        }

        public void ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks)
        {
            mChained.ResetRepositoryDateIfEmpty(repId, utcTimeTicks);
        }

        public void ArchiveData(RepId repId, ArchiveSegment[] segments, Guid volume, string comment, string baseFileName)
        {
            if (mChained == null)
                return;

            // Archiving and unarchiving are limited to administrators, and both report
            // SECURITY_CANT_ARCHIVE on refusal.
            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
            {
                throw new CmSecurityException("SECURITY_CANT_ARCHIVE");
            }

            mChained.ArchiveData(repId, segments, volume, comment, baseFileName);
        }

        public void UnarchiveData(RepId repId, LongArray revIds)
        {
            if (mChained == null)
                return;

            if (!SecurityManager.SecurityFactory.IsAdministrator(CmCallContext.Current.GetUser()))
            {
                throw new CmSecurityException("SECURITY_CANT_ARCHIVE");
            }

            mChained.UnarchiveData(repId, revIds);
        }

        /// <summary>
        /// Returns a serialized node with null data, not null, when the changeset is missing or
        /// unreadable. Otherwise it prunes the chained tree for the changeset's branch and owner.
        /// </summary>
        public SerializedTreeNode GetChangesetTree(RepId repId, long csetId, string cmpath, TreeOptions options)
        {
            ChangesetInfo cset = GetChangesetByNumber(repId, csetId);
            if (cset == null)
                return new SerializedTreeNode(repId, null);

            if (!CheckPermission(repId, cset.BranchId, Permissions.read, false))
                return new SerializedTreeNode(repId, null);

            // Permission is checked on the changeset's branch before the tree is loaded, so a
            // denied caller costs no tree load.
            SerializedTreeNode tree = mChained.GetChangesetTree(repId, csetId, cmpath, options);

            return PruneTree(repId, cmpath, options, cset, tree);
        }

        public SerializedTreeNode GetChangesetCloakedTree(RepId repId, long csetNumber, string cmpath, TreeOptions treeOptions, List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            ChangesetInfo cset = GetChangesetByNumber(repId, csetNumber);
            if (cset == null)
                return new SerializedTreeNode(repId, null);

            if (!CheckPermission(repId, cset.BranchId, Permissions.read, false))
                return new SerializedTreeNode(repId, null);

            // Cloaking is done by the chained handler; pruning is applied here afterwards, in the
            // same way as GetChangesetTree.
            SerializedTreeNode tree = mChained.GetChangesetCloakedTree(
                repId, csetNumber, cmpath, treeOptions, cloakedRules, mountPath, cloakedOptions);

            return PruneTree(repId, cmpath, treeOptions, cset, tree);
        }

        public ChangesetInfo GetLastChangesetOnBranch(
            RepId repId,
            long brId)
        {
            ChangesetInfo csetInfo = mChained.GetLastChangesetOnBranch(repId, brId);

            return csetInfo;
        }

        public SerializedTreeNode GetChangesetTreeForRevision(
            RepId repId,
            long revId,
            TreeOptions options)
        {
            // The tree is loaded before the permission check because the branch to check comes
            // from the revision info on the tree's root.
            SerializedTreeNode tree = mChained.GetChangesetTreeForRevision(repId, revId, options);

            if (tree == null || tree.Data == null)
                return new SerializedTreeNode(repId, null);

            if (!CheckPermission(repId, tree.Data.RevInfo.BranchId, Permissions.read, false))
                return new SerializedTreeNode(repId, null);

            return tree;
        }

        public SerializedTreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            TreeOptions options)
        {
            return GetChangesetCloakedTreeForRevisionByRevSpec(repId, revSpec, null, options, null, null, CloakedOptions.None);
        }

        /// <summary>
        /// Resolves a revision spec to a tree, optionally cloaks it, and prunes it. An invalid
        /// spec, unknown changeset, missing read permission or unresolved spec yields a node with
        /// null data. Exceptions come only from the incomplete item-id lookup and from the
        /// DontAllowPrune check.
        /// </summary>
        public SerializedTreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions)
        {
            if (!SecuredRevisionSpecResolver.IsValidSpec(revSpec))
                return new SerializedTreeNode(repId, null);

            ChangesetInfo cset = SecuredRevisionSpecResolver.GetChangesetFromRevSpec(
                repId, revSpec);

            if (cset == null)
                return new SerializedTreeNode(repId, null);

            if (!CheckPermission(repId, cset.BranchId, Permissions.read, false))
                return new SerializedTreeNode(repId, null);

            // For an incomplete changeset with an item-id spec, the tree comes from
            // GetChangesetTreeForRevision. That method checks read permission on the revision's
            // branch but does not prune.
            if (!cset.bIsComplete && SecuredRevisionSpecResolver.IsItemIdSpec(revSpec))
            {
                RevisionInfo revInfo = GetUnsecuredRevisionInfoFromItemIdSpec(repId, revSpec, cset);
                if (revInfo == null)
                    return new SerializedTreeNode(repId, null);

                SerializedTreeNode incompleteTree = GetChangesetTreeForRevision(repId, revInfo.Id, treeOptions);
                // Without cloak rules, or with an empty tree, the incomplete-changeset tree is
                // returned as loaded.
                if (cloakedRules == null || incompleteTree == null || incompleteTree.Data == null)
                    return incompleteTree;

                TreeNode cloakedIncompleteTree = TreeCloaker.CloakTree(
                    repId, incompleteTree.Data, cmPath, cloakedRules, mountPath, cloakedOptions);

                // When cloaking returns the same node, the original wrapper is reused instead of
                // allocating a new one.
                if (cloakedIncompleteTree == incompleteTree.Data)
                    return incompleteTree;

                return new SerializedTreeNode(repId, cloakedIncompleteTree);
            }

            RevisionTree revTree = SecuredRevisionSpecResolver.Resolve(repId, revSpec, cset);
            if (revTree == null)
                return new SerializedTreeNode(repId, null);

            if (cloakedRules != null)
            {
                revTree.Tree = TreeCloaker.CloakTree(
                    repId, revTree.Tree, cmPath, cloakedRules, mountPath, cloakedOptions);

                // A tree cloaked down to nothing is reported as an empty node.
                if (revTree.Tree == null)
                    return new SerializedTreeNode(repId, null);
            }

            // The tree of changeset zero is returned without pruning.
            if (cset.GUID == InternalGuids.ChangesetZero)
                return new SerializedTreeNode(repId, revTree.Tree);

            // With DontAllowPrune the tree is returned whole, but only after confirming that
            // pruning would change nothing; otherwise PRUNED_TREE_NOT_ALLOWED is thrown.
            if (DontAllowTreePruning(treeOptions))
            {
                CheckDoesntNeedTreePruning(repId, cset, revTree.Path, revTree.Tree);
                return new SerializedTreeNode(repId, revTree.Tree);
            }

            // Pruning uses revTree.Path rather than the cmPath argument, so it is rooted where the
            // spec resolved.
            TreeNode prunedTree = SecurityManager.SecurityFactory.GetCheckPermission().PruneTree(
                repId, cset.BranchId, revTree.Path, revTree.Tree, cset.Owner);

            return new SerializedTreeNode(repId, prunedTree);
        }

        public SerializedTreeNode GetPartialChangesetTree(RepId repId, long csetId)
        {
            return mChained.GetPartialChangesetTree(repId, csetId);
        }

        /// <summary>
        /// Builds the merged tree of one item from a merge source and refuses to prune it. If any
        /// part would need pruning for the current user, the call throws with "virtual ancestor" in
        /// place of a changeset number.
        /// </summary>
        public SerializedTreeNode GetChangesetTreeForVirtualRevision(SerializedMergeSource mergeSource,
            long itemId)
        {
            CalculateConnections calcHelper = MergeCalculator.GetCalculateConnections(
                mergeSource.Data);

            RecursiveMergeResolver resolver = new RecursiveMergeResolver(
                mergeSource.Data, calcHelper, null, null);

            string path;
            TreeNode tree = resolver.CalculateVirtualTreeForItem(itemId, out path);

            // An item for which no virtual tree can be calculated yields null, not an empty node.
            if (tree == null)
                return null;

            // The check uses branch id -1 and the current user as owner, since there is no
            // changeset here to supply a branch and owner.
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckNeedsTreePruning(
                    mergeSource.Data.repInfo.Id, -1, path, tree, CmCallContext.Current.GetUser()))
            {
                throw new CmException("PRUNED_TREE_NOT_ALLOWED", path, "virtual ancestor");
            }

            return new SerializedTreeNode(mergeSource.Data.repInfo.Id, tree);
        }

        public System.Guid[] GetObjectGuids(RepId repId, LongArray objIds)
        {
            Guid[] result =
                mChained.GetObjectGuids(repId, objIds);

            return result;
        }

        public ChangesetInfo GetFirstChangesetOnBranch(RepId repId, long brId)
        {
            if (mChained == null)
                return null;

            // Read permission on the branch is required, and its absence throws.
            CheckPermission(repId, brId, Permissions.read, true);

            ChangesetInfo csetInfo = mChained.GetFirstChangesetOnBranch(repId, brId);

            return csetInfo;
        }

        public LockRule GetLockRule(
            string repname)
        {
            LockRule rule = mChained.GetLockRule(repname);

            return rule;
        }

        public void AddLockRule(
            RepId repId, string newRule, bool dryRun)
        {
            if (mChained == null)
                return;

            // Adding lock rules needs configlocks on the repository. dryRun is passed through
            // unchanged, so the permission is required even for a dry run.
            if (!SecurityManager.SecurityFactory.GetCheckPermission().CheckRepositoryPermission(repId, Permissions.configlocks))
            {
                throw SecurityManager.SecurityHandler.NewSecurityAclException(new SOTRepository(repId),
                    Permissions.configlocks.ToString());
            }

            mChained.AddLockRule(repId, newRule, dryRun);
        }

        public void LockItems(RepId repId,
            LockRepSource lockSource)
        {
            // Lock and unlock requests are forwarded without a permission check in this handler.
            mChained.LockItems(repId, lockSource);
        }

        public void LockExtendedItems(RepId repId,
            ExtendedLockRepSource lockSource)
        {
            mChained.LockExtendedItems(repId, lockSource);
        }

        public void UnlockItems(RepId repId,
            string lockServer,
            LockRepItem[] lockItems)
        {
            mChained.UnlockItems(repId, lockServer, lockItems);
        }

        public ChangesetInfo GetParentChangesetForBranch(RepId repId, long id)
        {
            ChangesetInfo csetInfo = mChained.GetParentChangesetForBranch(repId, id);

            return csetInfo;
        }

        public SerializedSelectorContent GetLastChangesetTreeOnBranch(RepId repId, long brId, string cmpath, TreeOptions options)
        {
            // Unlike the changeset tree methods, a denied branch yields null rather than an empty
            // node. The permission is checked on brId before any data is loaded.
            if(!CheckPermission(repId, brId, Permissions.read, false))
                return null;

            SerializedSelectorContent content =
                mChained.GetLastChangesetTreeOnBranch(repId, brId, cmpath, options);

            // The pruning below uses the changeset named inside the returned content, which is the
            // branch's last changeset.
            return PruneSelectorContent(repId, cmpath, options, content);
        }

        public SerializedSelectorContent GetLastChangesetCloakedTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions)
        {
            if(!CheckPermission(repId, brId, Permissions.read, false))
                return null;

            SerializedSelectorContent content =
                mChained.GetLastChangesetCloakedTreeOnBranch(
                    repId,
                    brId,
                    cmpath,
                    treeOptions,
                    cloakedRules,
                    mountPath,
                    cloakedOptions);

            return PruneSelectorContent(repId, cmpath, treeOptions, content);
        }

        public IList GetNewRepositoryIds(
            RepId repId,
            int size)
        {
            return mChained.GetNewRepositoryIds(repId, size);
        } 

        /// <summary>
        /// Virtual, so subclasses can replace this step. The comment limit is checked first on
        /// every call, including Gluon try-checkins, which then return null without running the
        /// operation.
        /// </summary>
        protected virtual CheckinException[] RunTryCheckinOperation(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            long loadedChangesetId,
            string comment,
            PendingMergeLink[] pendingMergeLinks,
            TreeNode serverTree,
            TryCheckinOptions options)
        {
            Datalayer.CheckCommentLimit(comment);

            if (options.HasFlag(TryCheckinOptions.IsGluonTryCheckin))
                return null;

            // Loads the server tree only when TryCheckIn did not already load it for moved items
            // and there is a changed tree to compare.
            if (serverTree == null && changedTree.Data != null)
            {
                serverTree = mChained.GetChangesetTree(
                    repId, loadedChangesetId, "/", TreeOptions.Recursive).Data;
            }

            return TryCheckinOperation.Run(
                repId, 
                brId,
                changedTree.Data as TreeChangedNode,
                serverTree,
                loadedChangesetId,
                pendingMergeLinks,
                options
                );
        }

        /// <summary>
        /// Virtual, so subclasses can replace these data-layer lookups of changesets and branch
        /// existence.
        /// </summary>
        protected virtual ChangesetInfo GetChangesetByNumber(RepId repId, long csetId)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(repId, csetId);
        }

        protected virtual bool IsExistingBranch(RepId repId, long branchId)
        {
            return DataQueryFactory.Get().BranchExists(repId, branchId);
        }

        /// <summary>
        /// Filters a query result in place by view permission. Revision, user, removed and moved
        /// realization, and replication results pass through unchanged. Changesets are filtered by
        /// their branch's permission, and markers and every other type by each object's own id,
        /// owner and ACL.
        /// </summary>
        void CheckQuerySecurity(RepId repId, Query query, object result)
        {
            IList objectsResults = null;

            switch (query.ObjectType)
            {
                case EnumQueryObjectType.Revision:
                case EnumQueryObjectType.User:
                case EnumQueryObjectType.RemovedRealization:
                case EnumQueryObjectType.MoveRealization:
                case EnumQueryObjectType.ReplicationLog:
                case EnumQueryObjectType.ReplicationSource:
                    return;

                case EnumQueryObjectType.Changeset:
                    // The result must be a ChangesetExtendedInfoArray for this cast, and its Data
                    // list is filtered in place.
                    ChangesetExtendedInfoArray changesetInfoArray = (ChangesetExtendedInfoArray)result;
                    FilterChangesetsByBranchPermission(repId, changesetInfoArray.Data);
                    return;

                case EnumQueryObjectType.Marker:
                    objectsResults = ((MarkerExtendedInfoArray)result).Data;
                    break;

                default:
                    // Any other object type must come back as an IList of RepObjectInfo, or the
                    // cast fails.
                    objectsResults = (IList)result;
                    break;
            }

            // Cast requires every element to be a RepObjectInfo. The three lists built from it are
            // aligned by index with objectsResults.
            IEnumerable<RepObjectInfo> objectInfos = objectsResults.Cast<RepObjectInfo>();

            List<bool> permissionResult =
                SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectsPermission(
                    repId, objectInfos.Select(o => o.Id).ToList(), objectInfos.Select(o => o.Owner).ToList(),
                    objectInfos.Select(o => o.FIdAcl).ToList(), Permissions.view);

            // Walks backwards so that RemoveAt does not shift entries not yet visited. Results
            // [A,B,C] with permissions [true,false,true] give i=2 keep, i=1 remove B, i=0 keep,
            // leaving [A,C].
            for (int i = objectsResults.Count - 1; i >= 0; i--)
            {
                if (!permissionResult[i]){
                    objectsResults.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes changesets whose branch the user cannot view. When no branch is viewable, the
        /// list is cleared at once without the per-item loop.
        /// </summary>
        void FilterChangesetsByBranchPermission(RepId repId, IList list)
        {
            HashSet<long> brIdsWithPerms = GetBranchesWithViewPermission(repId, list);

            if (brIdsWithPerms.Count == 0)
            {
                list.Clear();
                return;
            }

            // Same backwards walk as CheckQuerySecurity, so removals do not skip entries.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                ChangesetInfo changeset = list[i] as ChangesetInfo;
                if (!brIdsWithPerms.Contains(changeset.BranchId))
                {
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Collects the distinct branch ids of the changesets, loads their branch infos in one
        /// call, checks view permission in one batch and removes the denied ids. An empty list
        /// returns an empty set without any query.
        /// </summary>
        static HashSet<long> GetBranchesWithViewPermission(RepId repId, IList list)
        {
            HashSet<long> brIdsToCheck = new HashSet<long>();

            if (list.Count == 0)
                return brIdsToCheck;

            foreach (ChangesetInfo changeset in list)
            {
                brIdsToCheck.Add(changeset.BranchId);
            }

            // Branch infos are read from the repository of the first changeset, while the
            // permission check below uses the repId argument.
            List<BranchInfo> branchInfos =
                DataQueryFactory.Get().GetBranchInfos(((ChangesetInfo)list[0]).RepId, new List<long>(brIdsToCheck));

            List<bool> permResults =
                SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectsPermission(
                    repId, branchInfos.Select(b => b.Id).ToList(), branchInfos.Select(b => b.Owner).ToList(),
                    branchInfos.Select(b => b.FIdAcl).ToList(), Permissions.view);

            // permResults[i] answers branchInfos[i], so denied ids are removed by position.
            for (int i = 0; i < branchInfos.Count; i++)
            {
                if (!permResults[i])
                    brIdsToCheck.Remove(branchInfos[i].Id);
            }

            return brIdsToCheck;
        }

        /// <summary>
        /// Returns true at the first keyword found; keyword order only affects how soon the loop
        /// stops.
        /// </summary>
        bool CheckInvalids(string stocheck, params string[] keywords)
        {
            foreach (string key in keywords)
            {
                if (CheckInvalid(stocheck, key))
                    return true;
            }

            return false;
        }

        bool CheckInvalid(string stocheck, string keyword)
        {
            return (stocheck.IndexOf(keyword) > -1);
        }

        /// <summary>
        /// Returns true when the current user holds the permission on the object. Without it, the
        /// method returns false, or, when bThrowException is set, asks the security handler to
        /// throw an ACL exception.
        /// </summary>
        static bool CheckPermission(
            RepId repId,
            long objId,
            Permissions permission,
            bool bThrowException)
        {
            bool hasPermission = SecurityManager.SecurityFactory.GetCheckPermission()
                .CheckRepObjectPermission(repId, objId, permission);

            if (hasPermission)
                return true;

            if (!bThrowException) 
                return false;
            // The return below is reached only if this call returns instead of throwing.
            SecurityManager.SecurityHandler.ThrowSecurityAclException(repId, objId, permission.ToString());
            
            return false;
        }

        public void SetObjectData(
            RepId repId,
            long objId,
            BaseObjectDataInfo data,
            ulong segment)
        {
            if (mChained == null)
                return;

            mChained.SetObjectData(repId, objId, data, segment);
        }

        /// <summary>
        /// Changeset, head, walk and merge link queries below are forwarded without filtering.
        /// </summary>
        public IList<ChangesetInfo> GetChangesetsInfo(
            RepId repId, IList<Guid> csets)
        {
            if (mChained == null)
                return null;

            return mChained.GetChangesetsInfo(repId, csets);
        }

        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(RepId repId, long brId)
        {
            if (mChained == null)
                return null;

            return mChained.GetNotMergedHeadsOnBranch(repId, brId);
        }

        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            RepId repId, IList<long> baseCsets, IList<long> heads)
        {
            if (mChained == null)
                return null;

            return mChained.GetUnlinkedFromBaseChangesets(repId, baseCsets, heads);
        }

        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            RepId repId, IList<long> baseCsets, IList<long> heads, ChangesetWalkOptions options)
        {
            if (mChained == null)
                return null;

            return mChained.GetUnlinkedFromBaseChangesets(repId, baseCsets, heads, options);
        }

        public IList<MergeLink> GetMergeLinks(RepId repId, ulong fromUtcTicks)
        {
            if (mChained == null)
                return null;

            return mChained.GetMergeLinks(repId, fromUtcTicks);
        }

        public SerializedRevisionMerges GetRevisionMerges(RepId repId, long objId, ObjectType type, MergeChangeType changeType)
        {
            if (mChained == null)
                return null;

            return mChained.GetRevisionMerges(repId, objId, type, changeType);
        }

        /// <summary>
        /// Prunes the tree inside selector content for the changeset it names. Missing content or
        /// tree is returned as is; an unknown changeset or a tree pruned to null gives null;
        /// changeset zero is not pruned.
        /// </summary>
        static SerializedSelectorContent PruneSelectorContent(
            RepId repId, string cmpath, TreeOptions treeOptions, SerializedSelectorContent content)
        {

            if (content == null || content.Data == null || content.Data.Tree == null)
                return content;

            ChangesetInfo csetInfo =
                DataQueryFactory.Get().FindChangesetByNumber(repId, content.Data.ChangesetId);

            if (csetInfo == null)
                return null;

            if (csetInfo.GUID == InternalGuids.ChangesetZero)
                return content;

            if (DontAllowTreePruning(treeOptions))
            {
                CheckDoesntNeedTreePruning(repId, csetInfo, cmpath, content.Data.Tree);
                return content;
            }

            TreeNode prunedTree = SecurityManager.SecurityFactory.GetCheckPermission()
                .PruneTree(repId, csetInfo.BranchId, cmpath, content.Data.Tree, csetInfo.Owner);

            // A tree pruned away entirely hides the whole content, so null is returned.
            if (prunedTree == null)
                return null;

            if (prunedTree == content.Data.Tree)
                return content;

            // The content object is modified in place, so the caller's reference and the returned
            // one are the same.
            content.Data.Tree = prunedTree;
            return content;
        }

        /// <summary>
        /// Like PruneSelectorContent but for a bare tree node: a changed tree is wrapped in a new
        /// SerializedTreeNode instead of being written back. cset must not be null, since its GUID
        /// is read.
        /// </summary>
        static SerializedTreeNode PruneTree(
            RepId repId, string cmpath, TreeOptions treeOptions, ChangesetInfo cset, SerializedTreeNode tree)
        {
            if (tree == null || tree.Data == null)
                return tree;

            if (cset.GUID == InternalGuids.ChangesetZero)
                return tree;

            if (DontAllowTreePruning(treeOptions))
            {
                CheckDoesntNeedTreePruning(repId, cset, cmpath, tree.Data);
                return tree;
            }

            TreeNode prunedTree = SecurityManager.SecurityFactory.GetCheckPermission()
                .PruneTree(repId, cset.BranchId, cmpath, tree.Data, cset.Owner);

            // Reference equality shows pruning removed nothing, so the original wrapper is reused.
            if (prunedTree == tree.Data)
                return tree;

            return new SerializedTreeNode(repId, prunedTree);
        }

        static bool DontAllowTreePruning(TreeOptions options)
        {
            // Bit test that is true only when DontAllowPrune is set, whatever other options are
            // combined with it.
            return (options & TreeOptions.DontAllowPrune) == TreeOptions.DontAllowPrune;
        }

        /// <summary>
        /// Throws PRUNED_TREE_NOT_ALLOWED, with the path and changeset number, when the permission
        /// checker reports that the tree would need pruning for this branch and owner.
        /// </summary>
        static void CheckDoesntNeedTreePruning(
            RepId repId,
            ChangesetInfo cset,
            string path,
            TreeNode tree)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckNeedsTreePruning(
                repId, cset.BranchId, path, tree, cset.Owner))
            {
                throw new CmException("PRUNED_TREE_NOT_ALLOWED", path, cset.ChangesetId);
            }
        }

        /// <summary>
        /// Looks up an item's revision in an incomplete changeset without pruning. The revision is
        /// returned when secured paths are disabled or when no path permission check is needed for
        /// the branch and owner. Otherwise the lookup throws, naming the item, changeset and
        /// branch.
        /// </summary>
        RevisionInfo GetUnsecuredRevisionInfoFromItemIdSpec(
            RepId repId,
            RevSpec spec,
            ChangesetInfo cset)
        {
            RevisionInfo revInfo =
                DataQueryFactory.Get().GetRevisionInfoForItemAndChangeset(repId, spec.itemId, cset.ChangesetId);

            // An item with no revision in that changeset yields null before any security decision.
            if (revInfo == null)
                return null;

            if (!ServerConf.Get().AreSecuredPathsEnabled())
            {
                // If secured paths are disabled, we don't need to check permissions at all.
                return revInfo;
            }

            // A branch and owner that would need path checks cannot be served from an incomplete
            // changeset, so the call fails instead of returning an unchecked revision.
            if (IsPathPermissionsCheckNeeded(repId, cset))
            {
                throw new CmException(
                    "CANNOT_CHECK_SECURITY_PATH_IN_INCOMPLETE_CSET", spec.itemId, cset.ChangesetId,
                    ResolveBranchName.GetBranchName(repId, cset.BranchId));
            }

            return revInfo;
        }

        bool IsPathPermissionsCheckNeeded(
            RepId repId, ChangesetInfo cset)
        {
            return SecurityManager.SecurityFactory.GetCheckPermission().IsPathPermissionsCheckNeeded(
                repId, cset.BranchId, cset.Owner);
        }

        /// <summary>
        /// Gluon try-checkins get back a list of security problems to report; every other call goes
        /// through CheckPermission on the changed tree and gets null.
        /// </summary>
        static List<CheckinException> CheckCheckinTreePermissions(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            bool bIsGluonTryCheckin)
        {
            if (bIsGluonTryCheckin)
                return SecurityManager.SecurityFactory.GetCheckPermission().GetCheckinSecurityExceptions(
                    repId, brId, changedTree.Data);

            SecurityManager.SecurityFactory.GetCheckPermission().CheckPermission(
                repId, brId, changedTree.Data);

            return null;
        }

        /// <summary>
        /// Filters the release diagram DataSet by view permission. Rows carry FIDOWNER and FIDACL
        /// columns for the check, and ds.Seids maps owner ids to SEIDs. The columns are dropped
        /// from each table after its stage, and Seids is cleared after stage 1.
        /// </summary>
        class ReleaseDiagramSecurityCheck
        {
            internal void CleanDatasetForStage0(
                RepId repId,
                SerializedBranchExplorerData ds)
            {
                // Stage 0 order matters. Denied branch ids are found from the branch rows, then
                // those rows and the changesets on those branches are removed, and only then are
                // the check columns dropped.
                Dictionary<long, DataRow> brHash = CreateTableHash(ds.Tables["Branches"], "BRID");
                List<long> brIdsNoPerms = GetObjectsWithoutPermission(repId, brHash, ds.Seids);

                RemoveRows(ds.Tables["Branches"], brHash, brIdsNoPerms);
                CleanChangesetsWithoutBranchPermission(ds.Tables["Changesets"], brIdsNoPerms);
                CleanRowsUsedToCheckSecurity(ds.Tables["Branches"]);
            }

            internal void CleanDatasetForStage1(
                RepId repId,
                SerializedBranchExplorerData ds)
            {
                Dictionary<long, DataRow> labelHash = CreateTableHash(ds.Tables["Labels"], "LBID");
                List<long> labelIdsNoPerms = GetObjectsWithoutPermission(repId, labelHash, ds.Seids);

                RemoveRows(ds.Tables["Labels"], labelHash, labelIdsNoPerms);
                CleanRowsUsedToCheckSecurity(ds.Tables["Labels"]);
                // Clearing the owner map here means stage 0 must run on a dataset before stage 1,
                // because stage 0 resolves branch owners through Seids.
                ds.Seids.Clear();
            }

            void CleanRowsUsedToCheckSecurity(DataTable table)
            {
                // Dropping these columns leaves the returned tables without owner and ACL ids. A
                // table lacking either column makes Remove throw.
                table.Columns.Remove("FIDACL");
                table.Columns.Remove("FIDOWNER");
            }

            void CleanChangesetsWithoutBranchPermission(DataTable changesets, List<long> brIdsNoPerms)
            {
                // A dictionary used as a set for fast lookups. The ids come from dictionary keys,
                // so no duplicate reaches Add.
                Dictionary<long, bool> brIdsNoPermsLookup = new Dictionary<long, bool>();
                foreach (long brId in brIdsNoPerms)
                {
                    brIdsNoPermsLookup.Add(brId, true);
                }

                // Rows are collected first and removed after the loop, because removing from Rows
                // while enumerating it would invalidate the enumerator.
                List<DataRow> rowsToRemove = new List<DataRow>();
                foreach (DataRow row in changesets.Rows)
                {
                    // FIDBRANCH is converted with Convert.ToInt64, so any numeric column type in
                    // the row compares correctly with the branch ids.
                    long brId = Convert.ToInt64(row["FIDBRANCH"]);

                    if (brIdsNoPermsLookup.ContainsKey(brId))
                        rowsToRemove.Add(row);
                }

                foreach (DataRow row in rowsToRemove)
                {
                    changesets.Rows.Remove(row);
                }
            }

            Dictionary<long, DataRow> CreateTableHash(DataTable dt, string columnName)
            {
                Dictionary<long, DataRow> tableHash = new Dictionary<long, DataRow>();

                foreach (DataRow row in dt.Rows)
                {
                    long objId = Convert.ToInt64(row[columnName]);
                    // Indexer assignment keeps the last row when two rows share an id, instead of
                    // throwing.
                    tableHash[objId] = row;
                }

                return tableHash;
            }

            void RemoveRows(DataTable dt, Dictionary<long, DataRow> tableHash, List<long> idsToRemove)
            {
                foreach (long objId in idsToRemove)
                {
                    // Each id to remove comes from this table's own hash, so the lookup finds its
                    // row.
                    dt.Rows.Remove(tableHash[objId]);
                }
            }

            List<long> GetObjectsWithoutPermission(
                RepId repId, Dictionary<long, DataRow> tableHash, Dictionary<long, SEID> seids)
            {
                List<long> idsWithoutPerms = new List<long>();

                // Ids, owners and ACL ids are built in the same order, so resPerms[i] answers
                // objIds[i].
                List<long> objIds = new List<long>(tableHash.Keys);
                List<SEID> owners = new List<SEID>(objIds.Count);
                List<long> aclIds = new List<long>(objIds.Count);

                foreach (long objId in objIds)
                {
                    long ownerId = Convert.ToInt64(tableHash[objId]["FIDOWNER"]);
                    // Every FIDOWNER value must be a key of seids; an absent owner id throws
                    // KeyNotFoundException.
                    SEID owner = seids[ownerId];

                    owners.Add(owner);
                    aclIds.Add(Convert.ToInt64(tableHash[objId]["FIDACL"]));
                }

                List<bool> resPerms = SecurityManager.SecurityFactory.GetCheckPermission()
                    .CheckRepObjectsPermission(repId, objIds, owners, aclIds, Permissions.view);

                // Ids [10,11,12] with results [true,false,false] yield [11,12].
                for (int i = 0; i < resPerms.Count; i++)
                {
                    if (!resPerms[i])
                        idsWithoutPerms.Add(objIds[i]);
                }

                return idsWithoutPerms;
            }
        }
    }
}

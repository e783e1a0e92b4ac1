/*
 * Serves repository item requests on the server. It reads and writes revision data blobs, runs
 * check-ins and try-check-ins, moves and deletes changesets, edits directory children through a
 * text query, and returns changeset trees trimmed or cloaked according to caller options. Most
 * methods are thin wrappers that pass a repository id to the data query or data store factories,
 * adding locking, audit, usage tracking or performance logging around the call. InitService must
 * run before any data write or removal, because it builds the object data manager those paths use
 * and registers this instance as the owner locator for repository objects. Several interface
 * methods only throw, leaving those operations to another handler.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using PlasticPipe.Server;
using Codice.CM.Interfaces;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Cloaked;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Annotate;
using Codice.CM.Server.Lock;
using Codice.CM.Server.PerfCounters;
using Codice.CM.Server.Walker;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Implements several service interfaces at once; as a MarshalByRefObject it is handed to
    /// remote callers by reference rather than copied.
    /// </summary>
    public class ItemHandler : MarshalByRefObject, IChain, ICmService, ISOTLocator, IItemHandler
    {
        /// <summary>
        /// Returning null from this lifetime hook gives the remoted instance an infinite lease, so
        /// it is not released when a lease would otherwise expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Keeps only the first object chained under the IItemHandler interface name. Later calls
        /// with that name, or any call with another name, leave the field unchanged.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName.Equals("IItemHandler") &&
                mChained == null)
                mChained = (IItemHandler)dst;
        }

        public void SetGarage(ServiceGarage garage)
        {
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent callers run one at a time, and the
        /// flag makes every call after the first return without registering again.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            // Registers this instance as the owner resolver for SOTRepObject security tokens,
            // which is how GetOwnerFromSOT below gets called.
            SecurityManager.SecurityFactory.RegisterSotLocator(typeof(SOTRepObject), this);
            mbIsInitialized = true;

            // Every later data write or removal goes through this manager, so those methods need
            // InitService to have run first.
            mObjectDataManager = new ObjectDataManager();

            StoreLockRulesService.Initialize(Organizations.GetIfConfigured());

            // The node creator is static state shared by all serialized changed trees;
            // GetChangedTree installs the same creator again before it deserializes.
            SerializedTreeChangedNode.SetNodeCreator(new ServerTreeNodeCreator());
        }

        /// <summary>
        /// Only clears the flag, so a later InitService runs registration again and replaces the
        /// data manager.
        /// </summary>
        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        /// <summary>
        /// Resolves the owner of a secured repository object. The token must be an SOTRepObject;
        /// the object type is looked up first, then the matching info query runs. An unknown
        /// object, or an info query that returns null, gives null, and a type outside the seven
        /// handled cases throws NotImplementedException.
        /// </summary>
        public SEID GetOwnerFromSOT(SOT sot)
        {
            SOTRepObject repSOT = (SOTRepObject)sot;

            RepId repId = repSOT.RepId;
            long objId = repSOT.ObjId;

            ObjectType objType = DataQueryFactory.Get().GetObjectType(repId, objId);
            if (objType == ObjectType.Unknown)
                return null;

            RepObjectInfo repObjInfo = null;
            switch (objType)
            {
                case ObjectType.Attribute:
                    repObjInfo = DataQueryFactory.Get().GetAttributeInfo(repId, objId);
                    break;

                case ObjectType.Branch:
                    repObjInfo = DataQueryFactory.Get().GetBranchInfo(repId, objId);
                    break;

                case ObjectType.Marker:
                    repObjInfo = DataQueryFactory.Get().FindMarkerById(repId, objId);
                    break;

                case ObjectType.Item:
                    repObjInfo = DataQueryFactory.Get().GetItemInfo(repId, objId);
                    break;

                case ObjectType.ChangeSet:
                    repObjInfo = DataQueryFactory.Get().FindChangesetByObjectId(repId, objId);
                    break;

                case ObjectType.Link:
                    repObjInfo = DataQueryFactory.Get().FindLinkById(repId, objId);
                    break;

                case ObjectType.SecuredPath:
                    repObjInfo = DataQueryFactory.GetSecuredPathQuery().
                        GetSecuredPath(repId, objId);
                    break;

                default:
                    throw new NotImplementedException(
                        string.Format("owner for type {0} is not supported", objType.ToString()));
            }

            if (repObjInfo != null)
                return repObjInfo.Owner;

            return null;
        }

        /// <summary>
        /// Assigns the next repository object id to the passed item, so the caller's instance is
        /// changed, and creates the item through the security layer's object creator as a batch of
        /// one. The returned value is that same id.
        /// </summary>
        public static long DoCreateItem(RepId repId, ItemInfo newItem)
        {
            newItem.Id = DataQueryFactory.Get().GetNextRepositoryObjectId(repId);

            List<ItemInfo> items = new List<ItemInfo>();
            items.Add(newItem);

            SecurityManager.SecurityFactory.
                GetObjectCreator().CreateSecuredItems( repId, items);

            return newItem.Id;
        }

        /// <summary>
        /// The enum value is narrowed to short for storage.
        /// </summary>
        public void ChangeRevisionType( RepId repId, long itemId, EnumRevisionType type)
        {
            DataStoreFactory.Get().UpdateRevisionTypeItem( repId, itemId, (short)type);
        }

        /// <summary>
        /// Wraps a single object's data as one-element arrays for the batch call. On a first
        /// attempt the data is written directly. On a retried call it first asks which (object,
        /// segment) pairs already have stored data and returns without writing if this pair is
        /// found, so a repeated request does not store the same segment twice.
        /// </summary>
        public void SetObjectData( RepId repId, long objId, BaseObjectDataInfo data,
            ulong segment)
        {
            long[] objIds = new long[] { objId };
            BaseObjectDataInfo[] datas = new BaseObjectDataInfo[] { data };
            ulong[] segments = new ulong[] { segment };

            if (!CallLog.IsMethodRetry())
            {
                mObjectDataManager.
                    SetObjectsData(repId, objIds, datas, segments);
                return;
            }

            HashSet<DataObjIdPlusSegment> existingData = DataQueryFactory.GetBlobQuery().GetExistingFileData
                (repId, objIds, segments);

            // With a single requested pair, a count of one means that exact pair already exists.
            if (existingData.Count == 1)
            {
                // already existing
                return;
            }

            mObjectDataManager.
                SetObjectsData(repId, objIds, datas, segments);
        }

        /// <summary>
        /// Batch version of the repeat-tolerant write. On a retry it drops from the three parallel
        /// arrays every (object, segment) pair that already has data and writes only the rest.
        /// Example: ids [1,2,3] with segments [0,0,1] and existing {(2,0)} writes ids 1 and 3 with
        /// segments 0 and 1.
        /// </summary>
        public void SetObjectsData(RepId repId, LongArray objIds,
            BaseObjectDataInfo[] datas, ULongArray segments)
        {
            if (!CallLog.IsMethodRetry())
            {
                mObjectDataManager.
                    SetObjectsData(repId, objIds.Data, datas, segments.Data);
                return;
            }

            HashSet<DataObjIdPlusSegment> existingData = DataQueryFactory.GetBlobQuery().GetExistingFileData
                (repId, objIds.Data, segments.Data);

            if (existingData.Count == 0)
            {
                mObjectDataManager.
                    SetObjectsData(repId, objIds.Data, datas, segments.Data);
                return;
            }

            // The copies keep the three lists aligned by index while entries are dropped; the
            // caller's arrays stay unchanged.
            List<long> objIdsToSet = new List<long>(objIds.Data);
            List<BaseObjectDataInfo> dataToSet = new List<BaseObjectDataInfo>(datas);
            List<ulong> segmentsToSet = new List<ulong>(segments.Data);

            // Walks from the end so that RemoveAt does not shift indexes still to be visited.
            for (int i = objIdsToSet.Count - 1; i >= 0; i--)
            {
                DataObjIdPlusSegment currentData = new DataObjIdPlusSegment( objIdsToSet[i], segmentsToSet[i]);

                if (existingData.Contains(currentData))
                {
                    objIdsToSet.RemoveAt(i);
                    dataToSet.RemoveAt(i);
                    segmentsToSet.RemoveAt(i);
                }
            }

            // Every pair already existed, so there is nothing to write.
            if (objIdsToSet.Count == 0)
                return;

            mObjectDataManager.
                SetObjectsData(repId, objIdsToSet.ToArray(), dataToSet.ToArray(), segmentsToSet.ToArray());
        }

        /// <summary>
        /// Creates the first revision of a repository's root directory on the given branch, then
        /// the zero changeset that points at it. The revision is an empty directory revision with
        /// no parent (-1), changeset 0 and the current caller as owner. Returns the new revision
        /// id.
        /// </summary>
        internal static long DoCreateRootRevision(
            RepId repId, long rootItemId, long branchId)
        {
            RevisionInfo revInfo = new RevisionInfo();
            revInfo.Id = DataQueryFactory.Get().GetNextRepositoryObjectId(repId);
            revInfo.RepId = repId;
            revInfo.ParentId = -1;
            revInfo.Size = 0;
            revInfo.Type = EnumRevisionType.enDirectory;
            // A fixed internal GUID is used for the root's first revision instead of a fresh one.
            revInfo.GUID = InternalGuids.RootFirstRev;
            revInfo.BranchId = branchId;
            revInfo.ItemId = rootItemId;
            revInfo.Hash = string.Empty;
            revInfo.Changeset = 0;
            revInfo.Comment = "Root dir";
            revInfo.UtcTimeStamp = SystemDateTime.GetDateTime();
            revInfo.Owner = CmCallContext.Current.GetAuthor();

            List<RevisionInfo> lstRevs = new List<RevisionInfo>();
            lstRevs.Add(revInfo);

            // The revision is stored before the zero changeset is created, because
            // CreateZeroChangeset receives this revision id.
            SecurityManager.SecurityFactory.GetObjectCreator().
                CreateSecuredRevisions(repId, lstRevs);

            ChangesetManager.CreateZeroChangeset(repId, branchId,
                                                 revInfo.Id,
                                                 revInfo.Comment,
                                                 revInfo.UtcTimeStamp);

            // Only the IsCloud1 configuration also needs the root written as a tree; otherwise the
            // root revision and changeset are all that is created.
            if (!ServerConf.Get().IsCloud1())
                return revInfo.Id;

            CreateCloudZeroTree(repId, revInfo);

            return revInfo.Id;
        }

        /// <summary>
        /// Writes a one-node tree made of the root revision through the cloud tree writer, inside
        /// the current transaction. The finally block releases the id resolver and the writer, each
        /// only if it was created, so a failure while creating the writer still closes the
        /// resolver's database connection.
        /// </summary>
        static void CreateCloudZeroTree(RepId repId, RevisionInfo rootRevInfo)
        {
            TreeNode rootNode = new TreeNode(string.Empty, rootRevInfo);

            ICloudSeidResolver seidIdResolver = null;
            ICloudTreeWriter treeWriter = null;

            try
            {
                seidIdResolver = Datalayer.CreateSeidIdResolver(repId);
                treeWriter = CloudTreeOperations.GetTreeWriter(
                    repId, CmCallContext.Current.GetCurrentTransaction(),
                    seidIdResolver);
                treeWriter.WriteFullTree(rootNode, 0);
            }
            finally
            {
                if (seidIdResolver != null)
                    seidIdResolver.CloseDatabaseConnection();

                if (treeWriter != null)
                    treeWriter.Close();
            }
        }

        /// <summary>
        /// Asks for one revision as a batch of one and returns the first entry of the result.
        /// </summary>
        public RevisionInfo GetRevisionInfo(RepId repId, long revisionId)
        {
            List<long> revisions = new List<long>();
            revisions.Add(revisionId);
            List<RevisionInfo> revisiones = DataQueryFactory.Get().GetRevisionInfos(repId, revisions);
            return revisiones[0];
        }

        public RevisionInfoArray GetRevisionsInfo(RepId repId,
            List<long> revisionIds)
        {
            return new RevisionInfoArray(DataQueryFactory.Get().GetRevisionInfos(repId, revisionIds));
        }

        /// <summary>
        /// Single-object read built as one-element arrays; unlike GetObjectsData, it writes no
        /// download audit entry.
        /// </summary>
        public DataPacket GetObjectData(RepId repId, long objId, EnumDataType type,
            ulong segment)
        {
            return ObjectDataReader.GetAvailableObjectsData(repId,
                new long[] { objId },
                new EnumDataType[] { type },
                new ulong[] { segment });
        }

        /// <summary>
        /// Audits each requested revision as downloaded before reading the data, so the entries are
        /// written even if the read then fails.
        /// </summary>
        public DataPacket GetObjectsData(RepId repId, LongArray revIds,
            EnumDataType[] types, ULongArray segments)
        {
            LogRevisionAccess(repId, revIds.Data);

            return ObjectDataReader.GetAvailableObjectsData(
                repId, revIds.Data, types, segments.Data);
        }

        /// <summary>
        /// Writes one audit entry per id; an id repeated in the input is logged once for each
        /// occurrence.
        /// </summary>
        void LogRevisionAccess(RepId repId, long[] revIds)
        {
            foreach (long revId in revIds)
            {
                Codice.Audit.Log.Write((Int32)Codice.Audit.EnumAuditType.enDownloadFile,
                    repId, "Downloaded revision {0}", revId);
            }
        }

        /// <summary>
        /// Removes stored data only for object ids that no existing revision still refers to.
        /// Example: ids [5,6,7] with existing revisions {6} removes the data of 5 and 7 only.
        /// </summary>
        public void RemoveFilesData(RepId repId, LongArray objIds)
        {
            HashSet<long> notRemovableObjIds = DataQueryFactory.
                Get().GetExistingRevisions(repId, objIds.Data);

            if (notRemovableObjIds.Count == 0)
            {
                mObjectDataManager.RemoveFilesData(
                    repId, objIds.Data);
                return;
            }

            List<long> objIdsToRemove = new List<long>(
                objIds.Length - notRemovableObjIds.Count);

            foreach (long objId in objIds.Data)
            {
                if (!notRemovableObjIds.Contains(objId))
                    objIdsToRemove.Add(objId);
            }

            mObjectDataManager.RemoveFilesData(repId, objIdsToRemove);
        }

        /// <summary>
        /// Validates a check-in without committing it. It builds the try-checkin option flags from
        /// the client's pending merge links, adds CheckChanged when requested, checks the comment,
        /// and runs TryCheckinOperation against the tree of the changeset the client had loaded.
        /// The result holds the problems found, as exceptions.
        /// </summary>
        public CheckinException[] TryCheckIn(
            RepId repId, long brId, SerializedTreeChangedNode changedTree,
            TryCheckinSource tryCiSource)
        {
            // A null merge-link container from the client is treated as no links.
            PendingMergeLink[] pendingMergeLinksFromClient =
                tryCiSource.pendingMergeLinks == null ? null : tryCiSource.pendingMergeLinks.Data;

            TryCheckinOptions tryCheckinOptions =
                CheckinHackOptions.GetTryCheckinOptions(pendingMergeLinksFromClient);

            if (tryCiSource.bCheckChanged)
                tryCheckinOptions |= TryCheckinOptions.CheckChanged;

            // The comment is checked before the early return below, so the check applies to every
            // try-check-in.
            Datalayer.CheckCommentLimit(tryCiSource.comment);

            // When this flag is derived from the client's links, the method returns null without
            // loading trees or running any checks.
            if (tryCheckinOptions.HasFlag(TryCheckinOptions.IsGluonTryCheckin))
                return null;

            TreeNode loadedTree = null;
            // The full recursive tree of the loaded changeset is only needed when the client sent
            // a changed tree; otherwise loadedTree stays null.
            if (changedTree.Data != null)
            {
                loadedTree = GetChangesetTree(repId,
                    tryCiSource.loadedChangesetId, "/", TreeOptions.Recursive).Data;
            }

            // The options were read from the raw client links above; the operation itself receives
            // the links as returned by GetCleanMergeLinks.
            PendingMergeLink[] mergeLinks =
                CheckinHackOptions.GetCleanMergeLinks(pendingMergeLinksFromClient);

            CheckinException[] result = TryCheckinOperation.Run(
                repId, brId, changedTree.Data as TreeChangedNode, loadedTree,
                tryCiSource.loadedChangesetId, mergeLinks,
                tryCheckinOptions);

            return result;
        }

        /// <summary>
        /// Commits a changed tree to a branch and returns the resulting tree, the created changeset
        /// id and the changesets the operation created. The steps are: build the operation,
        /// normalise the changed tree, derive options and cleaned merge links from the client
        /// links, run, build the result, audit each changed path, then record tracking and usage.
        /// Stage timings go to the operation's performance log, and the finally block records total
        /// elapsed milliseconds even when the check-in throws.
        /// </summary>
        public CheckInResult CheckIn(
            RepId repId, long brId, SerializedTreeChangedNode changedTree, CheckinSource ciSource)
        {
            int startTime = Environment.TickCount;

            try
            {
                CheckinOperation ciOp = new CheckinOperation(this, repId, brId, ciSource);

                // The ref argument lets LogCiPerf update a static counter that all check-ins
                // share.
                ciOp.LogCiPerf("BuildCiOpObject", 1, startTime,
                               ref CheckinOperation.mPerformance.mBuildCiOpObject);

                TreeChangedNode changedTreeNode = GetChangedTree(changedTree);

                PendingMergeLink[] pendingMergeLinksFromClient =
                    ciSource.pendingMergeLinks == null ? null : ciSource.pendingMergeLinks.Data;

                CheckinOptions ciOptions =
                    CheckinHackOptions.GetCheckinOptions(pendingMergeLinksFromClient);

                PendingMergeLink[] mergeLinks =
                    CheckinHackOptions.GetCleanMergeLinks(pendingMergeLinksFromClient);

                CheckinTreeResult ciResult =
                    ciOp.Run(changedTreeNode, mergeLinks, ciOptions);

                long time = Environment.TickCount;

                CheckInResult resultToRet = new CheckInResult();
                resultToRet.Tree = new SerializedTreeNode(repId, ciResult.ResultTree);
                resultToRet.Tree.InitializeForAgregation();
                resultToRet.CreatedChangesetId = ciResult.CreatedChangesetId;
                resultToRet.CreatedChangesets =
                    ciOp.GetCreatedChangesets(ciResult.CreatedChangesetId);

                ciOp.LogCiPerf("BuildResultObject", 1, time,
                               ref CheckinOperation.mPerformance.mBuildResultObject);

                // Auditing uses the tree the client sent, not the result tree, so the entries
                // describe the requested changes.
                AuditCheckinTree("/", changedTreeNode, ciResult.CreatedChangesetId);

                ciOp.LogCiPerf("TotalCiOperation", 1, startTime,
                               ref CheckinOperation.mPerformance.mTotalCiOperation);

                TrackEvent.Checkin(repId, ciSource, ciResult.RevisionInfos);

                ServerPartialUsage.AddCheckinOperation(repId);

                return resultToRet;
            }
            finally
            {
                OperationsPerfCounters.RecordOperationExecution(
                    "Checkin", Environment.TickCount - startTime);
            }
        }

        /// <summary>
        /// Returns the changed tree as a server-side TreeChangedNode. A null payload, or one
        /// already of that type, is returned directly. Otherwise the wrapper is round-tripped
        /// through BinaryFormatter in memory with the server node creator installed, so
        /// deserialization rebuilds the nodes as server types.
        /// </summary>
        static TreeChangedNode GetChangedTree(SerializedTreeChangedNode changedTree)
        {
            TreeChangedNode result = changedTree.Data as TreeChangedNode;
            if (result != null || changedTree.Data == null)
                return result;

            using (MemoryStream mem = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                changedTree.InitializeForMemorySerialization();
                formatter.Serialize(mem, changedTree);
                mem.Position = 0;

                formatter = new BinaryFormatter();
                // The creator must be set before Deserialize, because the wrapper uses it to
                // create the nodes as they are read back.
                SerializedTreeChangedNode.SetNodeCreator(new ServerTreeNodeCreator());
                SerializedTreeChangedNode tmpChangedTree = (SerializedTreeChangedNode)formatter.Deserialize(mem);
                return tmpChangedTree.Data as TreeChangedNode;
            }
        }

        /// <summary>
        /// Check-in variant that starts from an existing root revision instead of a changed tree.
        /// It returns only changeset data, with no result tree, and writes no per-path audit
        /// entries.
        /// </summary>
        public CheckInResult CheckIn(RepId repId, long brId, long rootRevId, CheckinSource ciSource)
        {
            int startTime = Environment.TickCount;

            try
            {
                CheckinOperation ciOp = new CheckinOperation(this, repId, brId, ciSource);

                PendingMergeLink[] pendingMergeLinksFromClient =
                    ciSource.pendingMergeLinks == null ? null : ciSource.pendingMergeLinks.Data;

                CheckinOptions ciOptions = CheckinHackOptions.GetCheckinOptions(pendingMergeLinksFromClient);

                PendingMergeLink[] mergeLinks = CheckinHackOptions.GetCleanMergeLinks(pendingMergeLinksFromClient);

                CheckinTreeResult ciResult = ciOp.Run(rootRevId, mergeLinks, ciOptions);

                CheckInResult result = new CheckInResult();
                result.CreatedChangesetId = ciResult.CreatedChangesetId;
                result.CreatedChangesets = ciOp.GetCreatedChangesets(ciResult.CreatedChangesetId);

                TrackEvent.Checkin(repId, ciSource, ciResult.RevisionInfos);

                ServerPartialUsage.AddCheckinOperation(repId);

                return result;
            }
            finally
            {
                OperationsPerfCounters.RecordOperationExecution(
                    "Checkin", Environment.TickCount - startTime);
            }
        }

        /// <summary>
        /// Walks the changed tree depth first, building each node's path and writing one audit
        /// entry per leaf: a deletion entry for a deleted leaf, a check-in entry otherwise. Nodes
        /// with children get no entry of their own. Example: path "/" and node "src" give "/src",
        /// and its child "a.c" gives "/src/a.c".
        /// </summary>
        void AuditCheckinTree(string path, TreeChangedNode node, long changeset)
        {
            if (node == null)
                return;

            string currentPath = path.EndsWith("/") ? path + node.Name : path + "/" + node.Name;

            if (!node.HasChildren)
            {
                Int32 logType = node.Deleted ?
                    (Int32)Codice.Audit.EnumAuditType.enDelObject : (Int32)Codice.Audit.EnumAuditType.enCheckin;

                // A leaf without revision info has no repository id for the audit entry, so it is
                // skipped.
                if (node.RevInfo == null)
                    return;

                Codice.Audit.Log.Write(logType, node.RevInfo.RepId, "{0}'{1}' (changeset {2})",
                    GetChangeString(node), currentPath, changeset);
                return;
            }

            foreach (TreeChangedNode n in node.Children)
                AuditCheckinTree(currentPath, n, changeset);
        }

        /// <summary>
        /// Joins every change flag that is set, each followed by a space. A moved and changed node
        /// gives "Changed Moved ", so the audit message reads "Changed Moved '/src/a.c' (changeset
        /// 42)".
        /// </summary>
        string GetChangeString(TreeChangedNode node)
        {
            StringBuilder sb = new StringBuilder();

            if (node.Added)
                sb.Append("Added ");

            if (node.Normal)
                sb.Append("Changed ");

            if (node.Moved)
                sb.Append("Moved ");

            if (node.Deleted)
                sb.Append("Deleted ");

            if (node.Copied)
                sb.Append("Copied ");

            if (node.Xlinked)
                sb.Append("Xlinked ");

            return sb.ToString();
        }

        public ChildItem[] GetRevisionChildren(RepId repId, long directoryRevisionId)
        {
            return DataQueryFactory.Get().GetRevisionChildren(repId, directoryRevisionId);
        }

        /// <summary>
        /// Moves a changeset and the descendants chosen by GetMoveCandidates from its branch to an
        /// empty destination branch. Locks are taken in order: source branch, destination branch,
        /// then each candidate changeset, before the store moves them. The tree cache is then
        /// flushed so later tree reads do not reuse trees cached before the move. Any failure is
        /// logged with its message and stack trace and rethrown unchanged.
        /// </summary>
        public void MoveChangeset(RepId repId, long changesetId, long branchId)
        {
            try
            {
                ChangesetInfo chi = DataQueryFactory.Get().FindChangesetByNumber(repId, changesetId);

                if (chi == null)
                    throw new CmException("CS_NOT_FOUND", changesetId);

                BranchInfo srcBranch =
                    DataQueryFactory.Get().GetBranchInfo(repId, chi.BranchId);

                if (srcBranch == null)
                    throw new CmException("BR_NOT_FOUND", chi.BranchId);

                TransactionManager.Get().Locker.LockBranch(repId, srcBranch.Id, true);

                BranchInfo dstBranch =
                    DataQueryFactory.Get().GetBranchInfo(repId, branchId);

                if (dstBranch == null)
                    throw new CmException("BR_NOT_FOUND", branchId);

                TransactionManager.Get().Locker.LockBranch(repId, branchId, true);

                // The destination must have no changesets at all; a branch with even one changeset
                // is rejected.
                if (GetFirstChangesetOnBranch(repId, branchId) != null)
                    throw new CmException("CHANGESET_MOVE_DST_BRANCH_NOT_EMPTY");

                mOperationsLog.InfoFormat(
                    "Going to move changeset {0} and descendants on branch {1} to branch {2}",
                    chi.ChangesetId, chi.BranchId, branchId);

                ICollection<long> candidates =
                    DataQueryFactory.Get().GetMoveCandidates(repId, chi);

                foreach (long csetId in candidates)
                    ChangesetManager.LockChangeset(repId, csetId, true);

                DataStoreFactory.Get().MoveChangeset(
                    repId, chi, candidates, srcBranch.Changeset, branchId);

                DataQueryFactory.Get().FlushTreeCache(repId);
            }
            catch (Exception ex)
            {
                mOperationsLog.ErrorFormat(
                    "Error in ItemHandler. MoveChangeset.\n{0}\n{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Deletes a changeset after locking it. It throws when the number is unknown and returns
        /// false when the data layer reports that the changeset cannot be deleted. The shelve path
        /// skips the CanDeleteChangeset check and records no usage counters, tracking or audit.
        /// </summary>
        public bool DeleteChangeset(RepId repId, long changesetId)
        {
            // The lock is taken before the changeset is read, so the checks below run while it is
            // held.
            ChangesetManager.LockChangeset(repId, changesetId, true);

            try
            {
                ChangesetInfo cs = DataQueryFactory.Get().FindChangesetByNumber(
                    repId, changesetId);

                if (cs == null)
                    throw new CmException(
                        "CANT_LOCATE_CHANGESET_TO_DELETE_IN_DATABASE", changesetId);

                bool shelveDeletion = (cs.BranchId == -1); // branchless changeset is a shelve

                if (shelveDeletion)
                {
                    log.DebugFormat("Goint to delete shelve: {0} with parent: {1}",
                        cs.ChangesetId, cs.ParentId);

                    DataStoreFactory.Get().DeleteChangesetFull(repId, cs);
                    return true;
                }

                bool canDelete = DataQueryFactory.Get().CanDeleteChangeset(repId, changesetId);
                if (!canDelete)
                    return false;

                mOperationsLog.InfoFormat(
                    "Going to delete changeset: {0} on branch: {1} with parent: {2}",
                    cs.ChangesetId, cs.BranchId, cs.ParentId);

                DataStoreFactory.Get().DeleteChangesetFull(repId, cs);

                // Usage counters, tracking and audit run only after the store deletion returns, so
                // a failed deletion records none of them.
                ServerPartialUsage.RemoveChangeset(
                    OrganizationContext.GetCurrentOrganization(), repId);

                ServerPartialUsage.AddDeletedChangesetOperation(repId);

                TrackEvent.DeleteChangeset(repId);

                mOperationsLog.WarnFormat("Changeset: {0} deleted", cs.ChangesetId);

                Codice.Audit.Log.Write((Int32)Codice.Audit.EnumAuditType.enDelCs, repId,
                   "Changeset '{0}' deleted", cs.ChangesetId);

                return true;
            }
            catch (Exception ex)
            {
                mOperationsLog.ErrorFormat(
                    "Error in ItemHandler. DeleteChangeset.\n{0}\n{1}", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The ticks are taken as is into a DateTime of unspecified kind. A value above
        /// Int64.MaxValue turns negative in the cast, and the DateTime constructor then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks)
        {
            DateTime newRepDate = new DateTime((Int64)utcTimeTicks);
            RepositoryStoreFactory.Get().ResetRepositoryDate(repId, newRepDate);
        }

        /// <summary>
        /// Not handled here; calls must be routed through the handler named in the message.
        /// </summary>
        public RevisionInfo ResolveRevSpec(
            RepId repId, RevSpec rspec)
        {
            throw new NotSupportedException(
                "ResolveRevSpec cannot be called without passing through the SecuredItemHandler");
        }

        public ChangesetInfo GetChangesetInfo(RepId repId, long csNumber)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(repId, csNumber);
        }

        public List<ChangesetInfo> GetChangesetsInfo(RepId repId,
            List<long> csNumbers)
        {
            return DataQueryFactory.Get().FindChangesetsByNumber(repId, csNumbers);
        }

        /// <summary>
        /// An object id of -1 means no changeset has that GUID, and null is returned.
        /// </summary>
        public ChangesetInfo GetChangesetInfo(RepId repId, Guid csGuid)
        {
            long changesetObjId =
                DataQueryFactory.Get().GetObjectIdFromGuid(repId, csGuid, ObjectType.ChangeSet);

            if (changesetObjId == -1)
                return null;

            return DataQueryFactory.Get().FindChangesetByObjectId(repId, changesetObjId);
        }

        public HistoryBase[] GetRevisionHistory(RepId repId, long itemId)
        {
            return DataQueryFactory.Get().GetRevisionHistory(repId, itemId);
        }

        public HistoryBase[] GetRevisionTree(RepId repId, long itemId)
        {
            // Always throws, and throws a plain Exception rather than NotSupportedException.
            throw new Exception("The revision tree is not available anymore.");
        }

        /// <summary>
        /// Builds an annotate graph from the ancestors of the revision's item; a null revision
        /// fails the assertion before any query runs.
        /// </summary>
        public AnnotateNode GetAnnotate(RevisionInfo revInfo)
        {
            CmAssert.AssertIsNotNull(revInfo);

            RevisionAncestorsDataProvider dataProvider =
                RevisionAncestorsDataProviderBuilder.Build(revInfo.RepId, revInfo.ItemId);

            AnnotateGraphBuilder builder = new AnnotateGraphBuilder(dataProvider);

            return builder.BuildAnnotateGraph(revInfo);
        }

        public AnnotateNode GetAnnotateGraphForBranchDifferences(
            RepId repId, long brId, long itemId, long revId)
        {
            BranchDifferencesAnnotateDataProvider dataProvider =
                BranchDifferencesAnnotateDataProvider.Build(repId, itemId, brId);

            return BranchDifferencesAnnotateGraphBuilder.
                BuildAnnotateGraphForBranchDifferences(revId, brId, dataProvider);
        }

        public AnnotateNode GetAnnotateGraphForChangesetDifferences(
            RepId repId, long csetId, long itemId, long revId)
        {
            RevisionAncestorsDataProvider dataProvider =
                ChangesetDifferencesAnnotateDataProviderBuilder.Build(repId, csetId, itemId, revId);

            return ChangesetDifferencesAnnotateGraphBuilder.
                BuildAnnotateGraphForChangesetDifferences(revId, csetId, dataProvider);
        }

        public ItemInfo GetItemInfo(RepId repId, long itemId)
        {
            return DataQueryFactory.Get().GetItemInfo(repId, itemId);
        }

        public string[] GetLastItemNames(RepId repId, LongArray itemIds)
        {
            return DataQueryFactory.Get().GetLastItemNames(repId, itemIds.Data);
        }

        /// <summary>
        /// A query starting with the "children" prefix is diverted to the child-editing path and
        /// returns null; any other query runs as a repository query. Example: "children xyz" passes
        /// "xyz", after trimming, to the child editor.
        /// </summary>
        public object ExecuteQuery(RepId repId, string query)
        {
            if (query.StartsWith(CH_QUERY))
            {
                ExecuteQueryChildren(repId, query.Substring(CH_QUERY.Length).Trim());
                return null;
            }

            return DataQueryFactory.Get().ExecuteRepositoryQuery(repId, query);
        }

        /// <summary>
        /// Adds or removes one child entry of a directory revision, as described by the parsed
        /// query. Invalid parameters, a missing or non-directory revision, a missing child revision
        /// or an unmatched child to remove all return silently with no change. An add to a
        /// directory with no stored children data saves the list as new data and flushes the tree
        /// cache. A removal that empties the list deletes the directory's children data. Every
        /// other case overwrites the stored list.
        /// </summary>
        void ExecuteQueryChildren(RepId repId, string query)
        {
            if (ServerConf.Get().IsCloud1())
                throw new NotSupportedException(
                    "The manual edition of children items is not supported for the cloud server yet.");

            EditorChildrenParser childrenParser = new EditorChildrenParser(query);
            if (!IsValid(childrenParser))
                return;

            RevisionInfo dirRevInfo =
                GetRevisionInfo(repId, childrenParser.DirRevId);
            if (dirRevInfo == null)
                return;
            if (dirRevInfo.Type != EnumRevisionType.enDirectory)
                return;

            List<ChildItem> childItems =
                new List<ChildItem>(GetRevisionChildren(repId, childrenParser.DirRevId));

            if (childrenParser.IsAdd)
            {
                RevisionInfo revInfo =
                    GetRevisionInfo(repId, childrenParser.RevId);
                if (revInfo == null)
                    return;

                // The new entry is appended even if an entry with the same name already exists;
                // nothing here checks for duplicates.
                childItems.Add(
                    GetChildItemToAdd(childrenParser, revInfo));

                if (!ExistDirectoryChildren(repId, childrenParser.DirRevId))
                {
                    DataStoreFactory.GetBlockStore().
                        SaveChildItems(repId,
                        childItems, null);
                    DataQueryFactory.Get().FlushTreeCache(repId);
                    return;
                }
            }
            else
            {
                ChildItem childItemToRemove = GetChildItemToRemove(
                    childrenParser, childItems);
                if (childItemToRemove == null)
                    return;

                childItems.Remove(childItemToRemove);

                if (childItems.Count == 0)
                {
                    DataStoreFactory.Get().
                        RemoveDirectoryChildrenData(repId, childrenParser.DirRevId);
                    return;
                }
            }

            DataStoreFactory.Get().UpdateChildItemsForRevId(repId,
                childrenParser.DirRevId, childItems);
        }

        bool ExistDirectoryChildren(RepId repId, long objId)
        {
            return DataQueryFactory.GetBlobQuery().ExistsDirectoryChildren(repId, objId);
        }

        /// <summary>
        /// An add requires the directory revision id, the child revision id, a non-empty name and a
        /// protection of -1 or more. A removal needs the directory revision id plus either the
        /// child revision id or a name. Example: an add with FsProtection -2 is rejected.
        /// </summary>
        public static bool IsValid(EditorChildrenParser childrenParser)
        {
            if (childrenParser.IsAdd)
            {
                return IsValidRevId(childrenParser.DirRevId)
                    && IsValidRevId(childrenParser.RevId)
                    && IsValidName(childrenParser.Name)
                    && IsValidFsProtection(childrenParser.FsProtection);
            }

            return IsValidRevId(childrenParser.DirRevId)
                && (IsValidRevId(childrenParser.RevId)
                   || IsValidName(childrenParser.Name));
        }

        /// <summary>
        /// Here -1 marks a revision id that was not given.
        /// </summary>
        static bool IsValidRevId(long revId)
        {
            return revId != -1;
        }

        static bool IsValidName(string name)
        {
            return name != null && name != string.Empty;
        }

        static bool IsValidFsProtection(int fsProtection)
        {
            return fsProtection > -2;
        }

        /// <summary>
        /// A valid revision id takes priority; the name is only used when the revision id is -1.
        /// </summary>
        ChildItem GetChildItemToRemove(EditorChildrenParser param, List<ChildItem> childItems)
        {
            if (IsValidRevId(param.RevId))
                return GetChildItemByRevId(param.RevId, childItems);

            return GetChildItemByName(param.Name, childItems);
        }

        /// <summary>
        /// The first match wins; string.Equals here compares ordinally and is case-sensitive.
        /// </summary>
        ChildItem GetChildItemByName(string name, List<ChildItem> childItems)
        {
            foreach (ChildItem childItem in childItems)
            {
                if (childItem.Name.Equals(name))
                    return childItem;
            }
            return null;
        }

        ChildItem GetChildItemByRevId(long revId, List<ChildItem> childItems)
        {
            foreach (ChildItem childItem in childItems)
            {
                if (childItem.FileRevisionId == revId)
                    return childItem;
            }
            return null;
        }

        /// <summary>
        /// The item id and the directory flag come from the stored revision; the name, revision id
        /// and protection come from the query.
        /// </summary>
        ChildItem GetChildItemToAdd(EditorChildrenParser param, RevisionInfo revInfo)
        {
            ChildItem childItemToAdd = new ChildItem();
            childItemToAdd.DirectoryRevisionId = param.DirRevId;
            childItemToAdd.FileItemId = revInfo.ItemId;
            childItemToAdd.FileRevisionId = param.RevId;
            childItemToAdd.IsDirectory = revInfo.Type == EnumRevisionType.enDirectory;
            childItemToAdd.ItemFSProtection = param.FsProtection;
            childItemToAdd.Name = param.Name;
            return childItemToAdd;
        }

        /// <summary>
        /// Counts a branch-explorer usage, then queries the given UTC tick range.
        /// </summary>
        public object GetReleaseDiagramInfo(RepId repId,
            long utcStartTicks, long utcEndTicks, int stage)
        {
            ServerPartialUsage.AddBranchExplorerOperation(repId);

            DateTime startDate = SystemDateTime.GetDateTime(utcStartTicks);
            DateTime endDate = GetEndDate(utcEndTicks);

            return DataQueryFactory.Get().GetReleaseDiagramInfo(repId,
                                                                    startDate, endDate,
                                                                    stage);
        }

        public BranchExplorerData GetBranchExplorer(RepId repId, long utcStartTicks, long utcEndTicks)
        {
            ServerPartialUsage.AddBranchExplorerOperation(repId);

            DateTime startDate = SystemDateTime.GetDateTime(utcStartTicks);
            DateTime endDate = GetEndDate(utcEndTicks);

            return DataQueryFactory.Get().GetBranchExplorer(repId, startDate, endDate);
        }

        /// <summary>
        /// An end of -1 means no upper bound and maps to SystemDateTime.MaxValue.
        /// </summary>
        DateTime GetEndDate(long utcEndTicks)
        {
            if (utcEndTicks == -1)
                return SystemDateTime.MaxValue;

            return SystemDateTime.GetDateTime(utcEndTicks);
        }

        /// <summary>
        /// Runs a typed repository query and wraps the result in the array type that matches
        /// revisions, changesets or markers; other object types return the raw list. Elapsed time
        /// and result count go to the update performance log, with a null result counted as zero.
        /// </summary>
        public object ExecuteSimpleQuery(RepId repId, Query query)
        {
            int startTime = Environment.TickCount;

            IList resultOfQuery = DataQueryFactory.Get().GetObjectsForRepositoryQuery(repId, query);

            mUpdatePerf.DebugFormat("ExecuteSimpleQuery time {0} ms. Returning {1} objects",
                Environment.TickCount - startTime,
                resultOfQuery != null ? resultOfQuery.Count : 0);

            if (query.ObjectType == EnumQueryObjectType.Revision)
                return new RevisionInfoArray(resultOfQuery);
            if (query.ObjectType == EnumQueryObjectType.Changeset)
                return new ChangesetExtendedInfoArray(resultOfQuery);
            if (query.ObjectType == EnumQueryObjectType.Marker)
                return new MarkerExtendedInfoArray(resultOfQuery);

            return resultOfQuery;
        }

        /// <summary>
        /// Pairs queries[i] with repIds.Data[i], so the repository array needs at least as many
        /// entries as there are queries; results keep the query order.
        /// </summary>
        public object[] ExecuteSimpleQuery(RepIdArray repIds,
            Query[] queries)
        {
            object[] results = new object[queries.Length];

            for (int i = 0; i < queries.Length; i++)
                results[i] = ExecuteSimpleQuery(repIds.Data[i], queries[i]);

            return results;
        }

        /// <summary>
        /// Deletes each item fully, one store call per id, in the order given.
        /// </summary>
        public void Obliterate( RepId repId, LongArray itemIds)
        {
            foreach (long itemId in itemIds.Data)
            {
                DataStoreFactory.Get().DeleteItemFull( repId, itemId);
            }
        }

        /// <summary>
        /// Only the comment is stored from the passed object; its other fields are ignored. The
        /// asserts reject a null object, an invalid id and the invalid repository id before the
        /// update, and an audit entry then records the new comment.
        /// </summary>
        public void UpdateObject(RepId repId, RepObjectInfo repObjInfo)
        {
            CmAssert.CheckForNullParam(repObjInfo);
            CmAssert.CheckForInvalidIds(repObjInfo.Id);
            CmAssert.AssertFalse(repId.Equals(RepId.Invalid));

            DataStoreFactory.Get().UpdateObjectComment(repId, repObjInfo.Id, repObjInfo.Comment);

            Codice.Audit.Log.Write((Int32)Codice.Audit.EnumAuditType.enUpdateComment, repId,
               "Comment changed on '{0}' to '{1}'", repObjInfo.Id, repObjInfo.Comment);
        }

        public MergeResult CalculateMerge(SerializedMergeSource mergeSource)
        {
            throw new NotSupportedException(
                "CalculateMerge cannot be called without passing through the SecuredItemHandler");
        }

        public CalculateMergeResult InternalCalculateMergeToForXlink(MergeSource mergeSource)
        {
            throw new NotSupportedException(
                "InternalCalculateMergeToForXlink cannot be called without passing through the SecuredItemHandler");
        }

        public MergeToResult MergeTo(SerializedMergeSource serMergeSource, string comment)
        {
            throw new NotSupportedException(
                "MergeTo cannot be called without passing through the SecuredItemHandler");
        }

        public void ArchiveData(
            RepId repId, ArchiveSegment[] segments, Guid volume, string comment, string baseFileName)
        {
            DataStoreFactory.GetBlobStore().ArchiveData(
                repId, segments, volume, comment, baseFileName);
        }

        public void UnarchiveData(RepId repId, LongArray revIds)
        {
            DataStoreFactory.GetBlobStore().UnarchiveData(repId, revIds.Data);
        }

        /// <summary>
        /// Loads the changeset tree under cmpath, trims it according to the options, and wraps it
        /// together with the repository id for serialization.
        /// </summary>
        public SerializedTreeNode GetChangesetTree(RepId repId, long csetId, string cmpath,
                                                   TreeOptions options)
        {
            TreeNode tree = SolveChangesetTree(repId, csetId, cmpath, options);

            return new SerializedTreeNode(repId, tree);
        }

        /// <summary>
        /// Cloaking rules are applied after the tree has been trimmed, and only when a tree was
        /// found; a null tree is wrapped as it is.
        /// </summary>
        public SerializedTreeNode GetChangesetCloakedTree(
            RepId repId, long csetNumber, string cmpath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            TreeNode tree = SolveChangesetTree(
                repId, csetNumber, cmpath, treeOptions);

            if (tree != null)
                tree = TreeCloaker.CloakTree(
                    repId, tree, cmpath, cloakedRules, mountPath, cloakedOptions);

            return new SerializedTreeNode(repId, tree);
        }

        /// <summary>
        /// Loads the tree with the third argument always false, then trims it; the elapsed time
        /// goes to the update performance log.
        /// </summary>
        TreeNode SolveChangesetTree(RepId repId, long csetId, string cmpath, TreeOptions options)
        {
            int startTime = Environment.TickCount;

            TreeNode tree = DataQueryFactory.Get().GetChangesetTree(
                repId, csetId, false, cmpath);

            tree = AdustTree(tree, options);

            mUpdatePerf.DebugFormat("SolveChangesetTree {0} ms", Environment.TickCount - startTime);

            return tree;
        }

        /// <summary>
        /// Without the Recursive flag the tree is cut down to its root and direct children; with
        /// OnlyDirectories, file nodes are then dropped. Example: Recursive off and OnlyDirectories
        /// on keeps the root and only its directory children, each without children.
        /// </summary>
        TreeNode AdustTree(TreeNode tree, TreeOptions options)
        {
            TreeNode treeToRet = tree;

            if ((options & TreeOptions.Recursive) != TreeOptions.Recursive)
                treeToRet = ReduceToNonRecursiveTree(treeToRet);

            if ((options & TreeOptions.OnlyDirectories) == TreeOptions.OnlyDirectories)
                treeToRet = ReduceToDirectoriesTree(treeToRet);

            return treeToRet;
        }

        /// <summary>
        /// Returns a copy that keeps only directory nodes. A non-directory root yields null, and a
        /// directory without children is returned as the same instance rather than a copy.
        /// </summary>
        TreeNode ReduceToDirectoriesTree(TreeNode tree)
        {
            if (tree == null)
                return null;

            if (!tree.IsDirectory())
                return null;

            if (!tree.HasChildren)
                return tree;

            TreeNode result = CloneNodeWithoutChildren(tree);

            foreach (TreeNode node in tree.Children)
            {
                TreeNode child = ReduceToDirectoriesTree(node);

                if (child != null)
                    result.AddChild(child);
            }

            return result;
        }

        /// <summary>
        /// Returns a new root holding the original children, where each child that has children is
        /// replaced by a childless clone, so the input tree is not changed. Childless nodes are
        /// shared with the input tree.
        /// </summary>
        TreeNode ReduceToNonRecursiveTree(TreeNode tree)
        {
            if (tree == null)
                return null;

            if (!tree.HasChildren)
                return tree;

            TreeNode result = CloneNodeWithoutChildren(tree);

            foreach (TreeNode node in tree.Children)
            {
                TreeNode child = node;

                if (node.HasChildren)
                    child = CloneNodeWithoutChildren(node);

                result.AddChildWithoutChecks(child);
            }

            return result;
        }

        /// <summary>
        /// Xlink nodes are rebuilt as XlinkTreeNode so they keep their xlink data and are then
        /// emptied; other nodes are rebuilt from name, revision info and filesystem protection
        /// only.
        /// </summary>
        TreeNode CloneNodeWithoutChildren(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                TreeNode xlinkNode = new XlinkTreeNode(
                    node, XlinkTreeNode.GetXlink(node));

                xlinkNode.ClearChildren();
                return xlinkNode;
            }

            return new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);
        }

        /// <summary>
        /// Applies the same trimming as SolveChangesetTree to the tree found from a revision id.
        /// </summary>
        public SerializedTreeNode GetChangesetTreeForRevision(RepId repId, long revId,
                                                              TreeOptions options)
        {
            TreeNode tree = DataQueryFactory.Get().GetChangesetTreeForRevision(repId, revId);

            tree = AdustTree(tree, options);

            return new SerializedTreeNode(repId, tree);
        }

        public SerializedTreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, TreeOptions options)
        {
            throw new NotSupportedException(
                "GetChangesetTreeForRevision cannot be called without passing through the SecuredItemHandler");
        }

        public SerializedTreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, string cmPath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            throw new NotSupportedException(
                "GetChangesetCloakedTreeForRevisionByRevSpec cannot be called without passing through the SecuredItemHandler");
        }

        /// <summary>
        /// Returns only what changed relative to the parent changeset. An unknown changeset gives
        /// null; a changeset with no parent (-1), or whose parent tree cannot be loaded, gives its
        /// full tree.
        /// </summary>
        public SerializedTreeNode GetPartialChangesetTree(RepId repId, long csetId)
        {
            ChangesetInfo csInfo = DataQueryFactory.Get().FindChangesetByNumber(repId, csetId);

            if (csInfo == null)
                return null;

            TreeNode tree = DataQueryFactory.Get().GetChangesetTree(repId, csetId, false, "/");

            if (csInfo.ParentId == -1)
                return new SerializedTreeNode(repId, tree);

            TreeNode parentTree = DataQueryFactory.Get().GetChangesetTree(
                repId, csInfo.ParentId, false, "/");

            if (parentTree == null)
                return new SerializedTreeNode(repId, tree);

            TreeNode partialTree = PartialTreesBuilder.GetPartialTree(parentTree, tree);

            return new SerializedTreeNode(repId, partialTree);
        }

        public SerializedTreeNode GetChangesetTreeForVirtualRevision(
            SerializedMergeSource mergeSource, long itemId)
        {
            throw new NotSupportedException(
                "GetChangesetTreeForVirtualRevision cannot be called without passing through the SecuredItemHandler");
        }

        public Guid[] GetObjectGuids(RepId repId, LongArray objIds)
        {
            return DataQueryFactory.Get().
                GetGuidsFromObjectIds(repId, objIds.Data);
        }

        /// <summary>
        /// The branch id is converted to a GUID because the first-changeset query is keyed by
        /// branch GUID.
        /// </summary>
        public ChangesetInfo GetFirstChangesetOnBranch(RepId repId, long brId)
        {
            Guid branchGuid = DataQueryFactory.Get().
                GetGuidFromObjectId(repId, brId, ObjectType.Branch);

            ChangesetInfo result =
                DataQueryFactory.Get().GetFirstChangesetOnBranch(repId, branchGuid);
            return result;
        }

        public ChangesetInfo GetParentChangesetForBranch(RepId repId, long brId)
        {
            Guid branchGuid = DataQueryFactory.Get().
                GetGuidFromObjectId(repId, brId, ObjectType.Branch);

            ChangesetInfo result =
                DataQueryFactory.Get().GetParentChangesetForBranch(repId, branchGuid);
            return result;
        }

        public ChangesetInfo GetLastChangesetOnBranch(RepId repId, long brId)
        {
            long lastCsId = DataQueryFactory.Get().GetLastChangesetOnBranch(repId, brId);

            // A value of -1 from the query means the branch has no changesets.
            if (lastCsId == -1)
                return null;

            return DataQueryFactory.Get().
                FindChangesetByNumber(repId, lastCsId);
        }

        /// <summary>
        /// Returns null when the branch has no changesets or no tree under cmpath; otherwise pairs
        /// the last changeset id with its trimmed tree.
        /// </summary>
        public SerializedSelectorContent GetLastChangesetTreeOnBranch(
            RepId repId, long brId, string cmpath, TreeOptions options)
        {
            long lastCsId = DataQueryFactory.Get().GetLastChangesetOnBranch(repId, brId);

            if (lastCsId == -1)
                return null;

            TreeNode tree = SolveChangesetTree(repId, lastCsId, cmpath, options);
            if (tree == null)
                return null;

            SelectorContent selContent = new SelectorContent();
            selContent.ChangesetId = lastCsId;
            selContent.Tree = tree;

            return new SerializedSelectorContent(repId, selContent);
        }

        /// <summary>
        /// Works like GetLastChangesetTreeOnBranch but also cloaks the trimmed tree; a tree fully
        /// removed by cloaking gives null as well.
        /// </summary>
        public SerializedSelectorContent GetLastChangesetCloakedTreeOnBranch(
            RepId repId, long brId, string cmpath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            long lastCsId = DataQueryFactory.Get().GetLastChangesetOnBranch(repId, brId);
            if (lastCsId == -1)
                return null;

            TreeNode tree = SolveChangesetTree(repId, lastCsId, cmpath, treeOptions);
            if (tree == null)
                return null;

            if (tree != null)
            {
                tree = TreeCloaker.CloakTree(repId, tree, cmpath, cloakedRules, mountPath, cloakedOptions);

                if (tree == null)
                    return null;
            }

            SelectorContent selContent = new SelectorContent();
            selContent.ChangesetId = lastCsId;
            selContent.Tree = tree;

            return new SerializedSelectorContent(repId, selContent);
        }

        /// <summary>
        /// Returns the ids from GetNextRepositoryObjectIds wrapped in a non-generic ArrayList.
        /// </summary>
        public IList GetNewRepositoryIds(RepId repId, int size)
        {
            return new ArrayList(
                DataQueryFactory.Get().GetNextRepositoryObjectIds(repId, size));
        }

        public DiffResult Diff(
            RepId repId,long srcCsetId, long dstCsetId, DiffModifiers flags)
        {
            throw new NotSupportedException(
                "Diff cannot be called without passing through the SecuredItemHandler");
        }

        public DiffResult DiffWithChanges(
            RepId repId, long srcCsetId, long dstCsetId,
            SerializedTreeChangedNode srcChangedTree, SerializedTreeChangedNode dstChangedTree,
            DiffModifiers flags)
        {
            throw new NotSupportedException(
                "DiffWithChanges cannot be called without passing through the SecuredItemHandler");
        }

        public DiffResult SubtreeDiff(
            RepId repId, long srcCsetId, long dstCsetId, string cmPath, DiffModifiers flags)
        {
            throw new NotSupportedException(
                "SubtreeDiff cannot be called without passing through the SecuredItemHandler");
        }

        public IList<ChangesetInfo> GetChangesetsInfo(
            RepId repId, IList<Guid> csets)
        {
            return DataQueryFactory.Get().GetChangesets(
                repId, new List<Guid>(csets));
        }

        /// <summary>
        /// Returns the branch's changesets that have no children, minus those that are the source
        /// of a merge link on the branch. An unknown branch, whose GUID lookup gives Guid.Empty,
        /// gives an empty list.
        /// </summary>
        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(RepId repId, long brId)
        {
            Guid branchGuid = DataQueryFactory.Get().
                GetGuidFromObjectId(repId, brId, ObjectType.Branch);

            if (branchGuid == Guid.Empty)
                return new List<ChangesetInfo>();

            IList<ChangesetInfo> result =
                DataQueryFactory.Get().GetChangesetsWithoutChildrenOnBranch(repId, brId);

            IList<MergeLink> merges =
                DataQueryFactory.Get().GetMergeLinksOnBranch(repId, branchGuid);

            return FilterMergedHeads(result, merges);
        }

        /// <summary>
        /// Returns the changesets the walker finds from the heads that are not linked to the base
        /// changesets, using the merge connections of the whole repository. If ChangesetWalker
        /// reports no new heads, an empty list is returned without loading the connections.
        /// </summary>
        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            RepId repId, IList<long> baseCsets, IList<long> heads)
        {
            if (!ChangesetWalker.AreThereNewHeads(baseCsets, heads))
                return new List<ChangesetInfo>();

            MergeConnectionsData mergeConnections =
                DataQueryFactory.Get().GetMergeConnections(repId, MergeOptions.Merge);

            IList<long> resultCsets = ChangesetWalker.Find(
                mergeConnections.Changesets, mergeConnections.Links,
                baseCsets, heads, false);

            return DataQueryFactory.Get().FindChangesetsByNumber(repId, resultCsets);
        }

        /// <summary>
        /// Same walk with options; the result also carries the merge links the walk reported.
        /// </summary>
        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            RepId repId, IList<long> baseCsets, IList<long> heads,
            ChangesetWalkOptions options)
        {
            ChangesetWalkResult result = new ChangesetWalkResult();

            if (!ChangesetWalker.AreThereNewHeads(baseCsets, heads))
            {
                result.Changesets = new List<ChangesetInfo>();

                return result;
            }

            MergeConnectionsData mergeConnections =
                DataQueryFactory.Get().GetMergeConnections(repId, MergeOptions.Merge);

            ChangesetWalker.WalkResult walkResult = ChangesetWalker.Find(
                mergeConnections.Changesets, mergeConnections.Links,
                baseCsets, heads, options);

            result.Changesets = DataQueryFactory.Get().FindChangesetsByNumber(
                repId, walkResult.ChangesetIds);

            result.Merges = walkResult.Merges;

            return result;
        }

        /// <summary>
        /// The ulong is cast to long and the ticks are read as UTC.
        /// </summary>
        public IList<MergeLink> GetMergeLinks(RepId repId, ulong fromUtcTicks)
        {
            return DataQueryFactory.Get().GetMergeLinksOnRepository(
                repId, new DateTime((Int64)fromUtcTicks, System.DateTimeKind.Utc));
        }

        /// <summary>
        /// MergeChangeType.All uses the overload without a change-type filter.
        /// </summary>
        public SerializedRevisionMerges GetRevisionMerges(
            RepId repId, long objId, ObjectType type, MergeChangeType changeType)
        {
            if (changeType == MergeChangeType.All)
                return new SerializedRevisionMerges(
                    DataQueryFactory.Get().GetRevisionMerges(repId, objId, type));

            return new SerializedRevisionMerges(
                DataQueryFactory.Get().GetRevisionMerges(repId, objId, type, changeType));
        }

        /// <summary>
        /// Null or empty input gives an empty list, and a lone head is always kept, even if it is a
        /// merge source. With several heads, those that appear as the source changeset of any merge
        /// link are dropped. Example: heads 10 and 12 with a link from 10 keep only 12, while a
        /// single head 10 is kept.
        /// </summary>
        IList<ChangesetInfo> FilterMergedHeads(
            IList<ChangesetInfo> heads, IList<MergeLink> merges)
        {
            List<ChangesetInfo> result = new List<ChangesetInfo>();

            if (heads == null || heads.Count == 0)
                return result;

            if (heads.Count == 1)
            {
                result.Add(heads[0]);
                return result;
            }

            // The dictionary serves only as a set of source changeset ids; its values are always
            // null.
            Dictionary<long, object> srcMergeCsets = new Dictionary<long, object>();
            foreach (MergeLink link in merges)
                srcMergeCsets[link.SrcCsetId] = null;

            foreach (ChangesetInfo cs in heads)
            {
                if (srcMergeCsets.ContainsKey(cs.ChangesetId))
                    continue;

                result.Add(cs);
            }

            return result;
        }

        /// <summary>
        /// Rules are looked up by repository name within the current organization.
        /// </summary>
        public LockRule GetLockRule(string repname)
        {
            return StoreLockRulesService.Get().
                GetRepositoryRule(OrganizationContext.GetCurrentOrganization(), repname);
        }

        /// <summary>
        /// A dry run returns before the repository is looked up, so it never throws for an unknown
        /// repository. Otherwise the rule is stored under the repository's name for the current
        /// organization.
        /// </summary>
        public void AddLockRule(RepId repId, string newRule, bool dryRun)
        {
            if (dryRun)
                return;

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(repId);
            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repId);

            ILockRuleStorage lockRuleStorage = StoreLockRulesService.Get();

            lockRuleStorage.AddRule(OrganizationContext.GetCurrentOrganization(),
                repInfo.Name, newRule);
        }

        /// <summary>
        /// Older lock sources are upgraded to the extended form, so both entry points share one
        /// implementation.
        /// </summary>
        public void LockItems(RepId repId, LockRepSource lockSource)
        {
            LockOperations.LockExtendedItems(repId,
                LockRepSourceUpgrader.UpgradeLockRepSourceToExtendedLockRepSource(lockSource));
        }

        public void LockExtendedItems(RepId repId, ExtendedLockRepSource lockSource)
        {
            LockOperations.LockExtendedItems(repId, lockSource);
        }

        public void UnlockItems(RepId repId, string lockServer, LockRepItem[] lockItems)
        {
            LockOperations.UnlockItems(repId, lockServer, lockItems);
        }

        /// <summary>
        /// Set once, by the first matching Chain call.
        /// </summary>
        IItemHandler mChained;
        /// <summary>
        /// Created in InitService and null until then.
        /// </summary>
        ObjectDataManager mObjectDataManager;
        /// <summary>
        /// Makes InitService a one-time step until ShutdownService clears it.
        /// </summary>
        bool mbIsInitialized;

        public static readonly ILog log = LogManager.GetLogger(
            typeof(ItemHandler));

        public static readonly ILog mOperationsLog = LogManager.
            GetLogger("Operations");

        public static readonly ILog mUpdatePerf = LogManager.
            GetLogger("UpdatePerf");

        public static readonly ILog mCoPerf = LogManager.
            GetLogger("CoPerf");

        /// <summary>
        /// Prefix that ExecuteQuery tests; its length is also the number of characters stripped
        /// before the rest is passed on.
        /// </summary>
        const string CH_QUERY = "children";
    }
}

/*
 * Builds the tree that results from a checkin by walking the client's changed tree and the server
 * tree together, one directory level at a time. ProcessChanges puts (changed, server, result)
 * directory triples on a breadth-first queue, and WalkTree sends each changed child to a handler
 * chosen by its status. For each child the handler either reuses an existing revision or records
 * new item and revision entries in the result. It then adds the remaining server children to every
 * directory that received a new revision. After the walk, the handed-out ids are passed to
 * FillCheckinIds, new revisions are mapped, directory hashes are calculated and the paths of move
 * realizations are filled in.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    public class CheckinTreeWalker
    {
        /// <summary>
        /// Timestamp, owner, repository, branch and changeset are stamped onto every item and
        /// revision this walker creates; the tree provider defaults to a CheckinTreeProvider for
        /// the repository.
        /// </summary>
        public CheckinTreeWalker(
            RepId repId,
            long branchId,
            long changesetid,
            SEID owner,
            DateTime timestamp)
        {
            mRepId = repId;
            mBranchId = branchId;
            mOwner = owner;
            mChangeset = changesetid;
            mTimestamp = timestamp;
            mTreeProvider = new CheckinTreeProvider(mRepId);
        }

        /// <summary>
        /// Optional; while unset, GetRepositoryIdProvider builds a new DbRepositoryIdProvider each
        /// time it is asked.
        /// </summary>
        public void SetRepositoryIdProvider(IRepositoryIdProvider repIdProvider)
        {
            mRepositoryIdProvider = repIdProvider;
        }

        /// <summary>
        /// Must be called before ProcessChanges to take effect, because ProcessChanges hands the
        /// provider to a new content checker when it starts.
        /// </summary>
        public void SetTreeProvider(ITreeProvider treeProvider)
        {
            mTreeProvider = treeProvider;
        }

        /// <summary>
        /// The steps run in a fixed order: every id is reserved during the walk, so FillReservedIds
        /// can only run once the walk is over, and the new revisions are mapped after that.
        /// </summary>
        public CheckinTreeResult ProcessChanges(
            TreeChangedNode changedTree,
            TreeNode serverTree)
        {
            mServerNodeFinder = new TreeNodeFinder(serverTree);
            mChangedContentChecker = new CheckinModifiedContentChecker(mTreeProvider);

            mPendingDirRevsToHash = new Dictionary<RevisionInfo, List<ChildItem>>();
            mMoveRealizations = new Dictionary<long, MoveRealizationInfo>();

            ReservedIds reservedIds = new ReservedIds();

            // Forcing -1 on the root makes GetValidItemFSProtection take the server root's
            // protection, or -1 when there is no server tree.
            changedTree.CheckinData.ItemFSProtection = -1;

            mResult = new CheckinTreeResult();
            // The root result node is created before the walk so that WalkTree has a parent to
            // attach the first level of children to.
            mResult.ResultTree = CreateResultChild(
                changedTree, serverTree, reservedIds);

            WalkTree(changedTree, serverTree, mResult.ResultTree, reservedIds);

            // GetReservedIds lists every id handed out by ReserveId during the walk, for new items
            // and new revisions alike.
            FillCheckinIds.FillReservedIds(
                mRepId, mResult.RevisionInfos, mResult.ItemInfos,
                mResult.MoveRealizations, mResult.ChildrenItems,
                reservedIds.GetReservedIds(),
                GetRepositoryIdProvider());

            // CreateResultChild skipped revisions whose changeset is this checkin's changeset, so
            // they are mapped here, after FillReservedIds has run.
            MapNewRevisions(mResult.RevisionInfos, mIdsMapper);

            // Directories that got a new revision but were never dequeued by WalkTree still have a
            // null children list at this point.
            CheckinDirHashCalculator.CalculateDirectoriesHash(
                mPendingDirRevsToHash, mIdsMapper);

            // Filling the paths walks the whole changed tree starting at "/", so it is skipped
            // when no move or delete was recorded.
            if (mMoveRealizations.Count > 0)
                FillMoveRealizations("/", changedTree);

            mServerNodeFinder.Invalidate();

            return mResult;
        }

        static void MapNewRevisions(
            List<RevisionInfo> revisionInfos,
            CheckinIdsMapper idsMapper)
        {
            foreach (var revInfo in revisionInfos)
                idsMapper.MapRevToItem(revInfo);
        }

        /// <summary>
        /// Returns the injected provider if there is one; otherwise a provider that asks the data
        /// layer for the ids.
        /// </summary>
        IRepositoryIdProvider GetRepositoryIdProvider()
        {
            if (mRepositoryIdProvider != null)
                return mRepositoryIdProvider;

            return new DbRepositoryIdProvider();
        }

        /// <summary>
        /// Breadth-first walk: a directory is queued only when its changed node has children, so
        /// unchanged subtrees are never visited. If the root has no changed children, the result is
        /// just the root node.
        /// </summary>
        void WalkTree(
            TreeChangedNode changedTree,
            TreeNode serverTree,
            TreeNode resultTree,
            ReservedIds reservedIds)
        {
            if (!changedTree.HasChildren)
                return;

            Queue<CheckinPendingDirNodes> pendingDirNodes =
                new Queue<CheckinPendingDirNodes>();

            pendingDirNodes.Enqueue(new CheckinPendingDirNodes(
                changedTree, serverTree, resultTree));

            while (pendingDirNodes.Count > 0)
            {
                CheckinPendingDirNodes dirNodes = pendingDirNodes.Dequeue();

                // Moved and deleted children produce no result node, so their move realizations
                // are recorded here against this directory's result revision before the children
                // are dispatched.
                ProcessMoveRealizations(dirNodes.ChangedNode, dirNodes.ResultNode);

                // The server node is null for added or copied directories, and the matcher is
                // built from it either way.
                CheckinServerChildrenMatcher serverChildrenMatcher =
                    CheckinServerChildrenMatcher.Build(dirNodes.ServerNode);

                ProcessChangedChildren(
                    dirNodes,
                    serverChildrenMatcher,
                    pendingDirNodes,
                    reservedIds);

                // Only directories that received a new revision are keys in mPendingDirRevsToHash,
                // because CreateNewRevision adds them. Directories that reuse an existing revision
                // need no child list and no hash.
                if (!mPendingDirRevsToHash.ContainsKey(dirNodes.ResultNode.RevInfo))
                    continue;

                // Takes the server children that the matcher still holds after the changed
                // children were processed, and treats them as unchanged.
                List<ChildItem> notChangedChildren = ProcessNotChangedChildren(
                    dirNodes.ResultNode,
                    serverChildrenMatcher.GetNodeChangedChildren());

                if (CheckinNameInUseChecker.IsNameInUseCheckNeeded(
                    dirNodes.ChangedNode))
                {
                    CheckinNameInUseChecker.CheckNameInUse(
                        dirNodes.ResultNode, notChangedChildren);
                }

                // Adds the ChildItems for the result children built in ProcessChangedChildren to
                // the same list, so it ends up as the directory's complete contents.
                AddResultChildrenItems(
                    dirNodes.ResultNode, notChangedChildren);

                mResult.ChildrenItems.AddRange(notChangedChildren);

                // Replaces the null value added in CreateNewRevision with the full child list that
                // the hash calculator uses.
                mPendingDirRevsToHash[dirNodes.ResultNode.RevInfo] = notChangedChildren;
            }
        }

        /// <summary>
        /// Each server child becomes a ChildItem that points at the result directory's revision id,
        /// so it stays in the new directory revision.
        /// </summary>
        List<ChildItem> ProcessNotChangedChildren(
            TreeNode resultNode,
            ICollection<TreeNode> notChangedChildren)
        {
            List<ChildItem> result = new List<ChildItem>();

            foreach (TreeNode serverNode in notChangedChildren)
            {
                // Only in the move/undo move case the symlink/file
                // only may be not changed so we need to include
                // it on the items to hash...
                mIdsMapper.MapRevToItem(serverNode.RevInfo);

                result.Add(CreateChildItem(serverNode, resultNode.RevInfo.Id));
            }

            return result;
        }

        /// <summary>
        /// Copied children are taken out of the matcher so that the server entry with the same item
        /// is not also kept as unchanged. Deleted and moved-source children get no result node and
        /// so disappear from this directory. Any other status throws.
        /// </summary>
        void ProcessChangedChildren(
            CheckinPendingDirNodes dirNodes,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds)
        {
            foreach (TreeChangedNode chgChild in dirNodes.ChangedNode.Children)
            {
                switch (chgChild.Status)
                {
                    case TreeNodeStatus.Added:
                        ProcessNewChildren(dirNodes.ResultNode, chgChild,
                            pendings, reservedIds);
                        break;

                    case TreeNodeStatus.Copied:
                        serverChildrenMatcher.RemovedChildForChanged(chgChild);
                        ProcessNewChildren(dirNodes.ResultNode, chgChild,
                            pendings, reservedIds);
                        break;

                    case TreeNodeStatus.MovedDst:
                        ProcessMovedDst(dirNodes.ResultNode, chgChild,
                            serverChildrenMatcher, pendings, reservedIds);
                        break;

                    case TreeNodeStatus.Deleted:
                        ProcessDeleted(chgChild, serverChildrenMatcher);
                        break;

                    case TreeNodeStatus.MovedSrc:
                        ProcessMovedSrc(
                            dirNodes.ChangedNode, chgChild, serverChildrenMatcher);
                        break;

                    case TreeNodeStatus.Normal:
                        ProcessChanged(dirNodes.ResultNode, chgChild,
                            serverChildrenMatcher, pendings, reservedIds);
                        break;

                    default:
                        throw new NotSupportedException(string.Format(
                            "Not supported changed type {0}", chgChild.Status));
                }
            }
        }

        /// <summary>
        /// An unchanged-status child must exist under the same server parent; otherwise the error
        /// is logged and the checkin fails. It is paired with its server child so that its own
        /// children are matched against the right server directory.
        /// </summary>
        void ProcessChanged(
            TreeNode resultNode,
            TreeChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds)
        {
            TreeNode serverChild = serverChildrenMatcher.GetChildForChanged(chgChild);
            if (serverChild == null)
            {
                mLog.ErrorFormat(
                    "Error during checkin. The Changed item '{0}' (with itemId: {1}) cannot be found in the server. " +
                    "Parent item '{2}'.",
                    chgChild.Name, chgChild.ItemId, resultNode.Name);
                throw BuildItemNotFoundException(chgChild.Name);
            }

            TreeNode resultChild = CreateResultChild(
                chgChild, serverChild, reservedIds);

            resultNode.AddChildWithoutChecks(resultChild);

            if (!chgChild.HasChildren)
                return;

            pendings.Enqueue(new CheckinPendingDirNodes(
                chgChild, serverChild, resultChild));
        }

        /// <summary>
        /// A deleted leaf is simply removed from the matcher. A deleted directory with children is
        /// scanned for items moved out of it, which still need their source recorded.
        /// </summary>
        void ProcessDeleted(
            TreeChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher)
        {
            if (!chgChild.HasChildren)
            {
                serverChildrenMatcher.RemovedChildForChanged(chgChild);
                return;
            }

            ProcessMovedSourcesInside(
                chgChild,
                serverChildrenMatcher.GetChildForChanged(chgChild));
        }

        /// <summary>
        /// Links the moved node to its server counterpart so that the destination side can reuse
        /// it. If the node is not found here, it is accepted only when it was already loaded, for
        /// example by the destination side or by a deleted-directory scan; otherwise the checkin
        /// fails.
        /// </summary>
        static void ProcessMovedSrc(
            TreeChangedNode chgNode,
            TreeChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher)
        {
            TreeNode serverChild = serverChildrenMatcher.GetChildForChanged(chgChild);
            TreeMovedNode movedChild = (TreeMovedNode)chgChild;

            if (serverChild != null)
            {
                movedChild.SetLoadedNode(serverChild);
                return;
            }

            if (movedChild.GetLoadedNode() != null)
                return;

            mLog.ErrorFormat(
                "Source moved item '{0}' (with itemId: {1}) cannot be found " +
                "in server parent item '{2}'",
                chgChild.Name, chgChild.ItemId, chgNode.Name);

            throw BuildItemNotFoundException(chgChild.Name);
        }

        /// <summary>
        /// The destination's result node is shared through GetMovedResultNode, so one result node
        /// exists per moved item. Its children are matched against the server node loaded for the
        /// item, which may be found anywhere in the server tree.
        /// </summary>
        void ProcessMovedDst(
            TreeNode resultNode,
            TreeChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds)
        {
            TreeMovedNode movedChild = (TreeMovedNode)chgChild;

            TreeNode serverChild = serverChildrenMatcher.GetChildForChanged(chgChild);
            if (serverChild != null)
                movedChild.SetLoadedNode(serverChild);

            TreeNode resultChild = GetMovedResultNode(movedChild, reservedIds);

            resultNode.AddChildWithoutChecks(resultChild);

            if (!chgChild.HasChildren)
                return;

            pendings.Enqueue(new CheckinPendingDirNodes(
                chgChild, GetMovedLoadedNode(movedChild), resultChild));
        }

        /// <summary>
        /// Used for both Added and Copied children: with no server node, the revision comes from
        /// the changed node and any subdirectory is walked against a null server node.
        /// </summary>
        void ProcessNewChildren(
            TreeNode resultNode,
            TreeChangedNode chgChild,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds)
        {
            TreeNode resultChild = CreateResultChild(
                chgChild, null, reservedIds);

            resultNode.AddChildWithoutChecks(resultChild);

            if (!chgChild.HasChildren)
                return;

            pendings.Enqueue(new CheckinPendingDirNodes(chgChild, null, resultChild));
        }

        /// <summary>
        /// Breadth-first scan of a deleted subtree. Each moved-source child records a source-side
        /// move realization against the server directory's revision, falling back to the changed
        /// node's revision when the server directory is missing. It also gets its server node if it
        /// has none yet. Other subdirectories with children are queued. The matcher is built
        /// lazily, at most once per directory.
        /// </summary>
        void ProcessMovedSourcesInside(TreeChangedNode chgNode, TreeNode serverNode)
        {
            // If the deleted directory has no server counterpart, there is nothing to scan.
            if (serverNode == null)
                return;

            Queue<DeletedPendingDirNodes> pendings = new Queue<DeletedPendingDirNodes>();

            pendings.Enqueue(new DeletedPendingDirNodes(chgNode, serverNode));

            while (pendings.Count > 0)
            {
                DeletedPendingDirNodes dirNodes = pendings.Dequeue();

                CheckinServerChildrenMatcher serverChildrenMatcher = null;

                foreach (TreeChangedNode chgChild in dirNodes.ChangedNode.Children)
                {
                    if (chgChild.MovedSrc)
                    {
                        if (chgChild.RevInfo != null)
                        {
                            // Nested directories can reach this point with a null server node when
                            // GetChildForChanged found no match, hence the fallback.
                            RevisionInfo revInfo = dirNodes.ServerNode != null
                                ? dirNodes.ServerNode.RevInfo
                                : dirNodes.ChangedNode.RevInfo;

                            ProcessMoveRealization(revInfo, chgChild.RevInfo.ItemId,
                                TreeNodeStatus.MovedSrc);
                        }

                        TreeMovedNode movedChild = (TreeMovedNode)chgChild;

                        if (movedChild.GetLoadedNode() == null)
                        {
                            if (serverChildrenMatcher == null)
                            {
                                serverChildrenMatcher = CheckinServerChildrenMatcher
                                    .Build(dirNodes.ServerNode);
                            }

                            movedChild.SetLoadedNode(
                                serverChildrenMatcher.GetChildForChanged(chgChild));
                        }

                        continue;
                    }

                    if (!chgChild.HasChildren)
                        continue;

                    if (serverChildrenMatcher == null)
                    {
                        serverChildrenMatcher = CheckinServerChildrenMatcher
                            .Build(dirNodes.ServerNode);
                    }

                    pendings.Enqueue(new DeletedPendingDirNodes(chgChild,
                        serverChildrenMatcher.GetChildForChanged(chgChild)));
                }
            }
        }

        void ProcessMoveRealizations(
            TreeChangedNode changedNode,
            TreeNode resultNode)
        {
            // As we are removing the moved/deleted folders when walking the tree
            // we need to add an additional process so the move realizations are
            // added for all the moved/deleted folders. This way we do not skip
            // any of such folders...
            foreach (TreeChangedNode chgChild in changedNode.Children)
            {
                if (!chgChild.Moved && !chgChild.Deleted)
                    continue;

                // Without a RevInfo there is no item id to key the move realization by.
                if (chgChild.RevInfo == null)
                    continue;

                ProcessMoveRealization(
                    resultNode.RevInfo, chgChild.RevInfo.ItemId, chgChild.Status);
            }
        }

        /// <summary>
        /// Returns the cached loaded node first. Otherwise it searches the whole server tree by
        /// item id. Because the search also yields the item's server path, that path is stored as
        /// the source path of the item's move realization, if there is one. The node found is
        /// cached on the moved node.
        /// </summary>
        TreeNode GetMovedLoadedNode(TreeMovedNode movedChild)
        {
            if (movedChild == null)
                return null;

            TreeNode result = movedChild.GetLoadedNode();

            if (result != null)
                return result;

            string cmPath;
            result = FindServerNode(movedChild.ItemId, out cmPath);

            if (result == null)
                return null;

            MoveRealizationInfo moveRealization;
            if (mMoveRealizations.TryGetValue(movedChild.RevInfo.ItemId, out moveRealization))
                moveRealization.SrcCmPath = cmPath;

            movedChild.SetLoadedNode(result);

            return result;
        }

        TreeNode GetMovedResultNode(TreeMovedNode movedChild, ReservedIds reservedIds)
        {
            // Stored to not duplicate the result node
            TreeNode result = movedChild.GetResultNode();

            if (result != null)
                return result;

            // The result node is built from the destination node with no server node, so its
            // revision is decided from the changed data alone.
            result = CreateResultChild(movedChild.GetDestination(), null, reservedIds);

            movedChild.SetResultNode(result);

            return result;
        }

        /// <summary>
        /// Existing revisions are mapped right away, and new revisions of this changeset are left
        /// for MapNewRevisions. Xlinked nodes get a null revision from GetResultRevision and are
        /// wrapped in an XlinkTreeNode.
        /// </summary>
        TreeNode CreateResultChild(
            TreeChangedNode changedChild,
            TreeNode serverChild,
            ReservedIds reservedIds)
        {
            int itemFSProtection = GetValidItemFSProtection(serverChild, changedChild);

            RevisionInfo resultRevision = GetResultRevision(
                serverChild, changedChild, reservedIds);

            if (!IsNewRevision(resultRevision, mChangeset))
                mIdsMapper.MapRevToItem(resultRevision);

            TreeNode result = new TreeNode(
                changedChild.Name,
                resultRevision,
                itemFSProtection);

            if (!changedChild.Xlinked)
                return result;

            return new XlinkTreeNode(result, changedChild.Xlink);
        }

        /// <summary>
        /// A null revision never counts as new.
        /// </summary>
        static bool IsNewRevision(RevisionInfo rev, long cset)
        {
            if (rev == null)
                return false;

            return rev.Changeset == cset;
        }

        /// <summary>
        /// A null or childless result node adds nothing.
        /// </summary>
        static void AddResultChildrenItems(
            TreeNode resultNode,
            List<ChildItem> childrenItems)
        {
            if (resultNode == null)
                return;

            if (!resultNode.HasChildren)
                return;

            foreach (TreeNode child in resultNode.Children)
                childrenItems.Add(CreateChildItem(child, resultNode.RevInfo.Id));
        }

        /// <summary>
        /// The choice is made in order: xlinks get no revision; added nodes get a new item and a
        /// new revision; unmodified content that is not a shelve keeps the changed revision;
        /// modified content reuses the server revision when it matches; anything else gets a new
        /// revision of the same item. Example: a file edited and then reverted has a hash equal to
        /// the server's, so the server revision is reused.
        /// </summary>
        RevisionInfo GetResultRevision(
            TreeNode serverNode,
            TreeChangedNode changedNode,
            ReservedIds reservedIds)
        {
            if (changedNode.Xlinked)
                return null;

            if (changedNode.Added)
            {
                changedNode.UpdateRevisionInfo(CreateNewRevision(changedNode,
                    CreateNewItem(changedNode, reservedIds), reservedIds));
                return changedNode.RevInfo;
            }

            if (!CheckinOperationCommon.IsShelveRevision(changedNode) &&
                !mChangedContentChecker.IsContentModified(changedNode))
            {
                return changedNode.RevInfo;
            }

            serverNode = GetLoadedNode(serverNode, changedNode);

            // The server node may come from a move source found elsewhere in the server tree, not
            // only from this parent.
            if (HasSameServerRevisionContent(serverNode, changedNode))
                return serverNode.RevInfo;

            return CreateNewRevision(changedNode, reservedIds);
        }

        /// <summary>
        /// Files match when the checkin hash equals the server revision's hash. A directory matches
        /// only when it is not copied and has no changed children.
        /// </summary>
        static bool HasSameServerRevisionContent(
            TreeNode serverNode,
            TreeChangedNode changedNode)
        {
            if (serverNode == null)
                return false;

            if (!changedNode.IsDirectory())
                return changedNode.CheckinData.Hash == serverNode.RevInfo.Hash;

            return !changedNode.Copied && !changedNode.HasChildren;
        }

        /// <summary>
        /// The new item gets a reserved id and is added to the result's ItemInfos; a revision type
        /// that GetItemType does not know throws.
        /// </summary>
        long CreateNewItem(
            TreeChangedNode changedNode,
            ReservedIds reservedIds)
        {
            ItemInfo item = new ItemInfo();
            item.Id = reservedIds.ReserveId();
            item.UtcTimeStamp = mTimestamp;
            item.Comment = string.Empty;
            item.Owner = mOwner;
            item.RepId = mRepId;
            item.Type = GetItemType(changedNode.CheckinData.Type);
            mResult.ItemInfos.Add(item);
            return item.Id;
        }

        /// <summary>
        /// Fills the fields shared by both kinds of new revision and adds the revision to the
        /// result's RevisionInfos; the item id, parent and type are set by the callers.
        /// </summary>
        RevisionInfo CreateRevision(
            TreeChangedNode changedNode,
            ReservedIds reservedIds)
        {
            RevisionInfo result = new RevisionInfo();
            result.Id = GetNewRevisionId(changedNode, reservedIds);
            result.UtcTimeStamp = mTimestamp;
            result.Comment = string.Empty;
            result.Owner = mOwner;
            result.RepId = mRepId;
            result.Changeset = mChangeset;
            result.BranchId = mBranchId;
            result.Hash = changedNode.CheckinData.Hash;
            result.Size = changedNode.CheckinData.Size;
            mResult.RevisionInfos.Add(result);

            return result;
        }

        /// <summary>
        /// New revision of an existing item, keeping its item id and type. Directory revisions are
        /// registered for hashing with a null child list that WalkTree fills in later.
        /// </summary>
        RevisionInfo CreateNewRevision(
            TreeChangedNode changedNode,
            ReservedIds reservedIds)
        {
            RevisionInfo result = CreateRevision(changedNode, reservedIds);

            // New revs have the same itemId as the original changed rev!
            result.ItemId = changedNode.RevInfo.ItemId;
            result.ParentId = CheckinOperationCommon.GetParentId(
                changedNode);
            result.Type = changedNode.RevInfo.Type;

            if (result.Type == EnumRevisionType.enDirectory)
                mPendingDirRevsToHash.Add(result, null);

            return result;
        }

        /// <summary>
        /// Falls back to the moved item's server node only for moved changed nodes; for other nodes
        /// a missing server node stays null.
        /// </summary>
        TreeNode GetLoadedNode(TreeNode serverNode, TreeChangedNode changedNode)
        {
            if (serverNode != null)
                return serverNode;

            if (!changedNode.Moved)
                return null;

            return GetMovedLoadedNode((TreeMovedNode)changedNode);
        }

        /// <summary>
        /// First revision of a newly created item: it has no parent id (-1), and its type comes
        /// from the checkin data.
        /// </summary>
        RevisionInfo CreateNewRevision(
            TreeChangedNode changedNode,
            long itemId,
            ReservedIds reservedIds)
        {
            RevisionInfo result = CreateRevision(changedNode, reservedIds);

            result.ItemId = itemId;
            result.ParentId = -1;
            result.Type = changedNode.CheckinData.Type;

            if (result.Type == EnumRevisionType.enDirectory)
                mPendingDirRevsToHash.Add(result, null);

            return result;
        }

        /// <summary>
        /// A preset NewId wins. Otherwise only directories and empty files may get a reserved id; a
        /// file with data but no id throws CI_MISSING_REVISION_DATA. The reserved id is stored back
        /// into NewId, so a second call for the same node returns the same id. Example: a new empty
        /// file of size 0 gets the next reserved id.
        /// </summary>
        static long GetNewRevisionId(
            TreeChangedNode changedNode,
            ReservedIds reservedIds)
        {
            if (changedNode.CheckinData.NewId != -1)
                return changedNode.CheckinData.NewId;

            if (changedNode.RevInfo.Type != EnumRevisionType.enDirectory &&
                changedNode.CheckinData.Size > 0)
            {
                throw new CmException("CI_MISSING_REVISION_DATA");
            }

            long result = reservedIds.ReserveId();

            changedNode.CheckinData.NewId = result;

            return result;
        }

        /// <summary>
        /// There is one MoveRealizationInfo per item id, shared by the source side and the
        /// destination side and added to the result list only once. Deleted and MovedSrc set the
        /// source directory revision, and MovedDst sets the destination; a deleted item that is
        /// never seen as a destination keeps DstDirRev null.
        /// </summary>
        void ProcessMoveRealization(
            RevisionInfo dirRevInfo,
            long itemId,
            TreeNodeStatus status)
        {
            if (!IsStatusForProcessingMoveRealization(status))
                return;

            MoveRealizationInfo moveRealization;
            if (mMoveRealizations.ContainsKey(itemId))
            {
                moveRealization = mMoveRealizations[itemId];
            }
            else
            {
                moveRealization = new MoveRealizationInfo();
                moveRealization.Id = -1;
                moveRealization.DstDirRev = null;

                mResult.MoveRealizations.Add(moveRealization);
                mMoveRealizations[itemId] = moveRealization;
            }

            if (status == TreeNodeStatus.Deleted || status == TreeNodeStatus.MovedSrc)
            {
                moveRealization.SrcDirRev = dirRevInfo;
                moveRealization.ItemId = itemId;
                return;
            }

            if (status != TreeNodeStatus.MovedDst)
                return;

            moveRealization.DstDirRev = dirRevInfo;
            moveRealization.ItemId = itemId;
        }

        static bool IsStatusForProcessingMoveRealization(TreeNodeStatus status)
        {
            return (status == TreeNodeStatus.Deleted ||
                status == TreeNodeStatus.MovedSrc ||
                status == TreeNodeStatus.MovedDst);
        }

        /// <summary>
        /// Only items that already have a move realization get a path; all other item ids are
        /// ignored.
        /// </summary>
        void ProcessMoveRealizationPath(long itemId, string cmpath, bool bIsSrc)
        {
            MoveRealizationInfo moveRealization;

            if (!mMoveRealizations.TryGetValue(itemId, out moveRealization))
                return;

            if (bIsSrc)
            {
                moveRealization.SrcCmPath = cmpath;
                return;
            }

            moveRealization.DstCmPath = cmpath;
        }

        /// <summary>
        /// The changed node's protection is used unless it is -1. In that case the server node's
        /// protection is used, including a moved item's server node found elsewhere, and finally
        /// -1.
        /// </summary>
        int GetValidItemFSProtection(TreeNode serverNode, TreeChangedNode changedNode)
        {
            int itemFSProtection = changedNode == null || changedNode.CheckinData == null ?
                -1 : changedNode.CheckinData.ItemFSProtection;

            if (itemFSProtection != -1)
                return itemFSProtection;

            serverNode = GetLoadedNode(serverNode, changedNode);

            if (serverNode != null)
                return serverNode.ItemFSProtection;

            return -1;
        }

        /// <summary>
        /// Text and binary revisions both map to a plain file item.
        /// </summary>
        static EnumItemType GetItemType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enSymLink:
                    return EnumItemType.enSymLink;

                case EnumRevisionType.enTextFile:
                case EnumRevisionType.enBinaryFile:
                    return EnumItemType.enFile;

                case EnumRevisionType.enDirectory:
                    return EnumItemType.enDirectory;

                default:
                    throw new Exception("GetItemType called with type unknown");
            }
        }

        /// <summary>
        /// Joins with '/' unless the path already ends with one. Example: ("/", "src") gives "/src"
        /// and ("/src", "a.txt") gives "/src/a.txt"; a null path gives null.
        /// </summary>
        static string CalcChildPath(string path, string childName)
        {
            if (path == null)
                return null;

            if (path.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
                return path + childName;

            return string.Format("{0}{1}{2}", path,
                System.IO.Path.AltDirectorySeparatorChar, childName);
        }

        /// <summary>
        /// Depth-first walk that assigns paths: deleted and moved-source children get source paths,
        /// and moved-destination children get destination paths. A child without RevInfo is skipped
        /// together with its whole subtree.
        /// </summary>
        void FillMoveRealizations(string cmpath, TreeChangedNode node)
        {
            if (mMoveRealizations.Count == 0)
                return;

            if (!node.HasChildren)
                return;

            foreach (TreeChangedNode child in node.Children)
            {
                string childCmPath = CalcChildPath(cmpath, child.Name);

                if (child.RevInfo == null)
                    continue;

                if (child.Deleted || child.MovedSrc)
                    ProcessMoveRealizationPath(child.RevInfo.ItemId, childCmPath, true);

                if (child.MovedDst)
                    ProcessMoveRealizationPath(child.RevInfo.ItemId, childCmPath, false);

                FillMoveRealizations(childCmPath, child);
            }
        }

        /// <summary>
        /// The exception is returned rather than thrown, so callers write "throw
        /// BuildItemNotFoundException(...)" and the compiler sees the branch end.
        /// </summary>
        static Exception BuildItemNotFoundException(string itemName)
        {
            return new NotSupportedException(string.Format(
                "Can't find '{0}' in the server. The checkin must be cancelled. " +
                "This only happens if your workspace is corrupt. This is what you can do " +
                "to fix it: backup your changed files, undo your workspace changes, then " +
                "run an update, and finally reapply the changes manually and retry the " +
                "checkin operation. If it still fails, please contact " +
                "support@vendor.example", itemName));
        }

        /// <summary>
        /// Xlink nodes become ChildXlink entries built from the xlink, with no child revision id;
        /// all other nodes carry their revision id and whether they are a directory.
        /// </summary>
        static ChildItem CreateChildItem(TreeNode node, long dirRevId)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return new ChildXlink(
                    XlinkTreeNode.GetXlink(node),
                    dirRevId,
                    node.ItemFSProtection);
            }

            return CreateChildItem(
                node.Name,
                dirRevId,
                node.ItemFSProtection,
                node.RevInfo.Id,
                node.IsDirectory());
        }

        static ChildItem CreateChildItem(
            string name,
            long dirRevId,
            int itemFsProt,
            long childRevId,
            bool bIsDir)
        {
            ChildItem result = new ChildItem();
            result.Name = name;
            result.DirectoryRevisionId = dirRevId;
            result.ItemFSProtection = itemFsProt;
            result.FileRevisionId = childRevId;
            result.IsDirectory = bIsDir;
            return result;
        }

        /// <summary>
        /// Looks up the item's server path by item id and then the node at that path; it returns
        /// null with a null path when the item is not in the server tree.
        /// </summary>
        TreeNode FindServerNode(object itemId, out string cmPath)
        {
            cmPath = mServerNodeFinder.GetItemPath(itemId);

            if (cmPath == null)
                return null;

            return mServerNodeFinder.GetNodeForPath(cmPath);
        }

        /// <summary>
        /// One queued directory level of the main walk; ServerNode is null for added or copied
        /// directories.
        /// </summary>
        class CheckinPendingDirNodes
        {
            internal readonly TreeChangedNode ChangedNode;
            internal readonly TreeNode ServerNode;
            internal readonly TreeNode ResultNode;

            internal CheckinPendingDirNodes(
                TreeChangedNode changedNode,
                TreeNode serverNode,
                TreeNode resultNode)
            {
                ChangedNode = changedNode;
                ServerNode = serverNode;
                ResultNode = resultNode;
            }
        }

        /// <summary>
        /// One queued level of a deleted-subtree scan; ServerNode can be null when no server match
        /// was found.
        /// </summary>
        class DeletedPendingDirNodes
        {
            internal readonly TreeChangedNode ChangedNode;
            internal readonly TreeNode ServerNode;

            internal DeletedPendingDirNodes(TreeChangedNode changedNode, TreeNode serverNode)
            {
                ChangedNode = changedNode;
                ServerNode = serverNode;
            }
        }

        /// <summary>
        /// Hands out sequential ids starting at int.MinValue; GetReservedIds lists every id issued
        /// so far. Example: three ReserveId calls return int.MinValue, int.MinValue + 1 and
        /// int.MinValue + 2, and GetReservedIds then returns those three.
        /// </summary>
        class ReservedIds
        {
            internal long ReserveId()
            {
                return mNextReservedId++;
            }

            internal List<long> GetReservedIds()
            {
                List<long> result = new List<long>();

                for (long id = int.MinValue; id < mNextReservedId; id++)
                    result.Add(id);

                return result;
            }

            long mNextReservedId = int.MinValue;
        }

        class DbRepositoryIdProvider : IRepositoryIdProvider
        {
            List<long> IRepositoryIdProvider.GetNextRepositoryObjectIds(
                RepId repId, int count)
            {
                return Codice.CM.Data.DataQueryFactory.Get()
                    .GetNextRepositoryObjectIds(repId, count);
            }
        }

        RepId mRepId;
        long mBranchId;
        SEID mOwner;
        long mChangeset;
        DateTime mTimestamp;
        CheckinTreeResult mResult;
        /// <summary>
        /// Keyed by new directory revision, with a value of null until WalkTree stores the
        /// directory's full child list.
        /// </summary>
        Dictionary<RevisionInfo, List<ChildItem>> mPendingDirRevsToHash;
        /// <summary>
        /// Keyed by item id, so the delete or move-source side and the move-destination side of one
        /// item update the same entry.
        /// </summary>
        Dictionary<long, MoveRealizationInfo> mMoveRealizations;

        /// <summary>
        /// Created once per instance and not reset by ProcessChanges, unlike the other walk state.
        /// </summary>
        CheckinIdsMapper mIdsMapper = new CheckinIdsMapper();

        IRepositoryIdProvider mRepositoryIdProvider;

        ITreeProvider mTreeProvider;
        TreeNodeFinder mServerNodeFinder;
        CheckinModifiedContentChecker mChangedContentChecker;

        static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }
}

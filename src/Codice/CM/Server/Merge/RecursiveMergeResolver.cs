/*
 * Builds a merge base for merges that have more than one common ancestor by merging those
 * ancestors pairwise into virtual ancestor trees, then hands the final tree to the base
 * MergeResolver. RecursiveMerge folds the ancestor list left to right. For each pair it finds that
 * pair's own common ancestors, recurses on them to get an intermediate base, and registers a new
 * virtual changeset through CalculateConnections. It then merges the two trees in
 * MergeIntermediateTrees. The current base is shared state in mVirtualAncestorTree and
 * mNodeFinder, which GetTreeForRevision reads for non-positive revision ids. File conflicts met
 * while building the base are kept in mIntermediateFileConflicts and later attached to the final
 * merge's file conflicts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    public class RecursiveMergeResolver: MergeResolver
    {
        #region Public Methods

        /// <summary>
        /// calcConn is used to compute common ancestors, to register virtual ancestor changesets
        /// and to add their merge links.
        /// </summary>
        public RecursiveMergeResolver(Common.MergeSource mergeSource, CalculateConnections calcConn,
            MergeResolver.ITreeProvider treeProvider, ITreeRevisionProvider treeRevProvider):
            base(mergeSource, treeProvider, treeRevProvider)
        {
            mCalcConn = calcConn;
        }

        #endregion

        #region MergeResolver Overrides

        public override TreeNode GetTreeForRevision(RepId repId, long revId, long itemId)
        {
            // A non-positive revision id is looked up in the current virtual ancestor tree by item
            // id instead of being loaded through the base resolver.
            if (revId > 0)
                return base.GetTreeForRevision(repId, revId, itemId);

            string path;
            return GetVirtualTreeForItem(itemId, out path);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Pairs a built or loaded ancestor tree with the changeset id it stands for, which is a
        /// virtual changeset id when it came from a merge of several ancestors.
        /// </summary>
        private class Ancestor
        {
            public TreeNode Tree;
            public long ChangesetId;

            public Ancestor(TreeNode tree, long changesetId)
            {
                Tree = tree;
                ChangesetId = changesetId;
            }
        }

        /// <summary>
        /// Recomputes the common ancestors of the current merge source, rebuilds the virtual
        /// ancestor from them and then returns the node for itemId from that tree.
        /// </summary>
        public TreeNode CalculateVirtualTreeForItem(long itemId, out string path)
        {
            List<long> commonAncestors =
                mCalcConn.CalculateCommonAncestors(mMergeSource);
            Dictionary<long, TreeNode> indexedTrees = GetMergeTrees(commonAncestors == null ? null : commonAncestors.ToArray());

            BuildVirtualAncestorTree(commonAncestors, new List<VirtualAncestor>(), indexedTrees);

            return GetVirtualTreeForItem(itemId, out path);
        }

        /// <summary>
        /// Builds a virtual ancestor from the given changesets only, without setting it as the
        /// current ancestor, and throws NO_COMMON_ANCESTOR when the merged result has no tree.
        /// </summary>
        public TreeNode CalculateVirtualAncestorTree(long[] ancestorCsetIds)
        {
            Dictionary<long, TreeNode> indexedTrees = GetMergeTrees(ancestorCsetIds);

            Ancestor ancestor = RecursiveMerge(ancestorCsetIds, new List<VirtualAncestor>(), indexedTrees);
            if (ancestor.Tree != null)
                return ancestor.Tree;

            throw new CmException("NO_COMMON_ANCESTOR", mMergeSource.srcCsetId, mMergeSource.dstCsetId, mMergeSource.repInfo.ToString());
        }

        /// <summary>
        /// After the base adjustment, links each final file conflict to the intermediate conflict
        /// recorded for the same item while the virtual ancestor was built.
        /// </summary>
        protected override void AdjustResult(MergeTreeResult result, IList<DiffChanged> addsToApply, IList<DiffMoved> movesToApply,
            PathInConflictWarnings srcPathInConflictWarnings, PathInConflictWarnings dstPathInConflictWarnings,
            TreeNode srcTree, TreeNode dstTree)
        {
            base.AdjustResult(result, addsToApply, movesToApply, srcPathInConflictWarnings, dstPathInConflictWarnings, srcTree, dstTree);
            ProcessFileConflicts(result);
        }

        /// <summary>
        /// Starts a fresh VirtualAncestors list on the merge result so it describes only this
        /// build, then returns the tree that BuildVirtualAncestorTree stored as current.
        /// </summary>
        protected override TreeNode GetAncestorTree(
            long[] ancestorCsetIds, MergeResult mergeResult, Dictionary<long, TreeNode> indexedTrees)
        {
            mergeResult.VirtualAncestors = new List<VirtualAncestor>();
            BuildVirtualAncestorTree(ancestorCsetIds, mergeResult.VirtualAncestors, indexedTrees);
            return mVirtualAncestorTree;
        }

        private void SetCurrentVirtualAncestor(RecursiveMergeResolver.Ancestor virtualAncestor, long srcCsetId, long dstCsetId)
        {
            if (virtualAncestor == null)
                throw new CmException("NO_COMMON_ANCESTOR", srcCsetId, dstCsetId, mMergeSource.repInfo.ToString());

            SetCurrentVirtualAncestorTree(virtualAncestor.Tree, srcCsetId, dstCsetId);
        }

        /// <summary>
        /// Both the tree and a new TreeNodeFinder over it are replaced together, so path lookups in
        /// GetVirtualTreeForItem always match the current tree.
        /// </summary>
        protected void SetCurrentVirtualAncestorTree(TreeNode virtualAncestor, long srcCsetId, long dstCsetId)
        {
            if (virtualAncestor == null)
                throw new CmException("NO_COMMON_ANCESTOR", srcCsetId, dstCsetId, mMergeSource.repInfo.ToString());

            mVirtualAncestorTree = virtualAncestor;
            mNodeFinder = new TreeNodeFinder(mVirtualAncestorTree);
        }

        /// <summary>
        /// RecursiveMerge changes the current ancestor for every intermediate pair, so the final
        /// result has to be set as current afterwards; a null result from an empty list ends here
        /// with NO_COMMON_ANCESTOR.
        /// </summary>
        private void BuildVirtualAncestorTree(
            IList<long> ancestorCsetIds, List<VirtualAncestor> virtualAncestors, Dictionary<long, TreeNode> indexedTrees)
        {
            Ancestor ancestor = RecursiveMerge(ancestorCsetIds, virtualAncestors, indexedTrees);
            SetCurrentVirtualAncestor(ancestor, mMergeSource.srcCsetId, mMergeSource.dstCsetId);
        }

        /// <summary>
        /// Builds a virtual ancestor connecting the list of ancestors. In cascade, the virtual ancestor will be solved with
        /// a recursive merge strategy
        /// </summary>
        /// <param name="commonAncestors">List of common ancestors</param>
        /// <returns>The reference of the built virtual ancestor tree</returns>
        private RecursiveMergeResolver.Ancestor RecursiveMerge(IList<long> commonAncestors,
            List<VirtualAncestor> virtualAncestors, Dictionary<long, TreeNode> indexedTrees)
        {
            // An empty list yields null, and SetCurrentVirtualAncestor turns that into a
            // NO_COMMON_ANCESTOR error.
            if (commonAncestors.Count == 0)
            {
                return null;
            }

            // A single ancestor is used as it stands, with no virtual changeset and no merge.
            if (commonAncestors.Count == 1)
            {
                return new Ancestor(GetTree(commonAncestors[0], indexedTrees), commonAncestors[0]);
            }

            mLog.DebugFormat(
                "RecursiveMergeStrategy.RecursiveMerge going to calculate merge for {0} ancestors: {1}", 
                commonAncestors.Count,
                GetAncestorsList(commonAncestors));

            // Folds the list left to right: for ancestors A, B and C, A and B give virtual V1,
            // then V1 and C give V2, and V2 with its tree is returned.
            Queue<long> queue = new Queue<long>();
            foreach (long changesetId in commonAncestors)
            {
                queue.Enqueue(changesetId);
            }

            long cset0 = queue.Dequeue();
            TreeNode ancestor = GetTree(cset0, indexedTrees);
            // One list is shared by every pairwise merge at this level, so each round's FindMerge
            // sees the unsolved directory conflicts of the earlier rounds; nested recursive calls
            // get their own list.
            ArrayList unsolvedDirectoryConflicts = new ArrayList();
            while (queue.Count > 0)
            {
                long cset1 = queue.Dequeue();

                TreeNode src = GetTree(cset1, indexedTrees);
                mLog.DebugFormat("RecursiveMergeStrategy.RecursiveMerge - merging {0} and {1}", cset0, cset1);
                // From the second round on, cset0 is the virtual changeset made in the round
                // before, so its ancestors come from the links that AddVirtualAncestorMergeInfo
                // added.
                long[] commonCsets = GetCommonAncestor(cset0, cset1);

                // Trees for the pair's ancestors are fetched in one batch before the recursive
                // call, which looks them up in indexedTrees.
                AddRecursiveCommonAncestorTrees(commonCsets, indexedTrees);
                Ancestor intermediateAncestor = RecursiveMerge(commonCsets, virtualAncestors, indexedTrees);
                // Makes the pair's base current so it can be passed as mVirtualAncestorTree below;
                // a pair with no common ancestor stops the whole build here.
                SetCurrentVirtualAncestor(intermediateAncestor, cset0, cset1);

                VirtualAncestor virtualAncestor = new VirtualAncestor();
                virtualAncestor.SrcChangeset = cset0;
                virtualAncestor.DstChangeset = cset1;
                virtualAncestor.Bases = commonCsets;
                virtualAncestor.UsedAncestor = intermediateAncestor.ChangesetId;
                virtualAncestor.Id = AddVirtualAncestorMergeInfo(cset0, cset1);
                virtualAncestors.Add(virtualAncestor);

                // The intermediate base is the ancestor, the result so far is the source and
                // cset1's tree is the destination.
                ancestor = MergeIntermediateTrees(mVirtualAncestorTree, ancestor, src, unsolvedDirectoryConflicts, virtualAncestor.Id);
                cset0 = virtualAncestor.Id;
            }
            return new Ancestor(ancestor, cset0);
        }

        /// <summary>
        /// Collects the changesets that have no tree in indexedTrees yet and loads them with one
        /// GetTrees call; if all are already indexed, nothing is requested.
        /// </summary>
        private void AddRecursiveCommonAncestorTrees(long[] commonAncestors, Dictionary<long, TreeNode> indexedTrees)
        {
            List<long> downloadTrees = new List<long>();
            foreach (long ancestor in commonAncestors)
            {
                if (!indexedTrees.ContainsKey(ancestor))
                    downloadTrees.Add(ancestor);
            }
            if (downloadTrees.Count == 0)
                return;

            int beginTime = Environment.TickCount;
            // The returned array is read by position, so trees[i] is stored under
            // downloadTrees[i].
            TreeNode[] trees = mTreeProvider.GetTrees(mMergeSource.repInfo.Id, downloadTrees.ToArray());
            for (int i = 0; i < downloadTrees.Count; i++)
            {
                indexedTrees[downloadTrees[i]] = trees[i];
            }
            // The elapsed time is computed and logged only when debug logging is on.
            if (!mLog.IsDebugEnabled())
                return;
            int endTime = Environment.TickCount - beginTime;
            mLog.DebugFormat(
                "Merge get trees for recursive common ancestors {0} at repository {1}: {2} ms",
                JoinCsets(",", downloadTrees), mMergeSource.repInfo.Id, endTime);
        }

        /// <summary>
        /// Creates a virtual changeset for the pair, adds a merge link from ancestor1 to it and
        /// returns its id, which becomes the next cset0 in RecursiveMerge.
        /// </summary>
        private long AddVirtualAncestorMergeInfo(long ancestor0, long ancestor1)
        {
            long result = mCalcConn.AddVirtualAncestorCset(ancestor0, ancestor1);
            MergeLink mergeLink = new MergeLink();
            mergeLink.SrcCsetId = ancestor1;
            mergeLink.DstCsetId = result;
            mCalcConn.AddMergeLink(mergeLink);
            return result;
        }

        /// <summary>
        /// Merges two trees against an intermediate base and returns the resulting tree, marking
        /// new revisions with resultChangeset. Directory conflicts are resolved automatically and
        /// the merge is rerun until none are left. If a rerun gives the same conflicts, the base is
        /// returned instead.
        /// </summary>
        public TreeNode MergeIntermediateTrees(TreeNode ancestor, TreeNode src, TreeNode dst,
            IList unsolvedDirectoryConflicts, long resultChangeset)
        {
            // Checks if a direct merge is possible
            if (src.RevInfo.Id == ancestor.RevInfo.Id)
                return dst;
            if (dst.RevInfo.Id == ancestor.RevInfo.Id)
                return src;
            // When both sides are the same revision there is nothing to merge, so either side is
            // the result.
            if (src.RevInfo.Id == dst.RevInfo.Id)
                return dst;

            // Merges trees
            MergeTree merge = new MergeTree();
            merge.FindMerge(ancestor, src, dst, unsolvedDirectoryConflicts);
            // No differences at all means the destination is already the merged result.
            if (merge.Result.IsEmpty())
                return dst;

            // Both builders take the same base and result changeset, so the two sides are rebuilt
            // against matching references before conflicts are solved on them.
            MergeIntermediateSourceTreeBuilder srcBuilder = new MergeIntermediateSourceTreeBuilder(
                this, mIdGenerator, ancestor, resultChangeset);
            MergeIntermediateDestinationTreeBuilder dstBuilder = new MergeIntermediateDestinationTreeBuilder(
                this, mIdGenerator, ancestor, resultChangeset);

            src = srcBuilder.BuildTreeToChange(src);
            dst = dstBuilder.BuildTreeToChange(dst);

            IList directoryConflicts = GetDirectoryConflicts(merge);

            IList unsolvedConflicts = new ArrayList();

            // Each round solves every conflict on both sides and merges again; the loop ends when
            // a merge has no directory conflicts left.
            while(directoryConflicts.Count > 0)
            {
                foreach (DirectoryConflict conflict in directoryConflicts)
                {
                    srcBuilder.SolveDirectoryConflict(src, conflict);
                    dstBuilder.SolveDirectoryConflict(dst, conflict);
                    // Every automatically solved conflict is kept so it can be reported through
                    // unsolvedDirectoryConflicts once the loop is done.
                    unsolvedConflicts.Add(conflict);
                }

                merge = new MergeTree();
                // The rerun gets the caller's shared list, not the conflicts collected in this
                // loop.
                merge.FindMerge(ancestor, src, dst, unsolvedDirectoryConflicts);

                IList newDirectoryConflicts = GetDirectoryConflicts(merge);

                // A round that leaves the same conflicts with the same differences would repeat
                // forever, so the merge is dropped and the base is returned.
                if (!AreConflictsChanged(directoryConflicts, newDirectoryConflicts))
                {
                    // there shouldn't be conflicts not changed
                    mLog.ErrorFormat("The intermediate tree from base:{0} src:{1} dst:{2} can't be solved",
                        ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset);
                    // give up
                    return ancestor;
                }
                directoryConflicts = newDirectoryConflicts;
            }

            // Copy-merge writable xlink conflicts are left out here because their changes are
            // applied as plain differences.
            AddUnsolvedDirectoryConflicts(unsolvedConflicts, unsolvedDirectoryConflicts);

            // Wrapping must come before the steps below, since they apply, compose and store the
            // conflicts as IntermediateFileConflict.
            UpgradeFileConflictsToIntermediateFileConflicts(
                merge.Result.FileConflicts);

            ApplyOperations(dstBuilder, dst, merge.Result);

            // Links earlier stored conflicts before this round's conflicts replace them, so each
            // one composes with the previous round and not with itself.
            ProcessFileConflicts(merge.Result);

            UpdateInermediateFileConflicts(merge.Result.FileConflicts);

            return dst;
        }

        /// <summary>
        /// Treats as directory conflicts the plain directory conflicts, every read-only xlink
        /// conflict and the writable xlink conflicts that are not copy merges.
        /// </summary>
        private IList GetDirectoryConflicts(MergeTree merge)
        {
            ArrayList directoryConflicts = merge.Result.GetAllDirectoryConflictsWithoutXlinkConflicts();
            directoryConflicts.AddRange(merge.Result.ReadonlyXlinkConflicts);
            foreach (WritableXlinkConflict conflict in merge.Result.WritableXlinkConflicts)
            {
                if (!conflict.IsCopyMerge)
                    directoryConflicts.Add(conflict);
            }
            return directoryConflicts;
        }

        /// <summary>
        /// Reports a change unless both lists have the same count and every new conflict has an
        /// equal old one with unchanged source and destination differences; two empty lists count
        /// as unchanged.
        /// </summary>
        private bool AreConflictsChanged(IList oldDirectoryConflicts, IList newDirectoryConflicts)
        {
            if (oldDirectoryConflicts.Count != newDirectoryConflicts.Count)
                return true;

            bool foundNewConflict = false;
            foreach (DirectoryConflict newConflict in newDirectoryConflicts)
            {
                foundNewConflict = false;
                foreach (DirectoryConflict oldConflict in oldDirectoryConflicts)
                {
                    if (newConflict.Equals(oldConflict))
                    {
                        if (IsConflicChanged(newConflict, oldConflict))
                            return true;

                        foundNewConflict = true;
                        break;
                    }
                }

                if (!foundNewConflict)
                    return true;
            }

            return false;
        }

        private bool IsConflicChanged(DirectoryConflict newConflict, DirectoryConflict oldConflict)
        {
            if (IsDifferenceChanged(newConflict.SrcDiff, oldConflict.SrcDiff))
                return true;

            return IsDifferenceChanged(newConflict.DstDiff, oldConflict.DstDiff);
        }

        /// <summary>
        /// Differences count as changed when their status or path differs, when a move's source
        /// path differs, or when an xlink change targets something else; a null new difference
        /// counts as changed only if the old one is not null.
        /// </summary>
        private bool IsDifferenceChanged(Difference newDiff, Difference oldDiff)
        {
            if (newDiff == null)
                return (oldDiff != null);

            if (newDiff.Status != oldDiff.Status)
                return true;

            if (newDiff.Path != oldDiff.Path)
                return true;

            if (newDiff.Status == Difference.DiffNodeStatus.Moved)
            {
                DiffMoved oldMove = oldDiff as DiffMoved;
                DiffMoved newMove = newDiff as DiffMoved;

                if (newMove != null)
                {
                    if (oldMove == null)
                        return true;

                    if (newMove.SrcPath != oldMove.SrcPath)
                        return true;
                }
            }

            if (newDiff is DiffXlinkChanged)
            {
                DiffXlinkChanged oldXlink = oldDiff as DiffXlinkChanged;
                DiffXlinkChanged newXlink = newDiff as DiffXlinkChanged;

                if (newXlink != null)
                {
                    if (oldXlink == null)
                        return true;

                    if (!DiffTree.IsSameXlinkTarget(newXlink.Xlink, oldXlink.Xlink))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the dependency-sorted changes to the destination tree first, then the
        /// intermediate file conflicts.
        /// </summary>
        private void ApplyOperations(MergeIntermediateDestinationTreeBuilder builder,
            TreeNode dstTree, MergeTreeResult resultConflicts)
        {
            DifferenceArray diffsToApply = GetChangesToApply(dstTree, resultConflicts);

            builder.ApplyChanges(dstTree, diffsToApply);
            builder.ApplyIntermediateFileConflicts(dstTree, resultConflicts.FileConflicts);
        }

        /// <summary>
        /// Reuses the current merge source's repository, options, ancestor, pending links and
        /// workspace changes, replacing only the source and destination with the pair.
        /// </summary>
        private long[] GetCommonAncestor(long cset0, long cset1)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = mMergeSource.repInfo;
            mergeSource.mergeOptions = mMergeSource.mergeOptions;
            mergeSource.srcCsetId = cset0;
            mergeSource.dstCsetId = cset1;
            mergeSource.ancestorCsetId = mMergeSource.ancestorCsetId;
            mergeSource.pendingMergeLinks = mMergeSource.pendingMergeLinks;
            mergeSource.wkChanges = mMergeSource.wkChanges;

            return mCalcConn.CalculateCommonAncestors(mergeSource).ToArray();
        }

        /// <summary>
        /// Starts from the dependency-sorted operations and then appends source-side file changes,
        /// file system protection changes and copy-merge xlink changes, in that order.
        /// </summary>
        private DifferenceArray GetChangesToApply(TreeNode resultTree, MergeTreeResult resultConflicts)
        {
            TreeDependenciesChecker checker = new TreeDependenciesChecker(resultTree);
            DifferenceArray diffsToApply = checker.GetSortedOperations(resultConflicts);

            foreach (FileConflict fileConflict in resultConflicts.FilesModifiedOnSource)
            {
                diffsToApply.Add(fileConflict.SrcDiff);
            }

            foreach (Difference diff in resultConflicts.FSProtectionsToApply)
            {
                diffsToApply.Add(diff);
            }

            foreach (WritableXlinkConflict copyMerge in resultConflicts.WritableXlinkConflicts)
            {
                if (copyMerge.IsCopyMerge)
                    diffsToApply.Add(copyMerge.SrcDiff);
            }

            return diffsToApply;
        }

        private void AddUnsolvedDirectoryConflicts(IList directoryConflicts, IList unsolvedDirectoryConflicts)
        {
            foreach (DirectoryConflict conflict in directoryConflicts)
            {
                if (IsCopiedWritableXlinkConflict(conflict))
                    continue;

                unsolvedDirectoryConflicts.Add(conflict);
            }
        }

        private bool IsCopiedWritableXlinkConflict(DirectoryConflict conflict)
        {
            if (!(conflict is WritableXlinkConflict))
                return false;

            return ((WritableXlinkConflict)conflict).IsCopyMerge;
        }

        /// <summary>
        /// Replaces each entry in place with an IntermediateFileConflict that wraps the original
        /// file conflict.
        /// </summary>
        private void UpgradeFileConflictsToIntermediateFileConflicts(MergeConflictArray fileConflicts)
        {
            for (int i = 0; i <= fileConflicts.Count - 1; i++)
            {
                FileConflict otherResultFileConflict = fileConflicts[i] as FileConflict;
                fileConflicts[i] = new IntermediateFileConflict(otherResultFileConflict);
            }
        }

        /// <summary>
        /// For each file conflict, the first stored intermediate conflict on the same source item
        /// id becomes its composed conflict; nothing happens while none are stored.
        /// </summary>
        private void ProcessFileConflicts(MergeTreeResult resultConflicts)
        {
            if (mIntermediateFileConflicts.Count == 0)
                return;
            foreach (FileConflict fileConflict in resultConflicts.FileConflicts)
            {
                foreach (var intermediateFileConflict in mIntermediateFileConflicts)
                {
                    FileConflict conflict = intermediateFileConflict as FileConflict;
                    if (!fileConflict.Src.ItemId.Equals(conflict.Src.ItemId))
                        continue;
                    fileConflict.SetComposedConflict(intermediateFileConflict as FileConflict);
                    break;
                }
            }
        }

        /// <summary>
        /// For ancestors 5 and 9 the text " 5. 9." becomes " 5, 9." and then " 5, 9 ".
        /// </summary>
        private string GetAncestorsList(IList<long> commonAncestors)
        {
            StringBuilder ancestors = new StringBuilder();
            foreach (long ancestor in commonAncestors)
                ancestors.AppendFormat(" {0}.", ancestor);

            string ancestorsList = ancestors.ToString().Replace(". ", ", ");
            return ancestorsList.Replace(".", " ");
        }

        /// <summary>
        /// Throws ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR when no virtual tree is current, when the item
        /// has no path in it, or when the path resolves to no node.
        /// </summary>
        private TreeNode GetVirtualTreeForItem(long itemId, out string path)
        {
            TreeNode virtualTree = null;
            if (mNodeFinder != null)
            {
                path = mNodeFinder.GetItemPath(itemId);
                if (path != null)
                    virtualTree = mNodeFinder.GetNodeForPath(path);
            }

            if (virtualTree == null)
                throw new CmException("ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR", itemId);

            // don't send path to client
            path = null;
            return virtualTree;
        }

        private void UpdateInermediateFileConflicts(MergeConflictArray newIntermediateFileConflicts)
        {
            foreach (IntermediateFileConflict newFileConflict in newIntermediateFileConflicts)
            {
                UpdateIntermediateFileConflict(newFileConflict);
            }
        }

        /// <summary>
        /// Keeps one entry per source item id: a newer conflict replaces the stored one for its
        /// item, and a conflict for a new item is appended.
        /// </summary>
        private void UpdateIntermediateFileConflict(IntermediateFileConflict conflict)
        {
            for (int i = 0; i < mIntermediateFileConflicts.Count; i++)
            {
                FileConflict fileConflict = (FileConflict)mIntermediateFileConflicts[i];
                if (!conflict.Src.ItemId.Equals(fileConflict.Src.ItemId))
                    continue;
                mIntermediateFileConflicts[i] = conflict;
                return;
            }

            mIntermediateFileConflicts.Add(conflict);
        }
        #endregion

        #region Non Public Fields

        /// <summary>
        /// Holds the latest intermediate file conflict per item across every intermediate merge
        /// this resolver runs; nothing in this class clears it.
        /// </summary>
        protected System.Collections.ArrayList mIntermediateFileConflicts = new System.Collections.ArrayList();

        #endregion

        #region Private Fields
        CalculateConnections mCalcConn;

        /// <summary>
        /// The base used by the current intermediate merge, and after BuildVirtualAncestorTree the
        /// final virtual ancestor, paired with a finder over that same tree.
        /// </summary>
        TreeNode mVirtualAncestorTree;
        TreeNodeFinder mNodeFinder;
        #endregion
    }
}

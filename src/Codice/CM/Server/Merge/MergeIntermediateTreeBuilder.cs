/*
 * Builds the intermediate merge result tree by undoing, one directory conflict at a time, the
 * change one side made to that tree. It serves as the node creator for its own TreeOperations, so
 * every node TreeOperations builds passes through InstanceNode. SolveDirectoryConflict chooses the
 * undo step by conflict kind, and subclasses decide which difference to undo and how writable
 * xlink changes are reverted. The path resolver, node finder and loaded-twice filter are created
 * lazily from the first tree passed in and then shared. After each tree edit the finder is updated
 * or invalidated so that later path lookups match the tree.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge;

internal abstract class MergeIntermediateTreeBuilder : TreeOperations.INodeCreator
{
	protected IIdGenerator mIdGenerator;

	protected TreeOperations mTreeOperations;

	protected MergePathResolver mPathResolver;

	/// <summary>
	/// Item index over the result tree, built once from the first tree seen and shared by the path
	/// resolver and the loaded-twice filter; each undo step below keeps it in step with the tree
	/// edits.
	/// </summary>
	protected TreeNodeFinder mTreeNodeFinder;

	/// <summary>
	/// Changeset stamped on every directory revision that InstanceNode copies.
	/// </summary>
	protected long mResultChangeset;

	private IMergeTreeRevisionProvider mTreeProvider;

	private MissingNodeRestorer mMissingNodeRestorer;

	private LoadedTwiceFilter mLoadedTwiceFilter;

	protected abstract void UndoWritableXlinkChange(TreeNode tree, WritableXlinkConflict writableXlinkConflict);

	protected abstract Difference GetDifferenceToUndo(DirectoryConflict dirConflict);

	internal MergeIntermediateTreeBuilder(IMergeTreeRevisionProvider treeProvider, IIdGenerator idGenerator, TreeNode ancestorTree, long resultChangeset)
	{
		mIdGenerator = idGenerator;
		mTreeProvider = treeProvider;
		mTreeOperations = new TreeOperations(this);
		mResultChangeset = resultChangeset;
		// Ancestor tree used to restore parent directories that are missing from the result when a
		// move is undone.
		mMissingNodeRestorer = new MissingNodeRestorer(ancestorTree, null);
	}

	/// <summary>
	/// Called by TreeOperations for each node it rebuilds: copies name, revision, file-system
	/// protection and any xlink into a TreeChangedNode with Normal status.
	/// </summary>
	public TreeNode InstanceNode(TreeNode node)
	{
		RevisionInfo revisionInfo = null;
		if (node.RevInfo != null)
		{
			revisionInfo = RevisionInfoCloner.CloneRevision(node.RevInfo);
			if (node.IsDirectory())
			{
				// A directory copy becomes a new revision whose parent is the revision it was
				// copied from. For example, id 40 gives parent 40, a fresh id and the result
				// changeset, while a non-positive id keeps its existing parent id.
				revisionInfo.ParentId = ((revisionInfo.Id > 0) ? revisionInfo.Id : revisionInfo.ParentId);
				revisionInfo.Id = mIdGenerator.GetNextId();
				revisionInfo.Changeset = mResultChangeset;
			}
		}
		TreeChangedNode treeChangedNode = new TreeChangedNode(node.Name, revisionInfo, TreeNodeStatus.Normal);
		treeChangedNode.ItemFSProtection = node.ItemFSProtection;
		// The xlink is carried over from xlink and changed nodes only; any other node kind gets
		// none.
		if (node is XlinkTreeNode)
		{
			treeChangedNode.Xlink = ((XlinkTreeNode)node).Xlink;
			return treeChangedNode;
		}
		if (node is TreeChangedNode)
		{
			treeChangedNode.Xlink = ((TreeChangedNode)node).Xlink;
			return treeChangedNode;
		}
		return treeChangedNode;
	}

	internal TreeNode BuildTreeToChange(TreeNode node)
	{
		return mTreeOperations.BuildChangedNode(node);
	}

	internal void SolveDirectoryConflict(TreeNode tree, DirectoryConflict dirConflict)
	{
		if (dirConflict == null)
		{
			return;
		}
		// Must run before the branches below, since each undo reads mPathResolver; on first use it
		// also creates the node finder from this tree.
		InitializePathResolver(tree);
		if (dirConflict is WritableXlinkConflict)
		{
			UndoWritableXlinkChange(tree, dirConflict as WritableXlinkConflict);
			return;
		}
		if (dirConflict is ReadonlyXlinkConflict)
		{
			UndoXlinkChange(tree, GetDifferenceToUndo(dirConflict) as DiffXlinkChanged);
			return;
		}
		// Two items claim one path here, so instead of undoing the change, the offending item is
		// parked on a virtual path.
		if (IsPathCollisionConflict(dirConflict))
		{
			ConvertToVirtualPath(tree, GetDifferenceToUndo(dirConflict));
			return;
		}
		UndoOperation(tree, GetDifferenceToUndo(dirConflict));
	}

	protected void InitializePathResolver(TreeNode tree)
	{
		if (mPathResolver == null)
		{
			InitializeTreeNodeFinder(tree);
			mPathResolver = new MergePathResolver(mTreeNodeFinder);
		}
	}

	protected void UndoXlinkChange(TreeNode tree, DiffXlinkChanged diff)
	{
		// Only a changed xlink is reverted, and only while the item is still really at that path;
		// the base xlink goes back, with the base protection if the protection also changed.
		if (diff != null && diff.Status == Difference.DiffNodeStatus.Changed)
		{
			string differencePathToUndo = mPathResolver.GetDifferencePathToUndo(diff);
			if (mTreeOperations.IsRealItemNode(differencePathToUndo, diff.ItemId, tree))
			{
				mTreeOperations.ReplaceNode(differencePathToUndo, diff.BaseXlink, diff.IsItemFSProtectionChanged ? diff.BaseItemFSProtection : diff.ItemFSProtection, tree);
			}
		}
	}

	private bool IsPathCollisionConflict(DirectoryConflict dirConflict)
	{
		return dirConflict is RenameResolutionConflict;
	}

	private void ConvertToVirtualPath(TreeNode tree, Difference diff)
	{
		if (IsValidPathCollisionDifference(tree, diff))
		{
			string differencePath = mPathResolver.GetDifferencePathToUndo(diff);
			string virtualPath = MergeVirtualPath.GetVirtualPath(differencePath, diff.ItemId);
			mTreeOperations.MoveNode(differencePath, virtualPath, diff.ItemId, tree);
			// The same parent is passed twice because moving to the virtual path keeps the item
			// inside its directory.
			mTreeNodeFinder.MoveItem(diff.ItemId, diff.ParentItemId, diff.ParentItemId);
		}
	}

	private bool IsValidPathCollisionDifference(TreeNode tree, Difference diff)
	{
		if (diff == null)
		{
			return false;
		}
		// Changed or deleted items have nothing to park, and an item that is absent or already on
		// its virtual path is skipped.
		if (diff.Status == Difference.DiffNodeStatus.Changed || diff.Status == Difference.DiffNodeStatus.Deleted)
		{
			return false;
		}
		string differencePathToUndo = mPathResolver.GetDifferencePathToUndo(diff);
		if (!mTreeOperations.IsRealItemNode(differencePathToUndo, diff.ItemId, tree))
		{
			return false;
		}
		if (MergeVirtualPath.IsVirtualPath(differencePathToUndo, diff.ItemId))
		{
			return false;
		}
		if (diff.Status == Difference.DiffNodeStatus.Added)
		{
			return true;
		}
		if (!(diff is DiffMoved diffMoved))
		{
			return true;
		}
		string movedSrcPathToUndo = mPathResolver.GetMovedSrcPathToUndo(diffMoved);
		// A moved item sitting at its own source path does not need parking.
		return !differencePathToUndo.Equals(movedSrcPathToUndo);
	}

	private void UndoOperation(TreeNode tree, Difference diff)
	{
		if (!IsValidItemDifference(tree, diff))
		{
			return;
		}
		// IsValidItemDifference rejects Changed, so only these three statuses reach the switch.
		switch (diff.Status)
		{
		case Difference.DiffNodeStatus.Added:
			UndoAdd(tree, diff);
			break;
		case Difference.DiffNodeStatus.Deleted:
			UndoDelete(tree, diff);
			break;
		case Difference.DiffNodeStatus.Moved:
			{
				DiffMoved diffMoved = diff as DiffMoved;
				UndoMove(tree, diffMoved);
				break;
			}
		}
	}

	private void UndoAdd(TreeNode tree, Difference add)
	{
		mTreeOperations.RemoveNode(mPathResolver.GetDifferencePathToUndo(add), add.ItemId, tree);
		mTreeNodeFinder.RemoveItem(add.ItemId, add.IsDirectory);
	}

	private void UndoDelete(TreeNode resultTree, Difference delete)
	{
		TreeNode treeToRestore = GetTreeToRestore(resultTree, delete);
		string differencePathToUndo = mPathResolver.GetDifferencePathToUndo(delete);
		// Whatever currently occupies the path is moved aside first, so the restored node does not
		// collide with it.
		FreePath(differencePathToUndo, delete.ParentItemId, resultTree);
		mTreeOperations.AddNode(differencePathToUndo, delete.ItemFSProtection, treeToRestore, resultTree);
		// Restoring a directory can bring back many items, so the whole index is dropped; a file
		// adds just one entry.
		if (delete.IsDirectory)
		{
			mTreeNodeFinder.Invalidate();
		}
		else
		{
			mTreeNodeFinder.AddItem(delete.ItemId, delete.ParentItemId);
		}
	}

	private TreeNode GetTreeToRestore(TreeNode resulTree, Difference delete)
	{
		// Deleted xlinks are restored as an unnamed node carrying the xlink, not loaded from a
		// revision.
		if (!(delete is DiffXlinkChanged diffXlinkChanged))
		{
			return GetTreeFromRevision(delete.RevInfo, resulTree);
		}
		TreeNode baseNode = new TreeNode(string.Empty, null, delete.ItemFSProtection);
		return new XlinkTreeNode(baseNode, diffXlinkChanged.Xlink);
	}

	private void UndoMove(TreeNode resultTree, DiffMoved moved)
	{
		string srcPathToUndo = mPathResolver.GetMovedSrcPathToUndo(moved);
		// If the source parent directory is gone, it is restored from the ancestor and the source
		// path is resolved again, because that path depends on the loaded directories. Otherwise
		// any item occupying the source path is moved aside.
		if (!mTreeOperations.IsParentLoaded(srcPathToUndo, resultTree))
		{
			AddMissingNodes(resultTree, moved.SrcParentItemId);
			srcPathToUndo = mPathResolver.GetMovedSrcPathToUndo(moved);
		}
		else
		{
			FreePath(srcPathToUndo, moved.SrcParentItemId, resultTree);
		}
		string differencePathToUndo = mPathResolver.GetMovedDstPathToUndo(moved);
		mTreeOperations.MoveNode(differencePathToUndo, srcPathToUndo, moved.ItemId, resultTree);
		mTreeNodeFinder.MoveItem(moved.ItemId, moved.DstParentItemId, moved.SrcParentItemId);
	}

	private void AddMissingNodes(TreeNode result, long parentItemId)
	{
		InitializeTreeNodeFinder(result);
		MissingNodeRestorer.RestoreResult restoreResult = mMissingNodeRestorer.AddMissingNodesFromAncestor(mTreeOperations, mTreeNodeFinder, result, parentItemId);
		// A null Added list means nothing was restored, so the index needs no update.
		if (restoreResult.Added == null)
		{
			return;
		}
		foreach (DiffChanged item in restoreResult.Added)
		{
			mTreeNodeFinder.AddItem(item.ItemId, item.ParentItemId);
		}
	}

	/// <summary>
	/// An undo only applies while the tree still shows the change: the added item is present, the
	/// deleted item is absent, or the moved item is at its destination and that destination differs
	/// from its source. Changed and any other status give false.
	/// </summary>
	private bool IsValidItemDifference(TreeNode tree, Difference diff)
	{
		if (diff == null)
		{
			return false;
		}
		switch (diff.Status)
		{
		case Difference.DiffNodeStatus.Added:
			return mTreeOperations.IsRealItemNode(mPathResolver.GetDifferencePathToUndo(diff), diff.ItemId, tree);
		case Difference.DiffNodeStatus.Changed:
			return false;
		case Difference.DiffNodeStatus.Deleted:
			return !mTreeOperations.IsRealItemNode(mPathResolver.GetDifferencePathToUndo(diff), diff.ItemId, tree);
		case Difference.DiffNodeStatus.Moved:
		{
			DiffMoved diffMoved = diff as DiffMoved;
			if (diffMoved == null)
			{
				return false;
			}
			string movedDstPathToUndo = mPathResolver.GetMovedDstPathToUndo(diffMoved);
			if (!mTreeOperations.IsRealItemNode(movedDstPathToUndo, diff.ItemId, tree))
			{
				return false;
			}
			string movedSrcPathToUndo = mPathResolver.GetMovedSrcPathToUndo(diffMoved);
			return !movedDstPathToUndo.Equals(movedSrcPathToUndo);
		}
		default:
			return false;
		}
	}

	/// <summary>
	/// When an item occupies the path, it is moved to a virtual path built from its own id within
	/// the same parent, leaving the path free.
	/// </summary>
	private void FreePath(string path, object parentItemId, TreeNode tree)
	{
		if (mTreeOperations.IsPathLoaded(path, tree))
		{
			object itemLoadedOnPath = mTreeOperations.GetItemLoadedOnPath(path, tree);
			string virtualPath = MergeVirtualPath.GetVirtualPath(path, itemLoadedOnPath);
			mTreeOperations.MoveNode(path, virtualPath, itemLoadedOnPath, tree);
			mTreeNodeFinder.MoveItem(itemLoadedOnPath, parentItemId, parentItemId);
		}
	}

	private TreeNode GetTreeFromRevision(RevisionInfo revInfo, TreeNode resultTree)
	{
		TreeNode treeForRevision = mTreeProvider.GetTreeForRevision(revInfo.RepId, revInfo.Id, revInfo.ItemId);
		// Only checked-in revisions go through the filter, which drops items the result tree
		// already holds so nothing is loaded twice.
		if (revInfo.CheckedOut)
		{
			return treeForRevision;
		}
		InitializeLoadedTwiceFilter(resultTree);
		return mLoadedTwiceFilter.GetFilteredTree(treeForRevision);
	}

	/// <summary>
	/// Once created, the filter ignores the tree argument of later calls.
	/// </summary>
	private void InitializeLoadedTwiceFilter(TreeNode tree)
	{
		if (mLoadedTwiceFilter == null)
		{
			InitializeTreeNodeFinder(tree);
			mLoadedTwiceFilter = new LoadedTwiceFilter(mTreeNodeFinder, this);
		}
	}

	/// <summary>
	/// Only the first tree passed to any initializer is indexed; later calls reuse that finder.
	/// </summary>
	private void InitializeTreeNodeFinder(TreeNode tree)
	{
		if (mTreeNodeFinder == null)
		{
			mTreeNodeFinder = new TreeNodeFinder(tree);
		}
	}
}

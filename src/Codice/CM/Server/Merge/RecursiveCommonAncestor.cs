/*
 * Finds the nearest common ancestors of two changesets by walking their history graph from both
 * ends at once, always expanding the pending node with the greatest depth criterion. Each node
 * carries flags for the side it was reached from, and a node reached from both sides becomes
 * Common. The parents of a Common node are marked Stale so that older shared history is not
 * reported. After the walk, the Common nodes are collected, and any candidate that is itself an
 * ancestor of another candidate is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Merge;

public class RecursiveCommonAncestor<T> : ICommonAncestor<T>
{
	/// <summary>
	/// Common equals Destination|Source (1|2 = 3); Stale is a separate bit that keeps a node from
	/// being expanded or reported.
	/// </summary>
	[Flags]
	private enum NodePath : byte
	{
		Destination = 1,
		Source = 2,
		Common = 3,
		Stale = 4
	}

	private class GraphNode<U>
	{
		private U mChangesetId;

		private ulong mDepth;

		private NodePath mPaths;

		public U ChangesetId => mChangesetId;

		public ulong Depth => mDepth;

		public NodePath Paths
		{
			get
			{
				return mPaths;
			}
			set
			{
				mPaths = value;
			}
		}

		public GraphNode(U csetId, ulong depth, NodePath paths)
		{
			mChangesetId = csetId;
			mDepth = depth;
			mPaths = paths;
		}
	}

	protected ICommonAncestorProvider<T> mProvider;

	public RecursiveCommonAncestor(ICommonAncestorProvider<T> provider)
	{
		mProvider = provider;
	}

	public T GetCommonAncestor(T src, T dst)
	{
		List<T> commonAncestors = GetCommonAncestors(src, dst);
		if (commonAncestors == null || commonAncestors.Count == 0)
		{
			return mProvider.GetNullId();
		}
		// With several nearest ancestors, the first in the list is returned; the list follows the
		// enumeration order of the visited dictionary.
		return commonAncestors[0];
	}

	public List<T> GetCommonAncestors(T src, T dst)
	{
		if (!mProvider.ExistsCset(src) || !mProvider.ExistsCset(dst))
		{
			return new List<T>();
		}
		Dictionary<T, GraphNode<T>> visited = new Dictionary<T, GraphNode<T>>();
		Dictionary<T, GraphNode<T>> pendings = new Dictionary<T, GraphNode<T>>();
		pendings.Add(src, new GraphNode<T>(src, mProvider.GetDepthCriterion(src), NodePath.Source));
		pendings.Add(dst, new GraphNode<T>(dst, mProvider.GetDepthCriterion(dst), NodePath.Destination));
		ulong depth = 0uL;
		// Each pass moves the deepest non-stale pending node to visited after queuing its parents;
		// a visited node can return to pending if it later gains flags.
		while (HasOpenPaths(pendings, depth))
		{
			// Never null here, because HasOpenPaths only succeeds while a non-stale node is
			// pending.
			GraphNode<T> deepest = GetDeepest(pendings);
			depth = deepest.Depth;
			AddParents(deepest, pendings, visited);
			pendings.Remove(deepest.ChangesetId);
			visited[deepest.ChangesetId] = deepest;
		}
		List<T> commonAncestors = GetCommonAncestors(visited);
		FilterUnneededAncestors(commonAncestors);
		return commonAncestors;
	}

	public T GetParent(T srcCsetId)
	{
		if (!mProvider.ExistsCset(srcCsetId))
		{
			return mProvider.GetNullId();
		}
		return mProvider.GetParentId(srcCsetId);
	}

	private GraphNode<T> GetDeepest(Dictionary<T, GraphNode<T>> pendings)
	{
		GraphNode<T> graphNode = null;
		foreach (GraphNode<T> value in pendings.Values)
		{
			if ((value.Paths & NodePath.Stale) != NodePath.Stale)
			{
				if (graphNode == null)
				{
					graphNode = value;
				}
				else if (value.Depth > graphNode.Depth)
				{
					graphNode = value;
				}
			}
		}
		return graphNode;
	}

	/// <summary>
	/// The walk continues while some non-stale node is at least as deep as the last one expanded,
	/// or while non-stale nodes from both sides remain and may still meet. Pending nodes that are
	/// only stale end the walk.
	/// </summary>
	private bool HasOpenPaths(Dictionary<T, GraphNode<T>> pendings, ulong depth)
	{
		if (pendings.Count == 0)
		{
			return false;
		}
		bool bHasSource = false;
		bool bHasDestination = false;
		foreach (GraphNode<T> value in pendings.Values)
		{
			if ((value.Paths & NodePath.Stale) != NodePath.Stale)
			{
				if (value.Depth >= depth)
				{
					return true;
				}
				bHasSource = bHasSource || (value.Paths & NodePath.Source) == NodePath.Source;
				bHasDestination = bHasDestination || (value.Paths & NodePath.Destination) == NodePath.Destination;
				if (bHasSource && bHasDestination)
				{
					return true;
				}
			}
		}
		return false;
	}

	private void AddParents(GraphNode<T> node, Dictionary<T, GraphNode<T>> pendings, Dictionary<T, GraphNode<T>> visited)
	{
		// A Common node passes Stale to its parents instead of its own flags. For example, if src
		// and dst share parent A, A collects 2 and then 1 to reach 3, and A's parent gets 4.
		NodePath nodePath = ((node.Paths != NodePath.Common) ? node.Paths : NodePath.Stale);
		T parentId = mProvider.GetParentId(node.ChangesetId);
		AddAncestor(parentId, nodePath, pendings, visited);
		IList list = mProvider.FindMergeLinksToChangeset(node.ChangesetId);
		if (list == null)
		{
			return;
		}
		foreach (MergeLink item in list)
		{
			T linkSource = mProvider.GetLinkSource(item);
			// A merge link from the first parent is skipped so that parent is not queued twice.
			if (!parentId.Equals(linkSource))
			{
				AddAncestor(linkSource, nodePath, pendings, visited);
			}
		}
	}

	private void AddAncestor(T csetId, NodePath paths, Dictionary<T, GraphNode<T>> pendings, Dictionary<T, GraphNode<T>> visited)
	{
		if (!mProvider.ExistsCset(csetId))
		{
			return;
		}
		if (pendings.ContainsKey(csetId))
		{
			// A node already pending just merges the new flags.
			pendings[csetId].Paths |= paths;
			return;
		}
		GraphNode<T> value;
		if (visited.ContainsKey(csetId))
		{
			value = visited[csetId];
			// A visited node is queued again only if the new flags add a bit. A visited Common
			// node that receives Stale becomes 7, stays pending because GetDeepest skips it, and
			// stops counting as Common.
			if (!NeedToBeProcessedAgain(value.Paths, paths))
			{
				return;
			}
			value.Paths |= paths;
		}
		else
		{
			value = new GraphNode<T>(csetId, mProvider.GetDepthCriterion(csetId), paths);
		}
		pendings[value.ChangesetId] = value;
	}

	private bool NeedToBeProcessedAgain(NodePath oldPath, NodePath newPath)
	{
		if ((oldPath & NodePath.Stale) == NodePath.Stale)
		{
			return false;
		}
		return (oldPath & newPath) != newPath;
	}

	private List<T> GetCommonAncestors(Dictionary<T, GraphNode<T>> visited)
	{
		if (visited.Count == 0)
		{
			return new List<T>();
		}
		List<T> list = new List<T>();
		foreach (GraphNode<T> value in visited.Values)
		{
			// Exact equality, so a Common node that later received Stale (7) is not reported.
			if (value.Paths == NodePath.Common)
			{
				list.Add(value.ChangesetId);
			}
		}
		return list;
	}

	private void FilterUnneededAncestors(List<T> ancestors)
	{
		if (ancestors == null || ancestors.Count <= 1)
		{
			return;
		}
		// Each pair of candidates gets its own common-ancestor search. If either candidate appears
		// in that result, it is an ancestor of the other and is replaced by the null id. Nulled
		// entries are skipped for later pairs and removed at the end, keeping the order of the
		// rest.
		for (int i = 0; i < ancestors.Count - 1; i++)
		{
			T src = ancestors[i];
			if (mProvider.IsNullId(src))
			{
				continue;
			}
			for (int j = i + 1; j < ancestors.Count; j++)
			{
				if (!mProvider.IsNullId(ancestors[j]))
				{
					List<T> commonAncestors = GetCommonAncestors(src, ancestors[j]);
					if (commonAncestors != null && commonAncestors.Count != 0)
					{
						for (int k = 0; k < commonAncestors.Count; k++)
						{
							if (mProvider.IsSameId(ancestors[i], commonAncestors[k]))
							{
								ancestors[i] = mProvider.GetNullId();
							}
							if (mProvider.IsSameId(ancestors[j], commonAncestors[k]))
							{
								ancestors[j] = mProvider.GetNullId();
							}
						}
					}
				}
			}
		}
		RemoveNullAncestors(ancestors);
	}

	private void RemoveNullAncestors(List<T> ancestors)
	{
		if (ancestors == null)
		{
			return;
		}
		// Iterates backwards so that RemoveAt does not shift indexes still to be checked.
		for (int i = ancestors.Count - 1; i >= 0; i--)
		{
			if (mProvider.IsNullId(ancestors[i]))
			{
				ancestors.RemoveAt(i);
			}
		}
	}
}

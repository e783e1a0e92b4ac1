/*
 * Fetches whole changeset trees from the server through the item handler and caches them by
 * changeset in mTreeCache. SaveTree also links directory subtrees across cached trees through
 * mSubtreeCache, keyed by revision id, so a directory revision already seen takes the children of
 * its first copy instead of keeping its own. Once 2000 trees are cached, both caches are emptied
 * before the next tree is stored.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Import
{
    public class TreeLoader : ITreeLoader
    {
        internal TreeLoader(RepositoryInfo repInfo)
        {
            mRepInfo = repInfo;
            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

            mSubtreeCache = new Dictionary<long, TreeNode>();
            mTreeCache = new Dictionary<long, TreeNode>();
        }

        /// <summary>
        /// Checks the cache first, then the server. A loaded tree is saved, and any failure,
        /// whether from the server or from SaveTree, is logged and turned into a null result.
        /// </summary>
        public TreeNode LoadTree(long csId)
        {
            TreeNode tree = GetTree(csId);

            if (tree != null)
                return tree;

            try
            {
                var loadedTree = LoadTreeFromServer(csId);
                SaveTree(loadedTree);
                return loadedTree;
            }
            catch (Exception)
            {
              mLog.ErrorFormat("Error retrieving tree for cs:{0}", csId);
              return null;
            }
        }

        /// <summary>
        /// Unlike LoadTree, a tree loaded from the server is not cached here, and exceptions from
        /// LoadTreeFromServer reach the caller.
        /// </summary>
        internal TreeNode GetWorkingTree(long csId)
        {
            TreeNode tree = GetTree(csId);

            if (tree == null)
                tree = LoadTreeFromServer(csId);

            return tree;
        }

        internal void SaveTree(TreeNode tree)
        {
            if (mTreeCache.Count >= MAX_QUEUED_TREES)
            {
                mTreeCache.Clear();
                mSubtreeCache.Clear();
            }

            SetLoadedNodeReferences(tree);
            // Stored under the changeset in the root's RevInfo, which is also the key GetTree
            // looks up.
            mTreeCache[tree.RevInfo.Changeset] = tree;
        }

        TreeNode GetTree(long csId)
        {
            TreeNode ret = null;
            mTreeCache.TryGetValue(csId, out ret);
            return ret;
        }

        TreeNode LoadTreeFromServer(long csId)
        {
            int iLoadTreeStartTime = Environment.TickCount;

          try
          {
            SerializedTreeNode result = mItemHandler.GetChangesetTree(
                mRepInfo.Id, csId, "/", TreeOptions.Recursive);
            return result.Data;
          }
          catch (Exception ex)
          {
            mLog.ErrorFormat("Error retrieving tree for cs:{0}. {1}", csId, ex.Message);
            throw;
          }
          finally
          {
            // Runs on success and failure alike, logging the elapsed milliseconds from the
            // difference of two Environment.TickCount readings.
            int iLoadTreeElapsed = Environment.TickCount - iLoadTreeStartTime;
            mLog.DebugFormat("Retrieved cset:{0} in {1}ms", csId, iLoadTreeElapsed);
          }
        }

        void SetLoadedNodeReferences(TreeNode tree)
        {
            if (!tree.HasChildren)
                return;

            TreeNode cachedNode = null;
            if (mSubtreeCache.TryGetValue(tree.RevInfo.Id, out cachedNode))
            {
                // A directory revision seen before takes the cached node's children without
                // cloning the list. Recursion stops there, since those children were already
                // walked when the revision was first cached.
                TreeFastImportNode.SetChildren(tree, cachedNode, /*bCloneList*/false);
                return;
            }

            mSubtreeCache[tree.RevInfo.Id] = tree;
            foreach (TreeNode child in tree.Children)
            {
                // Only directories are recursed into and keyed; files are left as loaded.
                if (child.IsDirectory())
                    SetLoadedNodeReferences(child);
            }
        }

        const int MAX_QUEUED_TREES = 2000;

        RepositoryInfo mRepInfo;
        IItemHandler mItemHandler;
        Dictionary<long, TreeNode> mTreeCache;
        Dictionary<long, TreeNode> mSubtreeCache;

        static readonly ILog mLog = LogManager.GetLogger("import");
    }
}

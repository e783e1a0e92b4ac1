/*
 * Fetches the recursive changeset tree for a Plastic revision id from the server's item handler
 * and caches every node of that tree by revision id. A later request for any revision contained in
 * an earlier tree is answered from the cache without another server call. A missing response or
 * empty data returns null and is not cached, so the same id is requested again next time.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal class PlasticRevisionTreeRetriever : IRevisionTreeRetriever
    {
        public TreeNode GetTreeNode(long revId)
        {
            if (mCache.ContainsKey(revId))
                return mCache[revId];

            SerializedTreeNode dataSerialized = mItemHandler.GetChangesetTreeForRevision(
                mRepInfo.Id, revId, TreeOptions.Recursive);

            if (dataSerialized == null || dataSerialized.Data == null)
                return null;

            CacheTreeNode(dataSerialized.Data);
            return dataSerialized.Data;
        }

        void CacheTreeNode(TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            // The first node cached for an id is kept, and descent stops there, so an
            // already-cached subtree is not walked again.
            if (mCache.ContainsKey(node.RevInfo.Id))
                return;
            mCache.Add(node.RevInfo.Id, node);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                CacheTreeNode(child);
            }
        }

        internal PlasticRevisionTreeRetriever(RepositoryInfo repInfo)
        {
            mRepInfo = repInfo;
            // The item handler is obtained once per instance, for the repository's server.
            mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);
        }

        IItemHandler mItemHandler;

        RepositoryInfo mRepInfo;
        Dictionary<long, TreeNode> mCache = new Dictionary<long, TreeNode>();
    }
}

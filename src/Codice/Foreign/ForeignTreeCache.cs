/*
 * Keeps directory nodes that have children, keyed by tree SHA, so ForeignNodeAdapter can reuse
 * already converted subtrees. CacheTree walks the descendants of the given root recursively; the
 * root itself is not stored. mCount adds up the child counts of stored nodes as a size estimate.
 * When a CacheTree call finds it over MAX_SIZE, the whole cache is dropped before the new tree is
 * added.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class ForeignTreeCache
    {
        internal ForeignTreeCache()
        {
            mCount = 0;
            mCache = new Dictionary<string, TreeForeignNode>();
        }

        /// <summary>
        /// Returns null when the SHA was never cached or was cleared.
        /// </summary>
        internal TreeForeignNode Get(string sha)
        {
            TreeForeignNode node;
            if (!mCache.TryGetValue(sha, out node))
                return null;

            return node;
        }

        const int MAX_SIZE = 100000;
        internal void CacheTree(TreeForeignNode foreignNode)
        {
            // The size is checked before adding, so one call can push mCount well past MAX_SIZE
            // until the next CacheTree call.
            if (mCount > MAX_SIZE)
                Clear();

            if (foreignNode.ChildrenCount == 0)
                return;

            CacheSubTree(foreignNode);
        }

        internal void CacheSubTree(TreeForeignNode foreignNode)
        {
            foreach(TreeForeignNode child in foreignNode.Children)
            {
                // A directory already cached under its SHA is skipped along with its subtree,
                // since an identical SHA means identical content.
                if (child.IsDirectory
                    && child.ChildrenCount != 0
                    && !mCache.ContainsKey(child.Revision))
                {
                    mCache.Add(child.Revision, child);
                    mCount += child.ChildrenCount;
                    CacheSubTree(child);
                }
            }
        }

        void Clear()
        {
            mCount = 0;
            mCache.Clear();
        }

        Dictionary<string, TreeForeignNode> mCache;
        int mCount;
    }
}

/*
 * Converts a libgit2 tree into a TreeForeignNode hierarchy, using explicit stacks instead of
 * recursion. Each directory entry is first looked up in a cache of subtrees keyed by tree SHA. On
 * a hit the cached children are attached and that subtree is not read again, and the finished tree
 * is added to the cache at the end. Entries that cannot be read or built are skipped, since the
 * helpers turn exceptions into null or false. Gitlink entries become TreeForeignXlink nodes.
 * Entries whose target object cannot be loaded are marked as references.
 */
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.LogWrapper;

namespace Codice.Foreign
{
    using Tree = LibGit2Sharp.Tree;

    internal class ForeignNodeAdapter
    {
        internal ForeignNodeAdapter()
        {
            mCache = new ForeignTreeCache();
        }

        internal TreeForeignNode Adapt(Tree baseTree)
        {
            // The root node has an empty name, is a directory and is never a reference.
            TreeForeignNode baseTreeNode = new TreeForeignNode(baseTree.Sha,
                string.Empty, TreeForeignNode.Mode.Directory, false);

            // The two stacks are always pushed and popped together, so each popped node matches
            // the tree whose entries become its children.
            Stack<TreeForeignNode> treeNodes= new Stack<TreeForeignNode>();
            Stack<Tree> trees = new Stack<Tree>();

            treeNodes.Push(baseTreeNode);
            trees.Push(baseTree);

            // One TreeEntryInfo is reused for every Next call. Each node is built from it before
            // the next call.
            TreeEntryInfo entry = new TreeEntryInfo();

            while (trees.Count > 0)
            {
                TreeForeignNode upperNode = treeNodes.Pop();
                Tree tree = trees.Pop();

                TreeIterator it = GetTreeIterator(tree);
                if (it == null)
                    continue;

                while (Next(it, entry))
                {
                    if (!IsValidNode(entry))
                        continue;

                    TreeForeignNode node;
                    if (TryFromCache(entry, out node))
                    {
                        upperNode.AddChild(node);
                        continue;
                    }

                    node = BuildForeignNodeFromEntry(entry);
                    if (node == null)
                        continue;

                    upperNode.AddChild(node);


                    // Files and links are attached but never pushed for traversal.
                    if (!node.IsDirectory)
                        continue;

                    Tree entrySubTree = AsTree(entry);
                    // Empty subtrees or subtrees that fail to load are attached without being
                    // traversed.
                    if (entrySubTree == null
                        || entrySubTree.Count == 0)
                        continue;

                    treeNodes.Push(node);
                    trees.Push(entrySubTree);
                }
            }

            // Cached only after the whole tree is built, so later Adapt calls can reuse every
            // subtree of this one.
            mCache.CacheTree(baseTreeNode);
            return baseTreeNode;
        }

        /// <summary>
        /// Keeps trees, blobs and commit entries (gitlinks). Entries of any other object type are
        /// skipped.
        /// </summary>
        internal static bool IsValidNode(TreeEntryInfo entry)
        {
            return entry.Type == GitObjectType.Tree
                || entry.Type == GitObjectType.Blob
                || entry.Type == GitObjectType.Commit;
        }

        private bool TryFromCache(TreeEntryInfo entry, out TreeForeignNode node)
        {
            node = null;

            if (!IsDirectory(entry))
                return false;

            TreeForeignNode cachedNode = mCache.Get(entry.TargetId.Sha);
            if (cachedNode == null)
                return false;

            // A fresh node is built so that the name comes from this entry, since one tree SHA can
            // appear under different names. Only the children come from the cache.
            node = BuildForeignNodeFromEntry(entry);
            node.AddChildren(cachedNode);

            return true;
        }

        private TreeForeignNode BuildForeignNodeFromEntry(TreeEntryInfo entry)
        {


             // Any exception while reading the entry returns null, and the caller skips that
             // entry.
             try
             {
                 string name = GetName(entry);
                 if (name == null)
                     return null;

                 string rev = GetTargetId(entry);
                 TreeForeignNode.Mode type = GetType(entry);

                 if (type == TreeForeignNode.Mode.Link)
                     return new TreeForeignXlink(rev, name, null);

                 // Reached only for non-link types; Link modes return above as an xlink.
                 bool isReference = IsReference(entry, rev);
                 return new TreeForeignNode(rev, name, type, isReference);
             }
             catch
            {
                return null;
            }
        }

        private string GetName(TreeEntryInfo entry)
        {
            return entry.Name;
        }

        private bool IsReference(TreeEntryInfo entry, string sha)
        {
            // Gitlink entries are never reported as references.
            if (entry.Mode == Mode.GitLink)
                return false;

            bool isReference;
            if (mIsReferenceCache.TryGetValue(sha, out isReference))
                return isReference;

            // An entry is a reference when its target object is null or cannot be loaded from the
            // repository.
            isReference = !ExistsTarget(entry);

            AddReference(sha, isReference);

            return isReference;
        }

        private void AddReference(string sha, bool bIsReference)
        {
            // Once the cache holds more than 100000 entries it is emptied completely, not trimmed.
            if (mIsReferenceCache.Count > 100000)
                mIsReferenceCache.Clear();

            mIsReferenceCache.Add(sha, bIsReference);
        }

        /// <summary>
        /// The raw mode is tried before Mode. If neither maps, an error is logged and the Directory
        /// value set by TryGetType's default case is returned.
        /// </summary>
        private TreeForeignNode.Mode GetType(TreeEntryInfo entry)
        {
            TreeForeignNode.Mode fileMode;
            if (TryGetType(entry.RawMode, out fileMode))
                return fileMode;

            if (TryGetType(entry.Mode, out fileMode))
                return fileMode;

            mLog.ErrorFormat("The mode for the object {0} cannot be detected.", entry.TargetId.Sha);
            return fileMode;
        }

        private bool TryGetType(Mode mode, out TreeForeignNode.Mode result)
        {
            switch (mode)
            {
                case Mode.Directory:
                    result = TreeForeignNode.Mode.Directory;
                    return true;
                case Mode.ExecutableFile:
                    result = TreeForeignNode.Mode.ExecutableFile;
                    return true;
                case Mode.NonExecutableFile:
                    result = TreeForeignNode.Mode.NonExecutableFile;
                    return true;
                case Mode.NonExecutableGroupWritableFile:
                    result = TreeForeignNode.Mode.NonExecutableGroupWritableFile;
                    return true;
                case Mode.SymbolicLink:
                    result = TreeForeignNode.Mode.Symlink;
                    return true;
                case Mode.GitLink:
                    result = TreeForeignNode.Mode.Link;
                    return true;
                default:
                    // Directory is only a placeholder here; the false return tells the caller the
                    // mode was not recognised.
                    result = TreeForeignNode.Mode.Directory;
                    return false;
            }
        }

        private string GetTargetId(TreeEntryInfo entry)
        {
            return entry.TargetId.Sha;
        }

        /// <summary>
        /// Reading the iterator can throw; null makes Adapt skip the tree.
        /// </summary>
        private TreeIterator GetTreeIterator(Tree tree)
        {
            try
            {
                return tree.Iterator;
            }
            catch
            {
                return null;
            }
        }

        private bool Next(TreeIterator treeIterator, TreeEntryInfo entry)
        {
            try
            {
                return treeIterator.Next(entry);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A failed load counts as "not present", so IsReference marks the entry as a reference.
        /// </summary>
        private bool ExistsTarget(TreeEntryInfo entry)
        {
            try
            {
                return entry.Target != null;
            }
            catch
            {
                return false;
            }
        }

        private Tree AsTree(TreeEntryInfo entry)
        {
            try
            {
                return entry.Target as Tree;
            }
            catch
            {
                return null;
            }
        }

        private bool IsDirectory(TreeEntryInfo entry)
        {
            return entry.Type == GitObjectType.Tree;
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");

        ForeignTreeCache mCache;
        Dictionary<string, bool> mIsReferenceCache =
            new Dictionary<string, bool>();
    }
}

/*
 * Builds a tree of named nodes from another system; each node has a 40-character revision or none,
 * a mode and a reference flag. Children are added one at a time, looked up by exact name, removed,
 * or sorted with directories compared as if their names ended in "/". TreeForeignBlob adds a disk
 * path and starts without a revision. TreeForeignXlink is a Link-mode node that carries a target
 * URL and a target revision.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class TreeForeignNode
    {
        public string Revision { get { return mRevision; } }
        public string Name { get { return mName; } }
        public Mode Type { get { return mMode; } }
        public bool IsReference { get { return mbIsReference; } }

        public bool IsDirectory { get { return mMode == Mode.Directory; } }
        public bool IsSymlink { get { return mMode == Mode.Symlink; } }
        public bool IsExecutableFile { get { return mMode == Mode.ExecutableFile; } }
        /// <summary>
        /// Covers executable, non-executable and group-writable files; Directory, Symlink and Link
        /// nodes are not files.
        /// </summary>
        public bool IsFile
        {
            get
            {
                return IsExecutableFile ||
                       (mMode == Mode.NonExecutableFile ||
                        mMode == Mode.NonExecutableGroupWritableFile);
            }
        }
        public bool IsLink { get { return mMode == Mode.Link; } }
        /// <summary>
        /// Zero when no child was ever added, since the list is created lazily.
        /// </summary>
        public int ChildrenCount { get { return (mChildren != null) ? mChildren.Count : 0; } }
        /// <summary>
        /// Null rather than empty when there are no children.
        /// </summary>
        public IEnumerable<TreeForeignNode> Children { get { return mChildren; } }

        public TreeForeignNode(string rev, string name, Mode type, bool bIsReference)
        {
            // Null is allowed for nodes without a revision yet; any other value must be exactly 40
            // characters.
            if (rev != null
                && rev.Length != 40)
            {
                throw new Exception("the sha is not valid");
            }

            mName = name;
            mRevision = rev;
            mbIsReference = bIsReference;
            mMode = type;
        }

        public void AddChild(TreeForeignNode child)
        {
            if (mChildren == null)
                mChildren = new List<TreeForeignNode>();

            mChildren.Add(child);
        }

        public TreeForeignNode GetChildByName(string name)
        {
            // Guards the foreach, since Children is null for a childless node.
            if (ChildrenCount == 0)
                return null;

            foreach (TreeForeignNode child in Children)
            {
                // Matching is exact and case-sensitive, and the first child with that name wins
                // when names repeat.
                if (child.Name == name)
                    return child;
            }

            return null;
        }

        internal void AddChildren(TreeForeignNode source)
        {
            // Shares the source's list instead of copying it, so a later AddChild or RemoveChild
            // on either node affects both.
            mChildren = source.mChildren;
        }

        public bool RemoveChild(TreeForeignNode child)
        {
            if (mChildren == null)
                return false;

            // TreeForeignNode does not override Equals, so only the same instance is removed.
            return mChildren.Remove(child);
        }

        public void SortChildren()
        {
            mChildren.Sort(new ForeignNodeComparator());
        }

        internal void UpdateRevision(string rev)
        {
            // Unlike the constructor, this method does not accept null.
            if (rev.Length != 40)
            {
                throw new Exception("the sha is not valid");
            }

            mRevision = rev;
        }

        string mRevision;
        string mName;
        bool mbIsReference;
        Mode mMode;
        List<TreeForeignNode> mChildren;

        public enum Mode
        {
            Directory = 0,

            Symlink = 1,

            ExecutableFile = 2,

            NonExecutableFile = 3,

            NonExecutableGroupWritableFile = 4,

            Link = 5
        };

        /// <summary>
        /// A directory "a" is compared as "a/", which sorts after the file "a.txt" because '/'
        /// follows '.' in ordinal order. Without the slash, "a" would come first.
        /// </summary>
        private class ForeignNodeComparator : IComparer<TreeForeignNode>
        {
            public int Compare(TreeForeignNode x, TreeForeignNode y)
            {
                string first = x.IsDirectory ? x.Name + "/" : x.Name;
                string second = y.IsDirectory ? y.Name + "/" : y.Name;
                return string.Compare(first, second, StringComparison.Ordinal);
            }
        }
    }


    public class TreeForeignBlob : TreeForeignNode
    {
        public string DiskPath { get { return mDiskPath; } }

        public TreeForeignBlob(
            string name,
            Mode type,
            string diskPath)
            :base(null, name, type, false)
        {
            mDiskPath = diskPath;
        }

        string mDiskPath;
    }

    public class TreeForeignXlink : TreeForeignNode
    {
        public string TargetUrl { get { return mTargetUrl; } }
        public TreeForeignXlink(
            string targetRevision,
            string name,
            string targetUrl)
            :base(targetRevision, name, Mode.Link, false)
        {
            mTargetUrl = targetUrl;
        }

        internal void UpdateTargetUrl(string url)
        {
            mTargetUrl = url;
        }

        string mTargetUrl;
    }
}

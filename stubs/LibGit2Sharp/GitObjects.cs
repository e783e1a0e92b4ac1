// Stands in for the LibGit2Sharp fork the Git server code was written against: its object model
// (GitObjectType, Mode, GitObject, Commit, Tree, Blob, TagAnnotation, Signature, TreeEntryInfo,
// TreeIterator). Each object wraps the stock LibGit2Sharp object, which does the reading.
extern alias stock;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibGit2Sharp
{
    public enum GitObjectType
    {
        Commit = 1,
        Tree = 2,
        Blob = 3,
        Tag = 4
    }

    /// <summary>
    /// Git file modes of tree entries.
    /// </summary>
    public enum Mode
    {
        Nonexistent = 0,
        Directory = 0x4000,
        NonExecutableFile = 0x81A4,
        NonExecutableGroupWritableFile = 0x81B4,
        ExecutableFile = 0x81ED,
        SymbolicLink = 0xA000,
        GitLink = 0xE000
    }

    public sealed class Signature
    {
        internal Signature(stock::LibGit2Sharp.Signature signature)
        {
            Name = signature.Name;
            Email = signature.Email;
            When = signature.When;
        }

        public string Name { get; }
        public string Email { get; }
        public DateTimeOffset When { get; }
    }

    public abstract class GitObject
    {
        internal GitObject(ObjectDatabase database, stock::LibGit2Sharp.GitObject obj)
        {
            mDatabase = database;
            mObject = obj;
            Id = new ObjectId(obj.Id);
        }

        public ObjectId Id { get; }

        public string Sha { get { return Id.Sha; } }

        /// <summary>
        /// Wraps a stock object by its kind. The stock object may be lazy: reading its content
        /// throws when it is not in the database.
        /// </summary>
        internal static GitObject Wrap(ObjectDatabase database, stock::LibGit2Sharp.GitObject obj)
        {
            if (obj == null)
                return null;

            if (obj is stock::LibGit2Sharp.Commit)
                return new Commit(database, (stock::LibGit2Sharp.Commit)obj);
            if (obj is stock::LibGit2Sharp.Tree)
                return new Tree(database, (stock::LibGit2Sharp.Tree)obj);
            if (obj is stock::LibGit2Sharp.Blob)
                return new Blob(database, (stock::LibGit2Sharp.Blob)obj);
            if (obj is stock::LibGit2Sharp.TagAnnotation)
                return new TagAnnotation(database, (stock::LibGit2Sharp.TagAnnotation)obj);

            return null;
        }

        protected readonly ObjectDatabase mDatabase;
        protected readonly stock::LibGit2Sharp.GitObject mObject;
    }

    public class Commit : GitObject
    {
        internal Commit(ObjectDatabase database, stock::LibGit2Sharp.Commit commit)
            : base(database, commit)
        {
            mCommit = commit;
        }

        public string Message { get { return mCommit.Message; } }

        public Signature Author { get { return new Signature(mCommit.Author); } }

        public Signature Committer { get { return new Signature(mCommit.Committer); } }

        /// <summary>
        /// Throws when the tree is not in the database.
        /// </summary>
        public Tree Tree
        {
            get
            {
                // The stock lazy commit reads a missing object through a null handle, which
                // crashes the process instead of throwing: the database is asked first.
                stock::LibGit2Sharp.Tree tree = mDatabase.Contains(Id) ? mCommit.Tree : null;
                if (tree == null)
                    throw new InvalidOperationException(
                        string.Format("The commit {0} is not in the database", Sha));

                return new Tree(mDatabase, tree);
            }
        }

        public ObjectId TreeId { get { return new ObjectId(mCommit.Tree.Id); } }

        /// <summary>
        /// The parents, first parent first. A parent missing from the database is still listed;
        /// reading its content throws.
        /// </summary>
        public IEnumerable<Commit> Parents
        {
            get { return mCommit.Parents.Select(p => new Commit(mDatabase, p)).ToList(); }
        }

        public IEnumerable<ObjectId> ParentIds
        {
            get { return mCommit.Parents.Select(p => new ObjectId(p.Id)).ToList(); }
        }

        public int ParentsCount { get { return mCommit.Parents.Count(); } }

        readonly stock::LibGit2Sharp.Commit mCommit;
    }

    public class Tree : GitObject
    {
        internal Tree(ObjectDatabase database, stock::LibGit2Sharp.Tree tree)
            : base(database, tree)
        {
            mTree = tree;
        }

        public int Count { get { return mTree.Count; } }

        public TreeIterator Iterator
        {
            get { return new TreeIterator(mDatabase, mTree.GetEnumerator()); }
        }

        readonly stock::LibGit2Sharp.Tree mTree;
    }

    public class Blob : GitObject
    {
        internal Blob(ObjectDatabase database, stock::LibGit2Sharp.Blob blob)
            : base(database, blob)
        {
            mBlob = blob;
        }

        public Stream ContentStream { get { return mBlob.GetContentStream(); } }

        readonly stock::LibGit2Sharp.Blob mBlob;
    }

    public class TagAnnotation : GitObject
    {
        internal TagAnnotation(ObjectDatabase database, stock::LibGit2Sharp.TagAnnotation tag)
            : base(database, tag)
        {
            mTag = tag;
        }

        public GitObject Target { get { return Wrap(mDatabase, mTag.Target); } }

        public string Message { get { return mTag.Message; } }

        public Signature Tagger { get { return new Signature(mTag.Tagger); } }

        readonly stock::LibGit2Sharp.TagAnnotation mTag;
    }

    /// <summary>
    /// One tree entry, filled in place by TreeIterator.Next so a single instance can be reused.
    /// </summary>
    public class TreeEntryInfo
    {
        public string Name { get; internal set; }
        public ObjectId TargetId { get; internal set; }
        public GitObjectType Type { get; internal set; }
        public Mode Mode { get; internal set; }
        public Mode RawMode { get; internal set; }

        /// <summary>
        /// The target object, or null when it is not in the database (a submodule commit, or an
        /// object the package does not carry).
        /// </summary>
        public GitObject Target
        {
            get { return mDatabase.Lookup(TargetId, Type); }
        }

        internal ObjectDatabase mDatabase;
    }

    public class TreeIterator
    {
        internal TreeIterator(
            ObjectDatabase database, IEnumerator<stock::LibGit2Sharp.TreeEntry> entries)
        {
            mDatabase = database;
            mEntries = entries;
        }

        /// <summary>
        /// Fills the given entry with the next tree entry; false at the end.
        /// </summary>
        public bool Next(TreeEntryInfo entry)
        {
            if (!mEntries.MoveNext())
                return false;

            stock::LibGit2Sharp.TreeEntry current = mEntries.Current;

            entry.mDatabase = mDatabase;
            entry.Name = current.Name;
            entry.TargetId = new ObjectId(current.Target.Id);
            entry.Type = GetType(current.TargetType);
            entry.Mode = (Mode)(int)current.Mode;
            entry.RawMode = entry.Mode;
            return true;
        }

        static GitObjectType GetType(stock::LibGit2Sharp.TreeEntryTargetType type)
        {
            switch (type)
            {
                case stock::LibGit2Sharp.TreeEntryTargetType.Tree:
                    return GitObjectType.Tree;
                case stock::LibGit2Sharp.TreeEntryTargetType.GitLink:
                    return GitObjectType.Commit;
                default:
                    return GitObjectType.Blob;
            }
        }

        readonly ObjectDatabase mDatabase;
        readonly IEnumerator<stock::LibGit2Sharp.TreeEntry> mEntries;
    }
}

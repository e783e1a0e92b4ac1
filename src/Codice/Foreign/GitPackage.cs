/*
 * Wraps a git object database and its remote references to read fetched commits. It is built
 * either from a remote, followed by Initialize and then SetDatabase, or directly from an existing
 * database. ReadPackage walks heads and tags with CommitWalker, keeps the walker's reference
 * mapper for GetReferenceName, and wraps the commits in a CommitList. It also records which heads
 * point at commits in that list. The other members look up objects by SHA or list the remote heads
 * and tags.
 */
using System.Collections.Generic;
using System.Linq;

using LibGit2Sharp;

using Codice.CM.Common;

namespace Codice.Foreign
{
    public partial class GitPackage
    {
        internal GitPackage(
            string serverUri,
            StatusContainer statusContainer,
            string user,
            string password)
        {
            mReferences = new GitReferences(serverUri, user, password);
            mStatusContainer = statusContainer;
        }

        internal void Initialize()
        {
            mReferences.Initialize();
        }

        internal void SetDatabase(ObjectDatabase database)
        {
            mDatabase = database;
        }

        internal LibGit2Sharp.Remote GitRemote
        {
            get { return mReferences.GitRemote; }
        }

        public GitPackage(ObjectDatabase database)
        {
            mDatabase = database;
            mStatusContainer = new StatusContainer();
        }

        internal CommitList ReadPackage()
        {
            // Uses the heads and tags listed by the remote references, so Initialize and
            // SetDatabase are expected to have run.
            return ReadPackage(mReferences.GetHeads(), mReferences.GetTags());
        }

        public CommitList ReadPackage(
            List<PktRef> heads, List<PktRef> tags)
        {
            if (mDatabase == null)
                return new CommitList(new List<Commit>());

            CommitWalker walker = new CommitWalker(mDatabase);

            List<GitObject> objectCommits = walker.WalkReferences(heads, tags);
            // GetReferenceName depends on this mapper, so it needs a ReadPackage call that got
            // past the database check.
            mReferenceMapping = walker.ReferenceMapper;

            List<Commit> commits = objectCommits.ConvertAll(GitObject2Commit);

            CommitList result = new CommitList(commits);

            // Only heads whose commit is in this walk are kept; see CalculateNewHeads.
            mNewHeads = CalculateNewHeads(result, heads);

            return result;
        }

        internal IList<ForeignReference> GetHeadsToUpdate()
        {
            return mNewHeads;
        }

        internal ForeignReferences GetReferences()
        {
            ForeignReferences result = new ForeignReferences();

            result.Heads = new List<ForeignReference>();

            foreach (PktRef head in mReferences.GetHeads())
            {
                AddHead(result, head);
            }

            result.Tags = new List<ForeignReference>();

            foreach (PktRef tag in mReferences.GetTags())
            {
                AddTag(result, tag);
            }

            return result;
        }

        void AddHead(ForeignReferences result, PktRef reference)
        {
            ForeignReference head = new ForeignReference(
                ReferenceMapper.GetHeadName(reference.Name), reference.Id.Sha);

            AddReference(head, result.Heads, false);
        }

        void AddTag(ForeignReferences result, PktRef reference)
        {
            ForeignReference tag = new ForeignReference(
                ReferenceMapper.GetTagName(reference.Name), reference.Id.Sha);

            AddReference(tag, result.Tags, true);
        }

        /// <summary>
        /// Only a reference with the same name as the last one added counts as a duplicate, so name
        /// matches are caught only when adjacent. For a tag, entries "v1" at A then "v1" at B
        /// become TagObjectReference("v1", A, B). A head is simply replaced by the later entry.
        /// </summary>
        void AddReference(
            ForeignReference reference, IList<ForeignReference> references, bool isTag)
        {
            if (references.Count == 0)
            {
                references.Add(reference);
                return;
            }

            ForeignReference lastReference = references[references.Count - 1];
            if (lastReference.Name != reference.Name)
            {
                references.Add(reference);
                return;
            }

            if (isTag)
            {
                reference = new TagObjectReference(
                    reference.Name, lastReference.Revision, reference.Revision);
            }

            references[references.Count - 1] = reference;
        }

        internal string GetReferenceName(string rev)
        {
            return mReferenceMapping.GetReference(rev);
        }

        internal Commit GetCommit(string sha)
        {
            return GetObject<Commit>(sha, GitObjectType.Commit);
        }

        internal TagAnnotation GetTagAnnotation(string sha)
        {
            return GetObject<TagAnnotation>(sha, GitObjectType.Tag);
        }
        
        internal Blob GetBlob(string sha)
        {
            // A null SHA or NO_REVISION returns null without a database lookup.
            if((sha == null) || (sha == ForeignRevision.NO_REVISION))
                return null;

            return mDatabase.Lookup(
                    new ObjectId(sha), GitObjectType.Blob) as Blob;
        }

        /// <summary>
        /// Null when the object is not in the package or is of another type.
        /// </summary>
        T GetObject<T>(string sha, GitObjectType type) where T : GitObject
        {
            // The as cast gives null when the object has a different type.
            return mDatabase.Lookup(new ObjectId(sha), type) as T;
        }

        internal bool IsReference(string sha)
        {
            if ((sha == null) || (sha == ForeignRevision.NO_REVISION))
                return false;

            // A SHA counts as a reference when its object is absent from this database.
            return !mDatabase.Contains(new ObjectId(sha));
        }

        /// <summary>
        /// Releases the remote references first, then the database if one was set.
        /// </summary>
        internal void Dispose()
        {
            if (mReferences != null)
                mReferences.Dispose();

            if (mDatabase == null)
                return;

            mDatabase.Dispose();
        }

        IList<ForeignReference> CalculateNewHeads(CommitList commits, List<PktRef> heads)
        {
            List<ForeignReference> result = new List<ForeignReference>();

            foreach(PktRef head in heads)
            {
                // Skips heads whose target commit is not in the walked commit list.
                if(commits.IsDiscardableCommit(head.Id))
                    continue;

                string refName = ReferenceMapper.GetHeadName(head.Name);
                result.Add(new ForeignReference(refName, head.Id.Sha));
            }

            return result;
        }

        Commit GitObject2Commit(GitObject obj)
        {
            return obj as Commit;
        }

        GitReferences mReferences;

        ObjectDatabase mDatabase;
        IList<ForeignReference> mNewHeads = new List<ForeignReference>();

        ReferenceMapper mReferenceMapping;
        StatusContainer mStatusContainer;
    }
}

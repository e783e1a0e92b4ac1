/*
 * Finds the branch for a Git revision by resolving the revision to a reference name and mapping
 * that name to a branch.
 */
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitBranchResolver
    {
        public GitBranchResolver(
            ICommitReferenceResolver refResolver,
            BranchReferenceMapper branchRefMapper)
        {
            mReferenceResolver = refResolver;
            mBranchRefMapper = branchRefMapper;
        }

        /// <summary>
        /// The parent changeset id goes to the mapper along with the name, and only the Id of the
        /// returned branch reference is kept.
        /// </summary>
        internal long GetBranchId(string rev, long parentCsetId)
        {
            string name = GetReferenceName(rev);
            return mBranchRefMapper.GetBranchReference(name, parentCsetId).Id;
        }

        internal string GetReferenceName(string rev)
        {
            return mReferenceResolver.GetReferenceName(rev);
        }

        ICommitReferenceResolver mReferenceResolver;
        BranchReferenceMapper mBranchRefMapper;
    }
}

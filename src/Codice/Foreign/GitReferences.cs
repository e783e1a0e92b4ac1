/*
 * Wraps a RefsRetriever to expose a remote's branches and tags whose flattened names will not
 * collide. Initialize connects. GetHeads and GetTags fetch and filter once, then return the cached
 * filtered list on later calls. Dispose disconnects.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class GitReferences
    {
        internal Remote GitRemote { get { return mRefsRetriever.GitRemote; } }

        internal GitReferences(string serverUri, string user, string password)
        {
            mRefsRetriever = new RefsRetriever(serverUri, user, password);
        }

        internal void Initialize()
        {
            mRefsRetriever.ConnectRemote();
        }

        internal List<PktRef> GetHeads()
        {
            if (mHeads != null)
                return mHeads;

            mHeads = mRefsRetriever.GetHeads();
            mHeads = FilterRefsBasedOnFinalName(mHeads, true);
            return mHeads;
        }

        internal List<PktRef> GetTags()
        {
            if (mTags != null)
                return mTags;

            mTags = mRefsRetriever.GetTags();
            mTags = FilterRefsBasedOnFinalName(mTags, false);
            return mTags;
        }

        internal void Dispose()
        {
            mRefsRetriever.DisconnectRemote();
        }

        /// <summary>
        /// Keeps every ref whose short name has no '/'. A ref with '/' is kept only if its
        /// flattened name, with '/' turned into '-', doesn't equal one of those plain names. For
        /// example, refs/heads/a-b and refs/heads/a/b both become a-b, so only refs/heads/a-b
        /// stays.
        /// </summary>
        List<PktRef> FilterRefsBasedOnFinalName(List<PktRef> refs, bool bIsBranch)
        {
            Dictionary<string, PktRef> nonDeterministicRefNames = 
                new Dictionary<string, PktRef>();
            List<PktRef> filteredRefs =
                new List<PktRef>();
            List<PktRef> refsWithNameOnContainer =
                new List<PktRef>();

            string refsContainer = bIsBranch ? GitConstants.GIT_REFS_HEADS : GitConstants.GIT_REFS_TAGS;

            foreach (PktRef refspec in refs)
            {
                //git-java bug, returns master as refs/master
                //git.exe returns as refs/heads/master
                string refName = ReferenceMapper.GetRefNameFromSpec(refspec.Name, refsContainer);
                if (IsTransformableRefName(refName))
                {
                    refsWithNameOnContainer.Add(refspec);
                    continue;
                }

                // A later plain ref with the same name overwrites the dictionary entry, but every
                // plain ref still stays in filteredRefs.
                nonDeterministicRefNames[refName] = refspec;
                filteredRefs.Add(refspec);
            }

            // If all refs contains '/' then no other refs without '/' need
            // to be id-mapped, because it is already done.
            // Example: refs are refs/heads/d1/b1 & refs/heads/d2/b1
            // If the user does setup with 'd1' or 'd2', then the final name
            // is same as the one for any of the transformed refs.
            if (refsWithNameOnContainer.Count == 0)
                return filteredRefs;

            // Refs containing '/' are appended after all plain ones, so the result order can
            // differ from the input order.
            foreach (PktRef refspec in refsWithNameOnContainer)
            {
                string finalRefName = bIsBranch 
                    ? ReferenceMapper.GetHeadName(refspec.Name)
                    : ReferenceMapper.GetTagName(refspec.Name);
                if (nonDeterministicRefNames.ContainsKey(finalRefName))
                    continue;

                filteredRefs.Add(refspec);
            }

            return filteredRefs;
        }

        /// <summary>
        /// A name that still contains '/' after the container prefix is removed will later be
        /// flattened by ReferenceMapper.
        /// </summary>
        bool IsTransformableRefName(string refName)
        {
            return refName.Contains("/");
        }

        RefsRetriever mRefsRetriever;

        List<PktRef> mHeads;
        List<PktRef> mTags;
    }
}

using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign 
{
    internal class RefsRetriever
    {
        internal Remote GitRemote { get { return mRemote; } }
        
        /// <summary>
        /// Credentials are set only for a non-empty user; otherwise the remote connects without
        /// them.
        /// </summary>
        internal RefsRetriever(string serverUri, string user, string pwd)
        {
            string[] refs = new string[] { HEADS_REFS, TAGS_REFS };
            mRemote = new Remote(serverUri, refs);
            
            if (string.IsNullOrEmpty(user))
                return;

            mRemote.Credentials = new System.Net.NetworkCredential(user, pwd);
        }
        
        /// <summary>
        /// Does nothing when already connected, so GetMatchedReferences can call it after
        /// Initialize. A credential failure becomes ForeignSCMInvalidCredentialsException and any
        /// other failure a localizable error with the original message.
        /// </summary>
        internal void ConnectRemote()
        {
            if (mbIsConnected)
                return;

            try
            {
                mRemote.Connect(RemoteDirection.Pull);
                mbIsConnected = true;
            }
            catch (InvalidCredentialsException)
            {
                throw new ForeignSCMInvalidCredentialsException();
            }
            catch (System.Exception ex)
            {
                throw new ForeignSCMLocalizableException("BISYNC_CONNECT_EXCEPTION", new string[] { ex.Message });
            }
        }

        internal void DisconnectRemote()
        {
            if (!mbIsConnected)
                return;

            mRemote.Disconnect();
            mbIsConnected = false;
        }

        internal List<PktRef> GetTags()
        {
            return FilterReferences(GitConstants.GIT_REFS_TAGS);
        }

        internal List<PktRef> GetHeads()
        {
            return FilterReferences(GitConstants.GIT_REFS_HEADS);
        }

        List<PktRef> FilterReferences(string filter)
        {
            List<PktRef> filtered = new List<PktRef>();

            foreach (PktRef reference in GetReferences())
            {
                if (reference.Name.StartsWith(filter))
                    filtered.Add(reference);
            }
            return filtered;
        }

        /// <summary>
        /// The list is built once per instance and reused by every later GetHeads or GetTags call.
        /// </summary>
        List<PktRef> GetReferences()
        {
            if (mReferences == null)
            {
                mReferences = GetMatchedReferences();
            }

            return mReferences;
        }

        List<PktRef> GetMatchedReferences()
        {
            ConnectRemote();
            Dictionary<string, object> refsCache = GetRefsCache();

            List<PktRef> orderedRefs = new List<PktRef>();

            // Each master ref is inserted at index 0, so advertised dev, master, v1 become master,
            // dev, v1; several master refs end up in reverse order.
            foreach (PktRef reference in mRemote.Refs)
            {
                if (refsCache.ContainsKey(reference.Name))
                {
                    if (IsRootReference(reference))
                        orderedRefs.Insert(0, reference);
                    else
                        orderedRefs.Add(reference);
                }
            }

            return orderedRefs;
        }

        bool IsRootReference(PktRef reference)
        {
            return ReferenceMapper.IsMasterBranch(reference.Name);
        }

        /// <summary>
        /// Builds a set of matching ref names for fast lookups; duplicate names collapse into one
        /// entry.
        /// </summary>
        Dictionary<string, object> GetRefsCache()
        {
            Dictionary<string, object> cache = new Dictionary<string, object>();
            foreach (string matchingRef in mRemote.MatchingRefs)
            {
                cache[matchingRef] = null;
            }
            return cache;
        }

        internal const string HEADS_REFS = "refs/heads/*";

        const string TAGS_REFS = "refs/tags/*";
        const string ALL_REFS = "refs/*";

        Remote mRemote;
        List<PktRef> mReferences;

        bool mbIsConnected;
    }
}

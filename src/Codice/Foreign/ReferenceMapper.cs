/*
 * Maps git refs to flattened names and commits to those names. The constructor records every head
 * tip SHA and builds a table from full ref name to flat name, where '/' becomes '-' and tags get a
 * tag- prefix. Callers then assign a name to each commit with MapCommitToReference and read it
 * back with GetReference.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class ReferenceMapper
    {
        internal string GetReference(string sha)
        {
            string refName;

            return mCommitReferenceMapping.TryGetValue(sha, out refName) ?
                refName : null;
        }

        /// <summary>
        /// The ref must be one of the heads or tags given to the constructor; otherwise the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        internal void MapCommitToReference(GitObject commit, PktRef reference)
        {
            MapCommitToReference(commit, mReferenceNameMapping[reference.Name]);
        }

        internal void MapCommitToReference(GitObject commit, string refName)
        {
            mCommitReferenceMapping[commit.Sha] = refName;
        }

        internal bool IsCommitReferencedByHead(GitObject commit)
        {
            if (commit == null)
                return false;

            return mCommitsReferencedByHead.ContainsKey(commit.Sha);
        }

        /// <summary>
        /// Matches any ref ending in /master, such as refs/heads/team/master, not only
        /// refs/heads/master.
        /// </summary>
        internal static bool IsMasterBranch(string refspec)
        {
            if (refspec.EndsWith("/master"))
                return true;

            return false;
        }

        /// <summary>
        /// Strips the prefix when present; otherwise the whole spec is flattened, so refs/master
        /// with prefix refs/heads/ gives refs-master.
        /// </summary>
        internal static string GetRefNameFromSpec(string refspec, string preffix)
        {
            if (!refspec.StartsWith(preffix))
                return GetCleanRefname(refspec);

            return refspec.Substring(preffix.Length);
        }

        public static string GetHeadName(string refspec)
        {
            return GetRefName(refspec, GitConstants.GIT_REFS_HEADS);
        }

        public static string GetTagName(string refspec)
        {
            return GetRefName(refspec, GitConstants.GIT_REFS_TAGS);
        }

        static string GetRefName(string refspec, string preffix)
        {
            string refName = GetRefNameFromSpec(refspec, preffix);
            return GetCleanRefname(refName);
        }

        internal ReferenceMapper(List<PktRef> heads, List<PktRef> tags)
        {
            BuildReferencesMapping(heads, tags);
        }

        void BuildReferencesMapping(List<PktRef> heads, List<PktRef> tags)
        {
            Dictionary<string, object> headRepeats = new Dictionary<string, object>();

            foreach (PktRef head in heads)
            {
                mCommitsReferencedByHead[head.Id.Sha] = null;

                string branchName = GetHeadName(head.Name);
                if (!headRepeats.ContainsKey(branchName))
                {
                    headRepeats.Add(branchName, null);
                }

                // Add throws if the same full ref name appears twice in heads.
                mReferenceNameMapping.Add(head.Name, branchName);
            }

            foreach (PktRef tag in tags)
            {
                string refName = GetTagName(tag.Name);

                // Adds the prefix at least once, and again while the result equals a branch name;
                // with a branch named tag-v1, tag v1 becomes tag-tag-v1.
                do
                {
                    refName = ForeignConstants.TAG_BRANCH_PREFFIX + refName;
                } while (headRepeats.ContainsKey(refName));

                mReferenceNameMapping.Add(tag.Name, refName);
            }
        }

        /// <summary>
        /// For example, team/v1^{} becomes team-v1; only one trailing ^{} is removed.
        /// </summary>
        static string GetCleanRefname(string refname)
        {
            refname = refname.Replace('/', '-');

            if (!refname.EndsWith(GitConstants.TAG_TRAILING_CHARS))
                return refname;

            return refname.Substring(
                0, refname.Length - GitConstants.TAG_TRAILING_CHARS.Length);
        }

        Dictionary<string, object> mCommitsReferencedByHead = new Dictionary<string, object>();
        Dictionary<string, string> mCommitReferenceMapping = new Dictionary<string, string>();
        Dictionary<string, string> mReferenceNameMapping = new Dictionary<string, string>();
    }
}

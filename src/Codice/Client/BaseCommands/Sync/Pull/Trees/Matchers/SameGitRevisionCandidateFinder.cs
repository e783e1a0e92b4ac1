/*
 * Pairs a deleted tree node with an added node that carries the same git revision, so a delete
 * plus an add can be treated as one move. AddAddedCandidates indexes added nodes by the git
 * revision found in the supplied map, keeping revisions with one candidate apart from revisions
 * with several; a revision sits in at most one of the two indexes. FindAddedFor translates the
 * deleted node's revision id to its git revision, looks it up, filters and ranks the candidates,
 * and removes the chosen node so it is not handed out again. Candidates must be added before
 * lookups, and each later lookup sees the shrinking indexes.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class SameGitRevisionCandidateFinder
    {
        /// <summary>
        /// Narrows which added nodes may match: SameNameOnly demands an equal name, RenamedOnly
        /// demands the same parent and ignores name and levels, and Any applies only the type and
        /// level checks.
        /// </summary>
        internal enum AllowedCandidates
        {
            SameNameOnly,
            RenamedOnly,
            Any
        }

        internal SameGitRevisionCandidateFinder(
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            IRevisionTranslator revTranslator)
        {
            mGitRevisionByChgNode = gitRevisionByChgNode;
            mRevTranslator = revTranslator;
        }

        internal void AddAddedCandidates(IEnumerable<TreeChangedNode> addedCandidates)
        {
            foreach (TreeChangedNode addedCandidate in addedCandidates)
            {
                // Added nodes with no known git revision can never be matched here, so they are
                // skipped.
                if (!mGitRevisionByChgNode.TryGetValue(addedCandidate, out string gitRev))
                    continue;

                // A revision already shared by several nodes just grows its list.
                if (mMultipleCandidatesByGitRev.TryGetValue(gitRev, out IList<TreeChangedNode> multipleCandidates))
                {
                    multipleCandidates.Add(addedCandidate);
                    continue;
                }

                if (!mUniqueCandidateByGitRev.TryGetValue(gitRev, out TreeChangedNode prevUniqueCandidate))
                {
                    mUniqueCandidateByGitRev.Add(gitRev, addedCandidate);
                    continue;
                }

                // Second node for a revision: the earlier unique candidate and the new one move
                // into a list, and the unique entry is dropped so the revision lives in one index
                // only.
                multipleCandidates = new List<TreeChangedNode>();
                multipleCandidates.Add(prevUniqueCandidate);
                multipleCandidates.Add(addedCandidate);
                mMultipleCandidatesByGitRev.Add(gitRev, multipleCandidates);
                mUniqueCandidateByGitRev.Remove(gitRev);
            }
        }

        internal TreeChangedNode FindAddedFor(
           TreeChangedNode deleted, int lvlsToMatch, AllowedCandidates allowed)
        {
            // The deleted node's own revision id is translated to the foreign git revision, which
            // is the key both indexes use.
            string addedGitRev = mRevTranslator.GetForeignRevision(deleted.RevInfo.Id);

            // if there's only 1 move of this rev, it's easy

            if (mUniqueCandidateByGitRev.TryGetValue(addedGitRev, out TreeChangedNode addedCandidate))
            {
                // An out-of-date candidate is dropped from the index, not just skipped, so later
                // lookups do not see it.
                if (IsOutOfDateCandidate(addedCandidate))
                {
                    mUniqueCandidateByGitRev.Remove(addedGitRev);
                    return null;
                }

                // A candidate that fails the checks stays indexed, so a later call with other
                // levels or allowed kinds may still take it.
                if (!IsValidCandidate(deleted, addedCandidate, lvlsToMatch, allowed))
                    return null;

                // Consuming the match keeps one added node from pairing with two deleted nodes.
                mUniqueCandidateByGitRev.Remove(addedGitRev);
                return addedCandidate;
            }

            // if we're here, we have multiple adds with the same revision and so we need
            // to split

            if (!mMultipleCandidatesByGitRev.TryGetValue(addedGitRev, out IList<TreeChangedNode> gitRevCandidates))
                return null;

            // This edits the stored list in place, so out-of-date nodes are gone for later calls
            // too.
            FilterOutOfDateCandidates(gitRevCandidates);

            if (gitRevCandidates.Count == 0)
            {
                mMultipleCandidatesByGitRev.Remove(addedGitRev);
                return null;
            }

            addedCandidate = GetBestCandidate(
                deleted, gitRevCandidates, lvlsToMatch, allowed);

            if (addedCandidate == null)
                return null;

            // A list that drops to one entry stays in the multiple index; only an empty list is
            // removed.
            gitRevCandidates.Remove(addedCandidate);
            if (gitRevCandidates.Count == 0)
            {
                mMultipleCandidatesByGitRev.Remove(addedGitRev);
            }

            return addedCandidate;
        }

        static void FilterOutOfDateCandidates(
            IList<TreeChangedNode> gitRevCandidates)
        {
            // Walking backwards means RemoveAt shifts only entries already visited.
            for (int i = gitRevCandidates.Count - 1; i >= 0; i--)
            {
                if (IsOutOfDateCandidate(gitRevCandidates[i]))
                {
                    gitRevCandidates.RemoveAt(i);
                }
            }
        }

        static bool IsOutOfDateCandidate(TreeChangedNode added)
        {
            // A node without a parent is treated as out of date.
            return added.Parent == null;
        }

        static TreeChangedNode GetBestCandidate(
            TreeChangedNode deleted,
            IList<TreeChangedNode> gitRevCandidates,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            IList<TreeChangedNode> validCandidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode added in gitRevCandidates)
            {
                if (IsValidCandidate(
                     deleted, added, lvlsToMatch, allowed))
                {
                    validCandidates.Add(added);
                }
            }

            if (validCandidates.Count == 0)
                return null;

            // Directories, or a single survivor, take the first valid candidate in insertion
            // order.
            if (validCandidates.Count == 1 || deleted.IsDirectory())
                return validCandidates[0];

            // Files are narrowed in stages: same revision type first, then same extension.
            // Example: deleted x.txt as text, valid a.txt text, b.cs text, c.txt binary; the type
            // stage keeps a.txt and b.cs, and the extension stage picks a.txt. If no type matches,
            // the extension stage runs on all valid candidates.
            IList<TreeChangedNode> typeCandidates =
                GetSameTypeCandidates(deleted, validCandidates);

            if (typeCandidates.Count > 0)
            {
                if (typeCandidates.Count == 1)
                    return typeCandidates[0];

                validCandidates = typeCandidates;
            }

            IList<TreeChangedNode> extensionCandidates =
                GetSameExtensionCandidates(deleted, validCandidates);

            // Extensions compare case-insensitively; when none is equal, the first remaining
            // candidate wins.
            if (extensionCandidates.Count > 0)
                return extensionCandidates[0];

            return validCandidates[0];
        }

        static IList<TreeChangedNode> GetSameTypeCandidates(
            TreeChangedNode deleted,
            IList<TreeChangedNode> candidates)
        {
            IList<TreeChangedNode> sameTypeCandidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode candidate in candidates)
            {
                if (deleted.RevInfo.Type != candidate.RevInfo.Type)
                    continue;

                sameTypeCandidates.Add(candidate);
            }
            return sameTypeCandidates;
        }

        static IList<TreeChangedNode> GetSameExtensionCandidates(
            TreeChangedNode deleted, IList<TreeChangedNode> candidates)
        {
            string extension = ExtensionProvider.GetExtension(deleted.Name);
            IList<TreeChangedNode> sameExtensionCandidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode candidate in candidates)
            {
                if (!StringComparer.InvariantCultureIgnoreCase.Equals(
                        extension, ExtensionProvider.GetExtension(candidate.Name)))
                    continue;

                sameExtensionCandidates.Add(candidate);
            }
            return sameExtensionCandidates;
        }

        static bool IsValidCandidate(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            // Node types must be compatible before any other rule is considered.
            if (!GitNodeTypeComparer.AreCompatibleNodeTypes(deleted, added))
                return false;

            if (allowed == AllowedCandidates.RenamedOnly)
                return deleted.Parent == added.Parent;

            if (allowed == AllowedCandidates.SameNameOnly &&
                deleted.Name != added.Name)
                return false;

            // Zero levels means parent names are not compared at all.
            if (lvlsToMatch == 0)
                return true;

            // The calculator is capped at lvlsToMatch and must report exactly that many matched
            // parent name levels.
            return lvlsToMatch == MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(
                deleted, added, lvlsToMatch);
        }

        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode;
        readonly IRevisionTranslator mRevTranslator;

        /// <summary>
        /// Revisions with a single indexed candidate; a key is never in both dictionaries.
        /// </summary>
        readonly Dictionary<string, TreeChangedNode> mUniqueCandidateByGitRev =
            new Dictionary<string, TreeChangedNode>();

        /// <summary>
        /// Revisions seen on two or more added nodes; the lists shrink as matches are consumed and
        /// are removed once empty.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mMultipleCandidatesByGitRev =
            new Dictionary<string, IList<TreeChangedNode>>();
    }
}

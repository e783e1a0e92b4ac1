/*
 * Decides whether a Git revision string and a Plastic revision refer to the same revision by
 * translating the Plastic revision id back to its foreign revision and comparing the two strings.
 * A null or empty Git revision, a null Plastic revision or a null node always gives false.
 */
using Codice.Foreign;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitSameRevisionChecker
    {
        public bool IsSameRevision(string gitRevision, RevisionInfo plasticRevision)
        {
            if (ForeignRevision.IsNullOrEmpty(gitRevision))
                return false;

            if (plasticRevision == null)
                return false;

            // The string == operator compares ordinally and is case-sensitive.
            return gitRevision == mRevTranslator.GetForeignRevision(
                plasticRevision.Id);
        }

        internal bool IsSameRevision(TreeForeignNode gitNode, TreeNode plasticNode)
        {
            if (gitNode == null || plasticNode == null)
                return false;

            return IsSameRevision(gitNode.Revision, plasticNode.RevInfo);
        }

        public GitSameRevisionChecker(IRevisionTranslator revTranslator)
        {
            mRevTranslator = revTranslator;
        }

        readonly IRevisionTranslator mRevTranslator;
    }
}

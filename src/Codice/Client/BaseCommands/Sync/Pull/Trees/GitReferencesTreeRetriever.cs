/*
 * Resolves a Git reference node's revision string into the matching Plastic tree by translating it
 * to a Plastic revision id and fetching the tree for that id. GetRevisionFromGitReferenceNode
 * returns only the root revision info of that tree. GetGitDirectoryReferenceWithContent converts
 * the whole fetched tree back into a foreign node, but only when the given node has no children.
 * Both go through the private lookup, which logs and yields null when translation gives -1 or no
 * tree comes back, so callers get null or the unchanged node rather than an exception.
 */
using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitReferencesTreeRetriever
    {
        internal RevisionInfo GetRevisionFromGitReferenceNode(TreeForeignNode gitNode)
        {
            TreeNode plasticTree = GetPlasticTreeFromGitReferenceNode(gitNode.Revision);

            if (plasticTree == null)
                return null;

            return plasticTree.RevInfo;
        }

        internal TreeForeignNode GetGitDirectoryReferenceWithContent(TreeForeignNode gitNode)
        {
            // A node that already has children is returned as it is; only childless reference
            // nodes are expanded.
            if (gitNode.ChildrenCount > 0)
                return gitNode;

            TreeNode plasticTree = GetPlasticTreeFromGitReferenceNode(gitNode.Revision);

            // When the lookup fails, the caller still gets the original, childless node rather
            // than null.
            if (plasticTree == null)
                return gitNode;

            return ForeignTreeReferenceConverter.Convert(
                plasticTree, mRevTranslator, mXlinkTranslator);
        }

        TreeNode GetPlasticTreeFromGitReferenceNode(string gitRevision)
        {
            long plasticRevId = mRevTranslator.GetRevisionId(gitRevision);

            // -1 is the value this method treats as a failed translation; it is logged at info
            // level, while a missing tree below is logged as an error.
            if (plasticRevId == -1)
            {
                mLog.InfoFormat(
                    "The reference {0} couldn't be translated",
                    gitRevision);
                return null;
            }

            TreeNode plasticTree = mPlasticTreeRetriever.GetTreeNode(plasticRevId);
            if (plasticTree == null)
            {
                mLog.ErrorFormat(
                    "The plastic tree node ({0}) wasn't found",
                    plasticRevId);
                return null;
            }

            return plasticTree;
        }

        public GitReferencesTreeRetriever(
            IRevisionTranslator revTranslator,
            IRevisionTreeRetriever plasticTreeRetriever,
            Xlinks.Git.Translators.IGitXlinkTranslator xlinkTranslator)
        {
            mRevTranslator = revTranslator;
            mPlasticTreeRetriever = plasticTreeRetriever;
            mXlinkTranslator = xlinkTranslator;
        }

        readonly IRevisionTranslator mRevTranslator;
        readonly IRevisionTreeRetriever mPlasticTreeRetriever;
        readonly Xlinks.Git.Translators.IGitXlinkTranslator mXlinkTranslator;
        /// <summary>
        /// One logger under the "sync" category is shared by every instance.
        /// </summary>
        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("sync");
    }
}

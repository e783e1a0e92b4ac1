/*
 * Pairs the children of a Git directory with the children of the corresponding Plastic directory
 * by name. Build indexes the Plastic directory's children in a name dictionary, and a null or
 * childless directory gives an empty index. Each successful MatchGitChild removes the matched
 * entry, so a Plastic child is matched at most once, and whatever remains is what
 * GetUnmatchedPlasticChildren returns. A name hit still fails when the node kinds differ or, for
 * links, when the xlink targets a different repository; a failed match leaves the entry in place.
 */
using System.Collections.Generic;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitPlasticChildrenMatcherByName
    {
        GitPlasticChildrenMatcherByName(
            IGitXlinkTranslator xlinkTranslator)
        {
            this.mXlinkTranslator = xlinkTranslator;
        }

        public static GitPlasticChildrenMatcherByName Build(
            TreeNode dirNode,
            IGitXlinkTranslator xlinkTranslator)
        {
            GitPlasticChildrenMatcherByName matcher =
                new GitPlasticChildrenMatcherByName(
                    xlinkTranslator);

            matcher.Initialize(dirNode);
            return matcher;
        }

        public TreeNode MatchGitChild(Foreign.TreeForeignNode gitChild)
        {
            TreeNode plasticChild;
            if (!mChildrenByName.TryGetValue(gitChild.Name, out plasticChild))
                return null;

            if (!GitNodeTypeComparer.AreSameTypeOfNode(gitChild, plasticChild))
                return null;

            if (gitChild.IsLink && !IsSameTarget(gitChild, plasticChild))
                return null;

            mChildrenByName.Remove(gitChild.Name);
            return plasticChild;
        }

        bool IsSameTarget(
            Foreign.TreeForeignNode gitChild,
            TreeNode plasticChild)
        {
            Xlink plasticChildXlink = XlinkTreeNode.GetXlink(plasticChild);

            if (plasticChildXlink == null)
                return false;

            return mXlinkTranslator.IsSameTargetRepository(
                (Foreign.TreeForeignXlink)gitChild,
                plasticChildXlink);
        }

        public ICollection<TreeNode> GetUnmatchedPlasticChildren()
        {
            // Returns the dictionary's live value collection, so it reflects any matches made
            // after the call.
            return mChildrenByName.Values;
        }

        void Initialize(TreeNode dirNode)
        {
            if (dirNode == null)
                return;

            if (!dirNode.HasChildren)
                return;

            foreach (TreeNode node in dirNode.Children)
            {
                // Dictionary.Add throws on a duplicate key, so the directory's children must have
                // distinct names.
                mChildrenByName.Add(node.Name, node);
            }
        }

        Dictionary<string, TreeNode> mChildrenByName =
            new Dictionary<string, TreeNode>();

        readonly IGitXlinkTranslator mXlinkTranslator;
    }
}

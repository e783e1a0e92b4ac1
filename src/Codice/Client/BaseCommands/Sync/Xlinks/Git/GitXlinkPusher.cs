/*
 * Builds a .gitmodules entry for a foreign tree from the xlinks found in the matching repository
 * tree. UpdateGitModules walks the tree recursively and turns each xlink into a submodule, with
 * its path relative to the root and its Git URL from the translator. It sorts the submodules by
 * path, writes them to a temporary file from the downloader, and adds that file as a
 * non-executable blob child of the foreign tree. Nothing is written when the foreign tree is a
 * reference, the tree has no children, or no submodule results.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.Foreign;
using Codice.Foreign.Git.Submodules;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git
{
    public class GitXlinkPusher
    {
        public interface IDownloader
        {
            string GetTmpDiskPath();
        }

        public interface ITranslator
        {
            string GetForeignRepositoryUrl(Xlink xlink);
        }

        public GitXlinkPusher(IDownloader downloader, ITranslator translator)
        {
            mDownloader = downloader;
            mTranslator = translator;
        }

        public void UpdateGitModules(TreeForeignNode foreignTree, TreeNode tree)
        {
            if (foreignTree.IsReference)
                return;

            if (!tree.HasChildren)
                return;

            IList<Submodule> submodules = GetSubmodules(tree);

            if (submodules.Count == 0)
                return;

            string submodulesFile = mDownloader.GetTmpDiskPath();

            SubmoduleParser.WriteSubmodules(submodulesFile, submodules);

            AddSubmodulesNode(foreignTree, submodulesFile);
        }

        IList<Submodule> GetSubmodules(TreeNode tree)
        {
            List<Submodule> result = new List<Submodule>();

            FillSubmodules(string.Empty, tree, result);

            if (result.Count < 2)
                return result;

            result.Sort(new SubmodulePathComparer());

            return result;
        }

        /// <summary>
        /// Xlink nodes become submodules and are not descended into; other nodes with children are
        /// walked with their path extended, so paths build up as "/lib/ext".
        /// </summary>
        void FillSubmodules(string path, TreeNode node, IList<Submodule> submodules)
        {
            foreach (TreeNode child in node.Children)
            {
                if (XlinkTreeNode.IsXlinkNode(child))
                {
                    Submodule submodule = BuildSubmodule(
                        CombinePath(path, child), (XlinkTreeNode)child);

                    // Null means the translator gave no URL, as for an ignored repository, and the
                    // xlink is left out of .gitmodules.
                    if (submodule == null)
                        continue;

                    submodules.Add(submodule);
                    continue;
                }

                if (!child.HasChildren)
                    continue;

                FillSubmodules(
                    CombinePath(path, child), child, submodules);
            }
        }

        /// <summary>
        /// Every path starts with '/' because the walk begins with an empty path.
        /// </summary>
        string CombinePath(string parentPath, TreeNode child)
        {
            return parentPath + PATH_SEPARATOR + child.Name;
        }

        Submodule BuildSubmodule(string path, XlinkTreeNode xlinkNode)
        {
            Submodule result = new Submodule();
            result.Path = GetSubmodulePath(path, result);

            result.Url = mTranslator.GetForeignRepositoryUrl(xlinkNode.Xlink);

            if (result.Url == null)
                return null;

            return result;
        }

        /// <summary>
        /// Drops the leading '/', so "/lib/ext" becomes "lib/ext"; the path is never empty here
        /// because CombinePath always adds the separator.
        /// </summary>
        string GetSubmodulePath(string path, Submodule result)
        {
            if (path[0] != PATH_SEPARATOR)
                return path;

            return path.Substring(1);
        }

        void AddSubmodulesNode(TreeForeignNode foreignTree, string submodulesFile)
        {
            foreignTree.AddChild(
                new TreeForeignBlob(
                    ".gitmodules",
                    TreeForeignNode.Mode.NonExecutableFile,
                    submodulesFile));
        }

        IDownloader mDownloader;
        ITranslator mTranslator;

        const char PATH_SEPARATOR = '/';
    }
}

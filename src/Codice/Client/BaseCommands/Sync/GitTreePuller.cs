/*
 * Turns one Git tree into Plastic terms by comparing it with a Plastic ancestor tree. It produces
 * a tree of changed nodes and the resulting server tree. The static entry point builds a puller
 * with its collaborators. The instance walks the directories breadth-first, matching each Git
 * child to an ancestor child by name. For each child it builds a changed node (added, changed,
 * protection-only or xlink) and a result node, and it records deleted ancestor children. While
 * walking, it fills two reference-keyed maps and the loaded-items checker. A PlasticNodeConverter
 * then reads that shared state to match merge sources and moves, convert reused revisions and
 * prune the changed tree. This is why the walk must finish before any matcher runs.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitTreePuller
    {
        /// <summary>
        /// Output of one pull. On the early same-revision path, only the server tree is set;
        /// ReusedToAddedRevisions and the changed tree stay null.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// Filled by ReusedRevisionConverter near the end of the pull. It stays null when the
            /// Git tree matches the ancestor revision.
            /// </summary>
            public Dictionary<string, long> ReusedToAddedRevisions;
            public PlasticTrees PlasticTrees = new PlasticTrees();
        }

        /// <summary>
        /// Pairs a Plastic tree with its changed-node tree. It is also reused as a work item
        /// (deleted changed node plus the ancestor node it came from) when deleted directories are
        /// expanded.
        /// </summary>
        public class PlasticTrees
        {
            public TreeNode ServerTree;
            public TreeChangedNode ChgTree;
        }

        /// <summary>
        /// Each call builds a fresh instance, so the node maps and the set of loaded items never
        /// carry over from one pull to the next.
        /// </summary>
        public static Result PullGitTree(
            TreeForeignNode gitTree,
            TreeNode plasticAncestorTree,
            IList<long> mergeSources,
            DiffOptions diffOptions,
            IRevisionTranslator revTranslator,
            IRevisionTreeRetriever plasticRevTreeRetriever,
            IPlasticCachedDownloader plasticDataDownloader,
            IGitCachedDataPuller dataPuller,
            IGitXlinkTranslator xlinkTranslator,
            ITreeLoader plasticCsetTreeLoader)
        {
            GitTreePuller puller = new GitTreePuller(
                revTranslator,
                plasticRevTreeRetriever,
                plasticDataDownloader,
                dataPuller,
                xlinkTranslator,
                plasticCsetTreeLoader);

            return puller.PullGitTree(
                gitTree, plasticAncestorTree, mergeSources, diffOptions);
        }

        Result PullGitTree(
            TreeForeignNode gitTree,
            TreeNode plasticAncestorTree,
            IList<long> mergeSources,
            DiffOptions diffOptions)
        {
            Result result = new Result();

            // When the root revisions match, the ancestor tree is the result as it stands: there
            // is no changed tree, no walk and no download.
            if (mSameRevisionChecker.IsSameRevision(
                gitTree, plasticAncestorTree))
            {
                result.PlasticTrees.ServerTree = plasticAncestorTree;
                return result;
            }

            // The root is built with no parent changed node. It also passes false for same
            // revision, because the check above already ruled that out. The changed node must
            // exist before the result node, since the result node is built from it.
            result.PlasticTrees.ChgTree = CalculatePlasticChgNode(
                gitTree, plasticAncestorTree, false, null);

            result.PlasticTrees.ServerTree = CalculatePlasticTreeNode(
                plasticAncestorTree, result.PlasticTrees.ChgTree, false);

            // The root's Git revision is stored like every child's, so the same-Git-revision
            // matchers can also see the root.
            mGitRevisionByChgNode.Add(result.PlasticTrees.ChgTree, gitTree.Revision);

            WalkTrees(gitTree, plasticAncestorTree, result.PlasticTrees);

            // The converter gets the same map instances the walk filled, so it sees every changed
            // node and result node built so far.
            PlasticNodeConverter nodeConverter = new PlasticNodeConverter(
                mResultNodeByChgNode,
                mGitRevisionByChgNode,
                mChgNodeBuilder,
                mSameRevisionChecker,
                mLoadedItemsChecker);

            ProcessMergeSources(
                result.PlasticTrees.ChgTree, mergeSources, nodeConverter);

            // Fetches everything queued up to now before move matching begins; the similar-files
            // matcher is handed this same downloader.
            mPlasticDataDownloader.DownloadAll();

            SearchMoved(result.PlasticTrees.ChgTree, nodeConverter, diffOptions);

            result.ReusedToAddedRevisions =
                ReusedRevisionConverter.ConvertAddedReusedRevisions(
                    result.PlasticTrees.ChgTree, nodeConverter, mLoadedItemsChecker);

            // A second flush picks up anything queued by move matching or by reused-revision
            // conversion.
            mPlasticDataDownloader.DownloadAll();

            // Pruning runs last, after every matcher has rewritten the changed tree.
            ChangedTreePruner.PruneTree(result.PlasticTrees.ChgTree);

            return result;
        }

        /// <summary>
        /// The matchers run in a fixed order: copies by item id first, then added directories and
        /// files that share a Git revision, then files and directories by similarity.
        /// </summary>
        void SearchMoved(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            DiffOptions diffOptions)
        {
            MovedCopiedMatcher.MatchCopiedByItemId(
                chgTree, nodeConverter);

            MovedSameGitRevisionMatcher.MatchAddedDirectoriesByGitRevision(
                chgTree,
                nodeConverter,
                mRevTranslator,
                mGitRevisionByChgNode);

            MovedSameGitRevisionMatcher.MatchAddedFilesByGitRevision(
                chgTree,
                nodeConverter,
                mRevTranslator,
                mGitRevisionByChgNode);

            MovedSimilarFilesMatcher.MatchSimilarFiles(
                chgTree,
                diffOptions,
                nodeConverter,
                mPlasticDataDownloader);

            // Directory similarity uses only the allowed-changes-per-unit setting, not the whole
            // set of diff options.
            MovedSimilarDirectoriesMatcher.MatchSimilarDirectories(
                chgTree,
                diffOptions.DirMatchingAllowedChangesPerUnit,
                nodeConverter);
        }

        void ProcessMergeSources(
            TreeChangedNode chgTree,
            IList<long> mergeSources,
            PlasticNodeConverter nodeConverter)
        {
            // With no merge sources, or with no changed tree because the revisions matched, there
            // is nothing to match.
            if (mergeSources == null || mergeSources.Count == 0 || chgTree == null)
                return;

            MergeSourcesPathMatcher.MatchMergeSourcesByPath(
                chgTree,
                GetMergeSourceTree(mergeSources),
                nodeConverter,
                mLoadedItemsChecker,
                mSameRevisionChecker,
                mGitRevisionByChgNode);
        }

        /// <summary>
        /// Loads the tree of each merge-source changeset in the given order. A changeset whose tree
        /// loads as null is dropped, so the list can be shorter than the list of ids.
        /// </summary>
        IList<TreeNode> GetMergeSourceTree(IList<long> mergeSources)
        {
            IList<TreeNode> result = new List<TreeNode>(mergeSources.Count);

            foreach (long mergeSourceCsetId in mergeSources)
            {
                TreeNode plasticChangesetTree = mPlastCsetTreeLoader.LoadTree(
                    mergeSourceCsetId);

                if (plasticChangesetTree == null)
                    continue;

                result.Add(plasticChangesetTree);
            }

            return result;
        }

        void WalkTrees(
            TreeForeignNode gitTree,
            TreeNode plasticAncestorTree,
            PlasticTrees resultTrees)
        {
            // Breadth-first walk. Each entry carries the Git, ancestor, result and changed nodes
            // for one directory, and directories found while processing are queued behind the
            // current level.
            var pendingDirs = new Queue<DirectoryInfo>();

            pendingDirs.Enqueue(new DirectoryInfo(
                gitTree,
                plasticAncestorTree,
                resultTrees.ServerTree,
                resultTrees.ChgTree));

            while (pendingDirs.Count > 0)
            {
                ProcessDirectory(pendingDirs.Dequeue(), pendingDirs);
            }
        }

        void ProcessDirectory(
            DirectoryInfo dirInfo,
            Queue<DirectoryInfo> pendingDirs)
        {
            // A reference directory is swapped for one with its content loaded before its children
            // are read. This is the reason GitNode is the only field of DirectoryInfo that is not
            // readonly.
            if (dirInfo.GitNode.IsReference)
                dirInfo.GitNode = mGitReferencesTreeRetriever
                    .GetGitDirectoryReferenceWithContent(dirInfo.GitNode);

            // The matcher indexes the ancestor's children by name. Unmatched children are asked
            // for only after every Git child has been matched, so they are exactly the ancestor
            // children that no Git child claimed, which means they were removed.
            GitPlasticChildrenMatcherByName plasticChildMatcher =
                GitPlasticChildrenMatcherByName.Build(
                    dirInfo.PlasticAncestorNode, mXlinkTranslator);

            ProcessGitChildren(dirInfo, plasticChildMatcher, pendingDirs);

            ProcessRemovedAncestorChildren(
                plasticChildMatcher.GetUnmatchedPlasticChildren(),
                dirInfo.PlasticChangedNode);
        }

        void ProcessGitChildren(
            DirectoryInfo dirInfo,
            GitPlasticChildrenMatcherByName plasticChildMatcher,
            Queue<DirectoryInfo> pendingDirs)
        {
            if (dirInfo.GitNode.ChildrenCount == 0)
                return;

            foreach (TreeForeignNode gitNode in dirInfo.GitNode.Children)
            {
                // Yields the ancestor child with the same name, if there is one. When there is
                // none, the child is treated as added.
                TreeNode plasticAncestorNode = plasticChildMatcher.MatchGitChild(
                    gitNode);

                bool bIsSameRevision = mSameRevisionChecker.IsSameRevision(
                    gitNode, plasticAncestorNode);

                // Returns null only for a non-link child whose revision and file-system protection
                // both match the ancestor. Such a child adds nothing to the changed tree.
                TreeChangedNode chgNode = CalculatePlasticChgNode(
                    gitNode, plasticAncestorNode, bIsSameRevision,
                    dirInfo.PlasticChangedNode);

                if (chgNode != null)
                {
                    mGitRevisionByChgNode.Add(chgNode, gitNode.Revision);

                    dirInfo.PlasticChangedNode.AddChildWithoutChecks(chgNode);

                    // Any changed child (every node built here is one) marks its parent
                    // directory as checked out.
                    dirInfo.PlasticChangedNode.CheckedOut = true;
                }

                // Without a changed node, the ancestor child itself becomes the result child, so
                // the unchanged subtree is shared rather than rebuilt.
                TreeNode plasticResultNode = CalculatePlasticTreeNode(
                    plasticAncestorNode, chgNode, bIsSameRevision);

                if (plasticResultNode != null)
                {
                    dirInfo.PlasticResultNode.AddChildWithoutChecks(plasticResultNode);
                }

                // Only directories whose revision changed are walked further. A same-revision
                // directory either keeps the ancestor subtree or got copies of its children in
                // CalculatePlasticTreeNode.
                if (!bIsSameRevision && gitNode.IsDirectory)
                {
                    if (plasticResultNode != null || chgNode != null)
                    {
                        pendingDirs.Enqueue(new DirectoryInfo(
                            gitNode, plasticAncestorNode, plasticResultNode, chgNode));
                    }
                }
            }
        }

        /// <summary>
        /// Every removed ancestor child becomes a deleted node under this directory, and its whole
        /// ancestor subtree is expanded into deleted nodes as well.
        /// </summary>
        void ProcessRemovedAncestorChildren(
            ICollection<TreeNode> plasticAncestorRemovedChildren,
            TreeChangedNode plasticChgNode)
        {
            if (plasticAncestorRemovedChildren.Count == 0)
                return;

            plasticChgNode.CheckedOut = true;

            // The children already built by the Git pass are taken out and put back afterwards, so
            // the deleted nodes come first. For example, with changed child "b" and removed
            // ancestor child "a", the final order is deleted "a" (with its subtree), then "b".
            ArrayList movedChildren = null;

            if (plasticChgNode.HasChildren)
            {
                movedChildren = plasticChgNode.GetChildrenCopy();
                plasticChgNode.ClearChildren();
            }

            var pendingDirsToExplode = new Queue<PlasticTrees>();

            AddChildrenAsDeleted(
                plasticAncestorRemovedChildren, plasticChgNode, pendingDirsToExplode);

            // Each deleted directory queued here receives deleted nodes for all of its ancestor
            // children, and those that have children are queued in turn until the subtree is
            // exhausted.
            while (pendingDirsToExplode.Count > 0)
            {
                var tree = pendingDirsToExplode.Dequeue();

                AddChildrenAsDeleted(tree.ServerTree.Children,
                    tree.ChgTree, pendingDirsToExplode);
            }

            if (movedChildren == null)
                return;

            foreach (TreeChangedNode movedChild in movedChildren)
            {
                plasticChgNode.AddChildWithoutChecks(movedChild);
            }
        }

        /// <summary>
        /// Adds one deleted node per child under the given changed node. Children that have their
        /// own children are queued as a deleted-node/ancestor-node pair for later expansion.
        /// </summary>
        void AddChildrenAsDeleted(
            IEnumerable children,
            TreeChangedNode plasticChgNode,
            Queue<PlasticTrees> pendingDirsToExplode)
        {
            foreach (TreeNode plasticChild in children)
            {
                TreeChangedNode chgNode = mChgNodeBuilder.BuildDeletedNode(plasticChild);

                plasticChgNode.AddChildWithoutChecks(chgNode);

                if (plasticChild.HasChildren)
                {
                    var treeToExplode = new PlasticTrees();
                    treeToExplode.ChgTree = chgNode;
                    treeToExplode.ServerTree = plasticChild;
                    pendingDirsToExplode.Enqueue(treeToExplode);
                }
            }
        }

        /// <summary>
        /// Picks the kind of changed node. A link becomes an added or changed xlink, an absent
        /// ancestor means an added node, a same revision becomes a protection-only change or null,
        /// and anything else is a change based on the ancestor's revision.
        /// </summary>
        TreeChangedNode CalculatePlasticChgNode(
            TreeForeignNode gitNode,
            TreeNode plasticAncestorNode,
            bool bIsSameRevision,
            TreeChangedNode plasticParentChgNode)
        {
            if (gitNode.IsLink)
            {
                if (plasticAncestorNode == null)
                    return mChgNodeBuilder.BuildAddedXlinkNode(
                        (TreeForeignXlink)gitNode);

                // The ancestor's current xlink is read from its tree node so the changed xlink
                // node can compare old and new targets.
                return mChgNodeBuilder.BuildChangedXlinkNode(
                    (TreeForeignXlink)gitNode,
                    XlinkTreeNode.GetXlink(plasticAncestorNode));
            }

            // An added node is placed under the parent changed node's path, which the builder
            // needs to name the new item.
            if (plasticAncestorNode == null)
                return mChgNodeBuilder.BuildAddedNode(
                    gitNode,
                    plasticParentChgNode.GetCmPath());

            if (bIsSameRevision)
            {
                if (!GitFsProtectionChangedChecker.IsFsProtectionChanged(
                    gitNode, plasticAncestorNode))
                    return null;

                return mChgNodeBuilder.BuildChangedFsProtectionOnlyNode(
                    gitNode, plasticAncestorNode.RevInfo);
            }

            return mChgNodeBuilder.BuildChangedNode(
                gitNode, plasticAncestorNode.RevInfo);
        }

        /// <summary>
        /// Builds the result node for a child. With no change, the ancestor is reused and its whole
        /// subtree is marked as loaded. Otherwise a new node is built from the changed node,
        /// wrapped as an xlink if needed, and registered against that changed node.
        /// </summary>
        TreeNode CalculatePlasticTreeNode(
            TreeNode plasticAncestorNode,
            TreeChangedNode chgNode,
            bool bIsSameRevision)
        {
            if (chgNode == null)
            {
                mLoadedItemsChecker.AddLoadedSubtreeItems(plasticAncestorNode);
                return plasticAncestorNode;
            }

            TreeNode result = new TreeNode(
                chgNode.Name, chgNode.RevInfo, chgNode.ItemFSProtection);

            if (chgNode.Xlinked)
                result = new XlinkTreeNode(result, chgNode.Xlink);

            mResultNodeByChgNode.Add(chgNode, result);

            // For a changed revision, or an ancestor with no children, the new node is returned
            // childless; the walk fills it later. Added nodes are not marked as loaded because
            // they have no existing revision.
            if (!bIsSameRevision || !plasticAncestorNode.HasChildren)
            {
                if (!chgNode.Added)
                    mLoadedItemsChecker.AddLoadedItem(chgNode.RevInfo);

                return result;
            }

            // A same-revision directory whose only change is file-system protection keeps the
            // ancestor's children as they are. The walk will not descend into it, so its subtree
            // is marked as loaded here.
            foreach (TreeNode child in plasticAncestorNode.Children)
            {
                result.AddChildWithoutChecks(child);
            }

            mLoadedItemsChecker.AddLoadedSubtreeItems(result);

            return result;
        }

        /// <summary>
        /// The four parallel nodes for one directory in the walk. The ancestor node is null for a
        /// directory that was added in Git.
        /// </summary>
        class DirectoryInfo
        {
            internal TreeForeignNode GitNode;
            internal readonly TreeNode PlasticResultNode;
            internal readonly TreeChangedNode PlasticChangedNode;
            internal readonly TreeNode PlasticAncestorNode;

            internal DirectoryInfo(
                TreeForeignNode gitNode,
                TreeNode plasticAncestorNode,
                TreeNode plasticResultNode,
                TreeChangedNode plasticChgNode)
            {
                GitNode = gitNode;
                PlasticResultNode = plasticResultNode;
                PlasticChangedNode = plasticChgNode;
                PlasticAncestorNode = plasticAncestorNode;
            }
        }

        /// <summary>
        /// The revision translator and xlink translator are shared by all helpers. The references
        /// retriever is shared by the changed-node builder and the resolving of reference
        /// directories during the walk.
        /// </summary>
        GitTreePuller(
            IRevisionTranslator revTranslator,
            IRevisionTreeRetriever plasticRevTreeRetriever,
            IPlasticCachedDownloader plasticDataDownloader,
            IGitCachedDataPuller dataPuller,
            IGitXlinkTranslator xlinkTranslator,
            ITreeLoader plasticCsetTreeLoader)
        {
            mPlasticDataDownloader = plasticDataDownloader;
            mPlastCsetTreeLoader = plasticCsetTreeLoader;
            mRevTranslator = revTranslator;
            mXlinkTranslator = xlinkTranslator;

            mSameRevisionChecker = new GitSameRevisionChecker(revTranslator);

            mGitReferencesTreeRetriever = new GitReferencesTreeRetriever(
                revTranslator,
                plasticRevTreeRetriever,
                xlinkTranslator);

            mChgNodeBuilder = new GitChgNodeBuilder(
                dataPuller, mGitReferencesTreeRetriever,
                plasticDataDownloader, xlinkTranslator);
        }

        readonly IRevisionTranslator mRevTranslator;
        readonly GitSameRevisionChecker mSameRevisionChecker;
        readonly GitChgNodeBuilder mChgNodeBuilder;
        readonly GitReferencesTreeRetriever mGitReferencesTreeRetriever;
        /// <summary>
        /// Keyed by reference identity, so two changed nodes that compare equal still map to their
        /// own result nodes.
        /// </summary>
        readonly Dictionary<TreeChangedNode, TreeNode> mResultNodeByChgNode =
            new Dictionary<TreeChangedNode, TreeNode>(TreeChangedNodeReferenceComparer.Default);

        /// <summary>
        /// The Git revision of every changed node built from a Git node, the root included. The
        /// same-Git-revision and merge-source matchers read it.
        /// </summary>
        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode =
            new Dictionary<TreeChangedNode, string>(TreeChangedNodeReferenceComparer.Default);

        /// <summary>
        /// Collects the revisions and subtrees already present in the result, so that later steps
        /// can tell what is already available.
        /// </summary>
        readonly PlasticLoadedItemsChecker mLoadedItemsChecker =
            new PlasticLoadedItemsChecker();

        readonly IPlasticCachedDownloader mPlasticDataDownloader;
        readonly ITreeLoader mPlastCsetTreeLoader;
        readonly IGitXlinkTranslator mXlinkTranslator;
    }
}

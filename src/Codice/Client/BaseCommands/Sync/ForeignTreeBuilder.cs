/*
 * Converts a repository tree into a foreign tree of directories, blobs, references and xlinks for
 * Git export. Each builder remembers which revision ids it has already emitted. A revision seen
 * again, in this tree or in a later tree built by the same instance, becomes a reference to its
 * stored foreign mapping instead of being built again; Git server mode switches that memory off.
 * Files are fetched to disk through the downloader, and the disk paths of symlink files found
 * during a build are exposed through Symlinks. The root of the zero changeset is handled on its
 * own path, as an empty directory or a reference to its mapping.
 */
using System.Collections.Generic;
using System.IO;
using System;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class ForeignTreeBuilder
    {
        /// <summary>
        /// Collects data from one pass over the tree: the revision ids of reference nodes during
        /// the walk, and the disk paths of symlink blobs during the build.
        /// </summary>
        class PartialTreeWalkSummary
        {
            internal List<long> References = new List<long>();
            internal List<string> SymlinkList = new List<string>();
        }

        public interface IFileDownloader
        {
            string GetDiskFile(RevisionInfo revInfo);
        }

        /// <summary>
        /// Disk paths of the symlink files from the last BuildForeignTree call that was not for the
        /// zero changeset. It is null before any such call.
        /// </summary>
        public List<string> Symlinks { get { return mSymlinks; } }

        /// <summary>
        /// Builds an instance with no storage, no downloader and a zero-root id of -1.
        /// </summary>
        public static ForeignTreeBuilder BuildForTesting(
            GitXlinkTranslator xlinkTranslator)
        {
            return new ForeignTreeBuilder(
                null, xlinkTranslator, null, -1, "testing");
        }

        public static ForeignTreeBuilder BuildForGitSync(
            SyncStorage readonlyStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            return new ForeignTreeBuilder(
                readonlyStorage, xlinkTranslator, downloader, zeroRootRev, repName);
        }

        /// <summary>
        /// Same as the Git sync builder, but with the already-processed cache disabled, so every
        /// revision is built in full.
        /// </summary>
        public static ForeignTreeBuilder BuildForGitServer(
            SyncStorage readonlyStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            ForeignTreeBuilder result = new ForeignTreeBuilder(
                readonlyStorage, xlinkTranslator, downloader, zeroRootRev, repName);

            result.mbGitServerMode = true;

            return result;
        }

        /// <summary>
        /// Used as a set of the revision ids already emitted; its values are always null.
        /// </summary>
        Dictionary<long, object> mRevsCache = new Dictionary<long, object>();

        ForeignTreeBuilder(
            SyncStorage readonlyStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            mReadonlySyncStorage = readonlyStorage;
            mXlinkTranslator = xlinkTranslator;
            mDownloader = downloader;
            mZeroRootRev = zeroRootRev;
            mRepName = repName;
        }

        /// <summary>
        /// The summary's symlink list is published before the build and filled during it, so
        /// Symlinks holds the full list once this method returns.
        /// </summary>
        public TreeForeignNode BuildForeignTree(TreeNode tree)
        {
            if (IsZeroCsetTree(tree))
                return BuildForeignTreeForZeroCset(tree);

            PartialTreeWalkSummary summary = new PartialTreeWalkSummary();

            WalkPartialTree(tree, summary);

            mSymlinks = summary.SymlinkList;

            return DoBuildForeignTree(tree, summary);
        }
        
        /// <summary>
        /// Depth-first walk that records reference nodes and descends into neither references nor
        /// files.
        /// </summary>
        void WalkPartialTree(TreeNode node, PartialTreeWalkSummary summary)
        {
            if (ReferenceTreeNode.IsReference(node))
            {
                summary.References.Add(ReferenceTreeNode.GetRevisionId(node));
                return;
            }

            if (!node.IsDirectory() || !node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                WalkPartialTree(child, summary);
            }
        }

        /// <summary>
        /// Iterative depth-first build using two stacks kept in step: each repository node popped
        /// is paired with the foreign node that its children are attached to.
        /// </summary>
        TreeForeignNode DoBuildForeignTree(
            TreeNode tree, PartialTreeWalkSummary summary)
        {
            Stack<TreeNode> parentNodes = new Stack<TreeNode>();
            Stack<TreeForeignNode> foreignParentNodes = new Stack<TreeForeignNode>();

            TreeForeignNode node = BuildForeignNode(tree, summary);

            // A root that is a reference or has no children needs no walk.
            if (ReferenceTreeNode.IsReference(tree) || !tree.HasChildren)
                return node;

            parentNodes.Push(tree);
            foreignParentNodes.Push(node);

            while (parentNodes.Count > 0)
            {
                TreeNode currentParent = parentNodes.Pop();

                TreeForeignNode currentForeignParent = foreignParentNodes.Pop();

                foreach (TreeNode child in currentParent.Children)
                {
                    // Xlinks are translated with the changeset of the root tree, not that of the
                    // child. A null translation drops the child.
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        TreeForeignNode foreignXlinknode = BuildForeignXlinkNode(
                            child, tree.RevInfo.Changeset);

                        if (foreignXlinknode != null)
                            currentForeignParent.AddChild(foreignXlinknode);
                        continue;
                    }

                    TreeForeignNode foreignChild = BuildForeignNode(child, summary);

                    if (foreignChild == null)
                        continue;

                    currentForeignParent.AddChild(foreignChild);

                    // Reference nodes, including revisions already built earlier, and nodes
                    // without children are not expanded. A repeated subtree is therefore emitted
                    // once and only referenced afterwards.
                    if (foreignChild.IsReference || !child.HasChildren)
                        continue;

                    parentNodes.Push(child);
                    foreignParentNodes.Push(foreignChild);
                }
            }

            return node;
        }

        TreeForeignXlink BuildForeignXlinkNode(
            TreeNode targetChild, long cset)
        {
            if (mXlinkTranslator == null)
                return null;

            return mXlinkTranslator.GetForeignXlinkNode(
                    XlinkTreeNode.GetXlink(targetChild), mRepName, cset);
        }

        /// <summary>
        /// Has four outcomes. A reference node maps its revision id to the stored foreign revision,
        /// and so does a revision already processed. A new file is fetched to disk and becomes a
        /// blob, with symlinks recorded. A new directory becomes an empty node that is not a
        /// reference, and DoBuildForeignTree adds its children.
        /// </summary>
        TreeForeignNode BuildForeignNode(
            TreeNode node, PartialTreeWalkSummary summary)
        {
            if (ReferenceTreeNode.IsReference(node))
            {
                long revId = ReferenceTreeNode.GetRevisionId(node);
                string foreignRevision = mReadonlySyncStorage.GetRevisionMapping(revId);

                // Marking the referenced revision sends later occurrences of the same id down the
                // already-processed path.
                SetAsAlreadyProcessed(revId);
                return new TreeForeignNode(foreignRevision, node.Name,
                    GetForeignMode(node), true);
            }

            if(IsAlreadyProcessed(node.RevInfo.Id))
            {
                string foreignRevisionMapping = mReadonlySyncStorage.GetRevisionMapping(node.RevInfo.Id);
                return new TreeForeignNode(foreignRevisionMapping, node.Name,
                    GetForeignMode(node), true);
            }

            // The revision is marked before it is built, so a repeated id later in the walk
            // becomes a reference.
            SetAsAlreadyProcessed(node.RevInfo.Id);

            TreeForeignNode.Mode foreignMode = GetForeignMode(node);

            if (!node.IsDirectory())
            {
                string diskServerData = mDownloader.GetDiskFile(node.RevInfo);

                if (foreignMode == TreeForeignNode.Mode.Symlink)
                    summary.SymlinkList.Add(diskServerData);

                return new TreeForeignBlob(node.Name, foreignMode, diskServerData);
            }

            return new TreeForeignNode(null, node.Name, foreignMode, false);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: directory; symlink by revision
        /// type; then the executable, group-writable and link bits of the protection; otherwise a
        /// plain file. A node that is both executable and group-writable is reported as executable.
        /// </summary>
        internal static TreeForeignNode.Mode GetForeignMode(TreeNode node)
        {
            if (node.IsDirectory())
                return TreeForeignNode.Mode.Directory;

            // A reference node keeps its type apart from RevInfo, so the type is read through
            // ReferenceTreeNode.
            EnumRevisionType revType = ReferenceTreeNode.IsReference(node) ? ReferenceTreeNode.GetRevisionType(node) :
                node.RevInfo.Type;

            if (revType == EnumRevisionType.enSymLink)
                return TreeForeignNode.Mode.Symlink;

            if (FSProtectionConverter.IsExecutable(node.ItemFSProtection))
                return TreeForeignNode.Mode.ExecutableFile;

            if (FSProtectionConverter.IsGroupWritable(node.ItemFSProtection))
                return TreeForeignNode.Mode.NonExecutableGroupWritableFile;

            if (FSProtectionConverter.IsLink(node.ItemFSProtection))
                return TreeForeignNode.Mode.Link;

            return TreeForeignNode.Mode.NonExecutableFile;
        }

        /// <summary>
        /// True when the root, or the revision a reference root points to, is the root revision of
        /// the zero changeset.
        /// </summary>
        bool IsZeroCsetTree(TreeNode tree)
        {
            long revId = ReferenceTreeNode.IsReference(tree) ?
                ReferenceTreeNode.GetRevisionId(tree) : tree.RevInfo.Id;

            return revId == mZeroRootRev;
        }

        /// <summary>
        /// The zero root is always an unnamed directory. It comes back as a reference only when it
        /// is a reference or already processed and a foreign mapping exists. Otherwise it is marked
        /// processed and returned as a new empty directory, with no children added.
        /// </summary>
        TreeForeignNode BuildForeignTreeForZeroCset(
            TreeNode tree)
        {
            string foreignRevision = mReadonlySyncStorage.GetRevisionMapping(mZeroRootRev);

            string name = string.Empty;
            TreeForeignNode.Mode mode = TreeForeignNode.Mode.Directory;

            bool bIsReference = ReferenceTreeNode.IsReference(tree) ||
                IsAlreadyProcessed(mZeroRootRev);
            if (bIsReference && !ForeignRevision.IsNullOrEmpty(foreignRevision))
                return new TreeForeignNode(foreignRevision, name, mode, true);

            SetAsAlreadyProcessed(mZeroRootRev);

            return new TreeForeignNode(null, name, mode, false);
        }

        /// <summary>
        /// In Git server mode nothing counts as processed and nothing is recorded.
        /// </summary>
        bool IsAlreadyProcessed(long revId)
        {
            if (mbGitServerMode)
                return false;

            return mRevsCache.ContainsKey(revId);
        }

        void SetAsAlreadyProcessed(long revId)
        {
            if (mbGitServerMode)
                return;

            mRevsCache[revId] = null;
        }

        long mZeroRootRev;
        GitXlinkTranslator mXlinkTranslator;
        IFileDownloader mDownloader;
        SyncStorage mReadonlySyncStorage;
        List<string> mSymlinks;
        string mRepName;
        bool mbGitServerMode;
    }
}

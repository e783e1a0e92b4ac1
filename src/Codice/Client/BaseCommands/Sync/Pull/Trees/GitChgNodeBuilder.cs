/*
 * Builds the changed-node entries (TreeChangedNode and TreeMovedNode) that describe how a Git tree
 * differs from the Plastic tree during a pull, and attaches check-in data to each one saying where
 * its content comes from. The Build methods create added, changed, deleted and xlink nodes. The
 * Convert methods rewrite nodes that already sit in a tree, for example by pairing a deleted node
 * with a copied or added one into a linked MovedSrc/MovedDst pair; they swap nodes under the same
 * parent and carry children across. File content is described in one of three ways:
 * GitPullerNewDataCheckinData points at a file on disk, GitPullerReusedRevisionCheckinData points
 * at an existing Plastic revision found through the Git reference retriever, and plain
 * CheckinItemData copies the hash and size of an existing revision. Added items take their ids
 * from a sequencer held by each builder instance.
 */
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using System;
using Codice.CM.Common;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.Commands.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitChgNodeBuilder
    {
        /// <summary>
        /// Stores the four collaborators as given, without null checks. The Git puller supplies
        /// pulled file data on disk, the reference retriever maps Git nodes to existing Plastic
        /// revisions, the Plastic downloader gives disk paths for those revisions, and the
        /// translator turns Git link nodes into Plastic xlinks.
        /// </summary>
        public GitChgNodeBuilder(
            IGitCachedDataPuller gitDataPuller,
            GitReferencesTreeRetriever referencesTreeRetriever,
            IPlasticCachedDownloader plasticDataDownloader,
            IGitXlinkTranslator xlinkTranslator)
        {
            mGitDataPuller = gitDataPuller;
            mReferencesTreeRetriever = referencesTreeRetriever;
            mPlasticDataDownloader = plasticDataDownloader;
            mXlinkTranslator = xlinkTranslator;
        }

        /// <summary>
        /// Creates an added node with no revision info whose only payload is the xlink built by the
        /// translator. It returns null instead of a node when the translator yields no xlink, so
        /// callers must handle a null result.
        /// </summary>
        public TreeChangedNode BuildAddedXlinkNode(
            Foreign.TreeForeignXlink gitNode)
        {
            TreeChangedNode node = new TreeChangedNode(
                    gitNode.Name,
                    null,
                    TreeNodeStatus.Added);

            node.CheckedOut = true;

            node.Xlink = mXlinkTranslator.GetNewXlink(gitNode);

            if (node.Xlink == null)
                return null;

            return node;
        }

        /// <summary>
        /// Has the same shape as BuildAddedXlinkNode but uses Normal status, and the translator
        /// also receives the existing xlink so it can produce the edited one. A null translation
        /// again yields null.
        /// </summary>
        public TreeChangedNode BuildChangedXlinkNode(
            Foreign.TreeForeignXlink gitNode, Xlink xlink)
        {
            TreeChangedNode node = new TreeChangedNode(
                    gitNode.Name,
                    null,
                    TreeNodeStatus.Normal);

            node.CheckedOut = true;

            node.Xlink = mXlinkTranslator.GetEditedXlink(gitNode, xlink);

            if (node.Xlink == null)
                return null;

            return node;
        }

        /// <summary>
        /// Chooses how to represent a new Git item, in priority order. If the reference retriever
        /// finds an existing Plastic revision, the node reuses that revision's content. Otherwise a
        /// Git reference is rejected, and anything else becomes a plain added directory or a file
        /// whose content is pulled from Git.
        /// </summary>
        public TreeChangedNode BuildAddedNode(
            Foreign.TreeForeignNode gitNode, string parentPath)
        {
            RevisionInfo reusedRevision =
                mReferencesTreeRetriever.GetRevisionFromGitReferenceNode(gitNode);

            if (reusedRevision != null)
                return BuildAddedFromReusedRevision(
                    gitNode, reusedRevision);

            // Reference nodes are only supported when a found revision backs them; otherwise the
            // pull stops with NotSupportedException naming the Git revision.
            if (gitNode.IsReference)
                throw new NotSupportedException(string.Format(
                    "The revision for the git reference {0} cannot be found",
                    gitNode.Revision));

            if (gitNode.IsDirectory)
                return BuildAddedDirectoryNode(gitNode);

            // parentPath matters only for files, where it forms the item path used for binary
            // prediction.
            return BuildAddedFileNode(gitNode, parentPath);
        }

        /// <summary>
        /// Builds a changed node whose content stays the same. It keeps revInfo, and its check-in
        /// data copies revInfo's hash and size, so nothing is pulled; only the protection is
        /// recomputed from the Git mode.
        /// </summary>
        public TreeChangedNode BuildChangedFsProtectionOnlyNode(
            Foreign.TreeForeignNode gitNode, RevisionInfo revInfo)
        {
            TreeChangedNode chgNode = new TreeChangedNode(
                gitNode.Name, revInfo, TreeNodeStatus.Normal);

            chgNode.CheckedOut = true;

            chgNode.ItemFSProtection = GitFsProtectionConverter.GetFsProtection(
                gitNode.Type);

            chgNode.CheckinData = BuildCheckinCopiedData(
                revInfo.Type, chgNode.ItemFSProtection,
                revInfo.Hash, revInfo.Size);

            return chgNode;
        }

        /// <summary>
        /// Works out where a changed item's new content comes from, taking into account whether the
        /// Git node maps to an existing revision and whether that revision belongs to this same
        /// item.
        /// </summary>
        public TreeChangedNode BuildChangedNode(
            Foreign.TreeForeignNode gitNode, RevisionInfo revInfo)
        {
            TreeChangedNode chgNode = new TreeChangedNode(
                gitNode.Name, revInfo, TreeNodeStatus.Normal);

            // A changed directory gets only typed directory check-in data and, unlike files, is
            // not marked checked out.
            if (gitNode.IsDirectory)
            {
                chgNode.CheckinData = BuildDirectoryCheckinData();
                return chgNode;
            }

            chgNode.CheckedOut = true;

            chgNode.ItemFSProtection = GitFsProtectionConverter.GetFsProtection(
                gitNode.Type);

            RevisionInfo reusedRevision = mReferencesTreeRetriever
                .GetRevisionFromGitReferenceNode(gitNode);

            // No existing revision matches the Git content. A reference cannot proceed; any other
            // file has its data pulled from Git under the node's current revision type.
            if (reusedRevision == null)
            {
                if (gitNode.IsReference)
                    throw new NotSupportedException(string.Format(
                        "The revision for the git reference {0} cannot be found",
                        gitNode.Revision));

                chgNode.CheckinData = BuildCheckinNewData(
                    revInfo.Type,
                    chgNode.ItemFSProtection,
                    mGitDataPuller.GetFile(gitNode.Revision));
                return chgNode;
            }

            // The match belongs to a different item. Ordinary Git files still pull their own data.
            // Only a reference takes the other item's content, through the path the Plastic
            // downloader gives for it, and keeps that revision's type and size.
            if (reusedRevision.ItemId != revInfo.ItemId)
            {
                if (!gitNode.IsReference)
                {
                    chgNode.CheckinData = BuildCheckinNewData(
                        revInfo.Type,
                        chgNode.ItemFSProtection,
                        mGitDataPuller.GetFile(gitNode.Revision));
                    return chgNode;
                }

                chgNode.CheckinData = BuildCheckinNewData(
                    reusedRevision.Type,
                    chgNode.ItemFSProtection,
                    reusedRevision.Size,
                    mPlasticDataDownloader.GetDataDiskPath(
                        reusedRevision));
                return chgNode;
            }

            // The match is a revision of this same item, so the node is turned into a copy: its
            // current revision is recorded as replaced and it takes the reused revision's info,
            // hash and size.
            ConvertChangedToReplaced(chgNode, reusedRevision);

            return chgNode;
        }

        /// <summary>
        /// Mirrors the Plastic ancestor node with Deleted status. It carries the ancestor's
        /// revision, protection and the xlink that XlinkTreeNode reads from it, which the move
        /// conversions below rely on when pairing it with an addition or copy.
        /// </summary>
        public TreeChangedNode BuildDeletedNode(
            TreeNode plasticAncestorNode)
        {
            TreeChangedNode chgNode = new TreeChangedNode(
                plasticAncestorNode.Name,
                plasticAncestorNode.RevInfo,
                TreeNodeStatus.Deleted);

            chgNode.Xlink = XlinkTreeNode.GetXlink(plasticAncestorNode);

            chgNode.ItemFSProtection = plasticAncestorNode.ItemFSProtection;

            return chgNode;
        }

        /// <summary>
        /// Expects check-in data of type GitPullerReusedRevisionCheckinData, as
        /// BuildAddedFromReusedRevision produces; the direct cast throws for any other type. The
        /// node becomes a copy of the reused revision, adopting its revision info, and its data
        /// becomes copied hash and size under the node's existing protection.
        /// </summary>
        public void ConvertReusedRevisionAddedToCopied(TreeChangedNode chgNode)
        {
            chgNode.Status = TreeNodeStatus.Copied;

            GitPullerReusedRevisionCheckinData reusedCheckinData =
                (GitPullerReusedRevisionCheckinData)chgNode.CheckinData;

            chgNode.RevInfo = reusedCheckinData.ReusedRevision;

            chgNode.CheckinData = BuildCheckinCopiedData(
                chgNode.RevInfo.Type,
                chgNode.ItemFSProtection,
                chgNode.RevInfo.Hash,
                chgNode.RevInfo.Size);
        }

        /// <summary>
        /// The node stays Added but stops referring to the reused revision. Directories get plain
        /// directory data, and files get new data read from the reused revision's downloaded file.
        /// </summary>
        public void ConvertReusedRevisionAddedToNormalAdd(TreeChangedNode chgNode)
        {
            GitPullerReusedRevisionCheckinData reusedRevision =
                (GitPullerReusedRevisionCheckinData)chgNode.CheckinData;

            if (chgNode.IsDirectory())
            {
                chgNode.CheckinData = BuildDirectoryCheckinData();
                return;
            }

            chgNode.CheckinData = BuildCheckinNewDataFromReusedRevision(
                reusedRevision);
        }

        /// <summary>
        /// Merges a deleted node and a copied node into a MovedSrc/MovedDst pair placed where the
        /// two original nodes were. Both sides start with the deleted node's revision; the
        /// destination takes the copied node's checkout flag, protection and check-in data.
        /// </summary>
        public TreeMovedNode ConvertDeletedPlusCopiedToMoved(
            TreeChangedNode deleted, TreeChangedNode copied)
        {
            TreeMovedNode src = new TreeMovedNode(
                deleted.Name,
                deleted.RevInfo,
                TreeNodeStatus.MovedSrc);

            TreeMovedNode dst = new TreeMovedNode(
                copied.Name,
                deleted.RevInfo,
                TreeNodeStatus.MovedDst);

            dst.CheckedOut = copied.CheckedOut;
            dst.ItemFSProtection = copied.ItemFSProtection;
            dst.CheckinData = copied.CheckinData;

            // Each side points at the other. ConvertMovedToNormal later reaches the source from
            // the destination through GetSource.
            dst.SetMoveReference(src);
            src.SetMoveReference(dst);

            // Both swaps happen in the parents of the original nodes, so those nodes must already
            // be attached to a tree.
            ReplaceNode(deleted, src);
            ReplaceNode(copied, dst);

            // For directories, the children of both old nodes are attached under the destination,
            // so changes found under either path are kept.
            if (dst.IsDirectory())
            {
                CopyChildrenWithoutChecks(deleted, dst);
                CopyChildrenWithoutChecks(copied, dst);
                return dst;
            }

            // A file stays checked out only if more than its path changed: the protection differs
            // between the two sides, or its check-in data brings new or reused content. Data that
            // just copies a hash and size does not keep it checked out.
            if (dst.CheckedOut)
            {
                dst.CheckedOut = deleted.ItemFSProtection
                    != copied.ItemFSProtection ||
                        dst.CheckinData is GitPullerNewDataCheckinData ||
                        dst.CheckinData is GitPullerReusedRevisionCheckinData;
            }

            // The same revision id on both sides means a pure move. Otherwise the destination
            // records the deleted revision as replaced and takes the copied revision's info. For
            // example, deleted rev 10 and copied rev 12 give a MovedDst of rev 12 that replaces
            // rev 10.
            if (deleted.RevInfo.Id == copied.RevInfo.Id)
                return dst;

            dst.SetAsReplaced(deleted.RevInfo);
            dst.UpdateRevisionInfo(copied.RevInfo);

            return dst;
        }

        /// <summary>
        /// Works like ConvertDeletedPlusCopiedToMoved, but the destination comes from an added
        /// node. It is checked out when it is a directory, when the caller reports modified
        /// content, or when the protections differ, and it takes the added node's protection.
        /// </summary>
        public TreeMovedNode ConvertDeletedPlusAddedToMoved(
            TreeChangedNode deleted, TreeChangedNode added,
            bool bIsModifiedFileContent)
        {
            TreeMovedNode src = new TreeMovedNode(
                deleted.Name, deleted.RevInfo, TreeNodeStatus.MovedSrc);

            TreeMovedNode dst = new TreeMovedNode(
                added.Name, deleted.RevInfo, TreeNodeStatus.MovedDst);

            dst.CheckedOut = dst.IsDirectory() ||
                bIsModifiedFileContent ||
                deleted.ItemFSProtection != added.ItemFSProtection;
            dst.ItemFSProtection = added.ItemFSProtection;

            dst.SetMoveReference(src);
            src.SetMoveReference(dst);

            ReplaceNode(deleted, src);
            ReplaceNode(added, dst);

            if (dst.IsDirectory())
            {
                dst.CheckinData = BuildDirectoryCheckinData();
                CopyChildrenWithoutChecks(deleted, dst);
                CopyChildrenWithoutChecks(added, dst);
                return dst;
            }

            // An added node without check-in data leaves the destination without any as well.
            if (added.CheckinData == null)
                return dst;

            // When the content is unchanged, the moved file takes the deleted revision's hash and
            // size under the new protection, and the added node's data is dropped.
            if (!bIsModifiedFileContent)
            {
                dst.CheckinData = BuildCheckinCopiedData(
                    deleted.RevInfo.Type,
                    dst.ItemFSProtection,
                    deleted.RevInfo.Hash,
                    deleted.RevInfo.Size);
                return dst;
            }

            // When the content changed, the destination takes over the added node's data. If that
            // data refers to a reused revision, HandleReusedRevisionOnConvertedNode decides
            // between copying it and adding it as new content.
            dst.CheckinData = added.CheckinData;

            GitPullerReusedRevisionCheckinData reusedRevision =
                dst.CheckinData as GitPullerReusedRevisionCheckinData;

            if (reusedRevision == null)
                return dst;

            HandleReusedRevisionOnConvertedNode(dst, reusedRevision);

            return dst;
        }

        /// <summary>
        /// Undoes a move pair. The source is removed from its parent, and the destination is
        /// replaced by a Normal node with the same revision, checkout flag, protection and check-in
        /// data. A destination marked Replaced becomes a Copied node that keeps the replaced
        /// revision, and directory children are carried over.
        /// </summary>
        public TreeChangedNode ConvertMovedToNormal(TreeMovedNode dst)
        {
            TreeMovedNode src = dst.GetSource();

            src.Parent.RemoveChild(src);

            TreeChangedNode chgNode = new TreeChangedNode(
                dst.Name,
                dst.RevInfo,
                TreeNodeStatus.Normal);

            chgNode.CheckedOut = dst.CheckedOut;
            chgNode.ItemFSProtection = dst.ItemFSProtection;
            chgNode.CheckinData = dst.CheckinData;

            if (dst.Replaced)
            {
                chgNode.Status = TreeNodeStatus.Copied;
                chgNode.SetAsReplaced(dst.ReplacedRevInfo);
            }

            ReplaceNode(dst, chgNode);

            if (!dst.IsDirectory())
                return chgNode;

            CopyChildrenWithoutChecks(dst, chgNode);
            return chgNode;
        }

        /// <summary>
        /// Replaces the node's xlink with a clone of the copied xlink but keeps the ChangesetGuid
        /// the node already had. The node must therefore already carry an xlink.
        /// </summary>
        internal void ConvertAddedXlinkToCopiedXlink(
            TreeChangedNode chgNode, Xlink copiedXlink)
        {
            Xlink chgNewXlink = copiedXlink.CloneXlink();
            chgNewXlink.ChangesetGuid = chgNode.Xlink.ChangesetGuid;
            chgNode.Xlink = chgNewXlink;
        }

        /// <summary>
        /// The order matters: the current revision is saved as replaced before ConvertToCopied
        /// overwrites the revision info with the copied one.
        /// </summary>
        internal void ConvertChangedToReplaced(
            TreeChangedNode chgNode,
            RevisionInfo copiedRevision)
        {
            chgNode.SetAsReplaced(chgNode.RevInfo);
            ConvertToCopied(chgNode, copiedRevision);
        }

        /// <summary>
        /// Without content changes, the node becomes a plain copy of copiedRevision. With changes,
        /// it still takes copiedRevision's info and type but keeps its own check-in data, which
        /// must be set. Reused-revision data is then resolved against the new revision info.
        /// </summary>
        internal void ConvertAddedToCopied(
            TreeChangedNode added,
            RevisionInfo copiedRevision,
            bool bIsModifiedFileContent)
        {
            if (!bIsModifiedFileContent)
            {
                ConvertToCopied(added, copiedRevision);
                return;
            }

            added.Status = TreeNodeStatus.Copied;
            added.UpdateRevisionInfo(copiedRevision);
            added.CheckinData.Type = copiedRevision.Type;

            GitPullerReusedRevisionCheckinData reusedRevision =
                added.CheckinData as GitPullerReusedRevisionCheckinData;

            if (reusedRevision == null)
                return;

            HandleReusedRevisionOnConvertedNode(added, reusedRevision);
        }

        /// <summary>
        /// Compares the reused revision with the node's current revision. A different item means
        /// the content is added as new data from the downloaded file. The same item means a copy of
        /// its hash and size, and if the revision also differs, the current one is marked replaced
        /// and the reused one becomes the node's revision. Example: a node at item 5 rev 20 with a
        /// reused item 5 rev 18 ends up with copied data, replaced rev 20 and current rev 18.
        /// </summary>
        void HandleReusedRevisionOnConvertedNode(
            TreeChangedNode chg,
            GitPullerReusedRevisionCheckinData reusedRevision)
        {
            if (reusedRevision.ReusedRevision.ItemId != chg.RevInfo.ItemId)
            {
                chg.CheckinData = BuildCheckinNewDataFromReusedRevision(
                    reusedRevision);
                return;
            }

            chg.CheckinData = BuildCheckinCopiedData(
                reusedRevision.Type,
                reusedRevision.ItemFSProtection,
                reusedRevision.Hash,
                reusedRevision.Size);

            if (reusedRevision.ReusedRevision.Id == chg.RevInfo.Id)
                return;

            chg.SetAsReplaced(chg.RevInfo);
            chg.UpdateRevisionInfo(reusedRevision.ReusedRevision);
        }

        /// <summary>
        /// Turns reused-revision data into new data read from the file the Plastic downloader
        /// provides for that revision, keeping the reused data's type, protection and size.
        /// </summary>
        GitPullerNewDataCheckinData BuildCheckinNewDataFromReusedRevision(
            GitPullerReusedRevisionCheckinData reusedRevCiData)
        {
            string diskPath = mPlasticDataDownloader.GetDataDiskPath(
                reusedRevCiData.ReusedRevision);

            GitPullerNewDataCheckinData ciDataResult = BuildCheckinNewData(
                reusedRevCiData.Type,
                reusedRevCiData.ItemFSProtection,
                reusedRevCiData.Size,
                diskPath);

            // the disk file might take hours for huge files, we want to be
            // sure we don't brake the hash if it changes
            ciDataResult.Hash = reusedRevCiData.ReusedRevision.Hash;

            return ciDataResult;
        }

        /// <summary>
        /// Creates local revision info for an item not yet checked in: an invalid repository, -1 as
        /// the second argument, and an item id drawn from this builder's sequencer.
        /// </summary>
        RevisionInfo BuildAddedRevision(
            Codice.CM.Common.EnumRevisionType revType)
        {
            return LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                Codice.CM.Common.RepId.Invalid,
                -1L,
                mAddedItemSequencer.GeItemId(),
                revType);
        }

        /// <summary>
        /// Directories and symlinks are typed from the Git node. Every other node is text or binary
        /// depending on IsBinary, so a file counts as text only when the prediction says it is not
        /// binary.
        /// </summary>
        Codice.CM.Common.EnumRevisionType GetRevisionType(
            string path,
            Foreign.TreeForeignNode gitNode,
            GitFileData data)
        {
            if (gitNode.IsDirectory)
                return Codice.CM.Common.EnumRevisionType.enDirectory;

            if (gitNode.IsSymlink)
                return Codice.CM.Common.EnumRevisionType.enSymLink;

            if (!IsBinary(path, gitNode.Name, data))
                return Codice.CM.Common.EnumRevisionType.enTextFile;

            return Codice.CM.Common.EnumRevisionType.enBinaryFile;
        }

        /// <summary>
        /// Delegates to PredictFileIsBinary with the item path and the on-disk path of the pulled
        /// data.
        /// </summary>
        bool IsBinary(string path, string name, GitFileData data)
        {
            return PredictFileIsBinary.CheckWithPrediction(
                path,
                data.Path);
        }

        /// <summary>
        /// Pulls the data from Git first because both the type decision and the check-in data need
        /// it. The item path is parentPath, a slash and the name; for example, parent '/src' and
        /// name 'a.c' give '/src/a.c'.
        /// </summary>
        TreeChangedNode BuildAddedFileNode(
            Foreign.TreeForeignNode gitNode,
            string parentPath)
        {
            GitFileData data = mGitDataPuller.GetFile(gitNode.Revision);

            string itemPath = parentPath + "/" + gitNode.Name;

            RevisionInfo newRevision = BuildAddedRevision(
                    GetRevisionType(itemPath, gitNode, data));

            TreeChangedNode chgNode = new TreeChangedNode(
                    gitNode.Name, newRevision, TreeNodeStatus.Added);

            chgNode.CheckedOut = true;

            chgNode.ItemFSProtection = GitFsProtectionConverter.GetFsProtection(
                gitNode.Type);

            chgNode.CheckinData = BuildCheckinNewData(
                newRevision.Type,
                chgNode.ItemFSProtection,
                data);

            return chgNode;
        }

        /// <summary>
        /// New directories need no pulled data, only a local added revision of directory type and
        /// directory check-in data.
        /// </summary>
        TreeChangedNode BuildAddedDirectoryNode(
            Foreign.TreeForeignNode gitNode)
        {
            TreeChangedNode chgNode = new TreeChangedNode(
                    gitNode.Name,
                    BuildAddedRevision(Codice.CM.Common.EnumRevisionType.enDirectory),
                    TreeNodeStatus.Added);

            chgNode.CheckedOut = true;
            chgNode.CheckinData = BuildDirectoryCheckinData();
            return chgNode;
        }

        /// <summary>
        /// The node gets a new local revision of the reused revision's type, while its check-in
        /// data points at the reused revision. Protection is set only for non-directories. The two
        /// ConvertReusedRevisionAdded methods can later turn such a node into a copy or a normal
        /// add.
        /// </summary>
        TreeChangedNode BuildAddedFromReusedRevision(
            Foreign.TreeForeignNode gitNode, RevisionInfo reusedRevision)
        {
            RevisionInfo newRevision = BuildAddedRevision(reusedRevision.Type);

            TreeChangedNode chgNode = new TreeChangedNode(
                    gitNode.Name, newRevision, TreeNodeStatus.Added);

            chgNode.CheckedOut = true;

            if (reusedRevision.Type != Codice.CM.Common.EnumRevisionType.enDirectory)
                chgNode.ItemFSProtection = GitFsProtectionConverter.GetFsProtection(
                    gitNode.Type);

            chgNode.CheckinData = BuildCheckinReusedRevisionData(
                gitNode.Revision,
                reusedRevision,
                chgNode.ItemFSProtection);

            return chgNode;
        }

        /// <summary>
        /// Attaches every child of the source under the target through AddChildWithoutChecks, using
        /// the same child objects rather than copies. A source with no children does nothing.
        /// </summary>
        static void CopyChildrenWithoutChecks(
            TreeChangedNode sourceNode, TreeChangedNode targetNode)
        {
            if (!sourceNode.HasChildren)
                return;

            foreach (TreeChangedNode child in sourceNode.Children)
            {
                targetNode.AddChildWithoutChecks(child);
            }
        }

        /// <summary>
        /// Removes the old node from its parent and adds the new one there. The old node must have
        /// a parent, and its children are not moved here; callers do that with
        /// CopyChildrenWithoutChecks.
        /// </summary>
        static void ReplaceNode(
            TreeChangedNode oldNode, TreeChangedNode newNode)
        {
            TreeChangedNode parent = oldNode.Parent;
            parent.RemoveChild(oldNode);
            parent.AddChildWithoutChecks(newNode);
        }

        /// <summary>
        /// Makes the node a checked-out copy of copiedRevision. Directories get directory data;
        /// anything else copies the revision's hash and size with the node's current protection.
        /// </summary>
        static void ConvertToCopied(
            TreeChangedNode chgNode, RevisionInfo copiedRevision)
        {
            chgNode.Status = TreeNodeStatus.Copied;
            chgNode.CheckedOut = true;
            chgNode.UpdateRevisionInfo(copiedRevision);

            if (copiedRevision.Type == Codice.CM.Common.EnumRevisionType.enDirectory)
            {
                chgNode.CheckinData = BuildDirectoryCheckinData();
                return;
            }

            chgNode.CheckinData = BuildCheckinCopiedData(
                copiedRevision.Type,
                chgNode.ItemFSProtection,
                copiedRevision.Hash,
                copiedRevision.Size);
        }

        /// <summary>
        /// Stores the reused revision itself alongside its type, size and hash, because later
        /// conversions need it to download the content or to compare item and revision ids.
        /// </summary>
        static GitPullerReusedRevisionCheckinData BuildCheckinReusedRevisionData(
            string gitRevision,
            RevisionInfo reusedRevision,
            int itemFSProtection)
        {
            GitPullerReusedRevisionCheckinData ciData =
                new GitPullerReusedRevisionCheckinData();

            ciData.ReusedRevision = reusedRevision;
            ciData.ItemFSProtection = itemFSProtection;
            ciData.Type = reusedRevision.Type;
            ciData.Size = reusedRevision.Size;
            ciData.Hash = reusedRevision.Hash;

            return ciData;
        }

        /// <summary>
        /// Check-in data that points at existing content by hash and size rather than at a file on
        /// disk.
        /// </summary>
        static CheckinItemData BuildCheckinCopiedData(
            Codice.CM.Common.EnumRevisionType revType,
            int itemFsProtection, string hash, long size)
        {
            CheckinItemData ciData = new CheckinItemData();

            ciData.Hash = hash;
            ciData.Size = size;
            ciData.ItemFSProtection = itemFsProtection;
            ciData.Type = revType;

            return ciData;
        }

        /// <summary>
        /// Overload for pulled Git data; it uses the data's size and disk path.
        /// </summary>
        static GitPullerNewDataCheckinData BuildCheckinNewData(
            Codice.CM.Common.EnumRevisionType revType,
            int itemFsProtection, GitFileData data)
        {
            return BuildCheckinNewData(
                revType, itemFsProtection, data.Size, data.Path);
        }

        /// <summary>
        /// Check-in data whose content is the file at dataPath. No hash is set here.
        /// </summary>
        static GitPullerNewDataCheckinData BuildCheckinNewData(
            Codice.CM.Common.EnumRevisionType revType,
            int itemFsProtection, long size, string dataPath)
        {
            GitPullerNewDataCheckinData ciData =
                new GitPullerNewDataCheckinData();

            ciData.DiskPath = dataPath;
            ciData.Size = size;
            ciData.ItemFSProtection = itemFsProtection;
            ciData.Type = revType;

            return ciData;
        }

        /// <summary>
        /// Directory data carries only the type.
        /// </summary>
        static CheckinItemData BuildDirectoryCheckinData()
        {
            CheckinItemData ciData = new CheckinItemData();
            ciData.Type = Codice.CM.Common.EnumRevisionType.enDirectory;
            return ciData;
        }

        /// <summary>
        /// Supplies the item ids for added revisions; each builder instance owns its own sequencer.
        /// </summary>
        readonly LocalItemIdSequencer mAddedItemSequencer = new
            LocalItemIdSequencer();

        readonly Codice.Client.BaseCommands.Sync.Pull.Data.IGitCachedDataPuller 
            mGitDataPuller;
        readonly GitReferencesTreeRetriever mReferencesTreeRetriever;
        readonly Codice.Client.BaseCommands.Sync.Pull.Data.IPlasticCachedDownloader 
            mPlasticDataDownloader;
        readonly Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.IGitXlinkTranslator mXlinkTranslator;
    }

    /// <summary>
    /// Check-in data whose content is read from DiskPath.
    /// </summary>
    public class GitPullerNewDataCheckinData : Codice.CM.Common.Tree.CheckinItemData
    {
        public string DiskPath;
    }

    /// <summary>
    /// Check-in data that stands for the content of an existing revision, held in ReusedRevision
    /// until a conversion turns it into copied or new data.
    /// </summary>
    public class GitPullerReusedRevisionCheckinData : Codice.CM.Common.Tree.CheckinItemData
    {
        public RevisionInfo ReusedRevision;
    }
}

/*
 * Saves to SyncStorage which foreign revision each Plastic revision id stands for. It walks a
 * Plastic tree depth-first, alongside the foreign tree, pairing children by name. When a child has
 * no foreign counterpart, its path is looked up in the reused-to-added map and resolved through
 * storage. Revision ids already mapped by this instance are skipped, including those mapped in
 * earlier calls.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class RevisionTreeMapper : GitChangesetPuller.ICommitTreeMapper
    {
        public RevisionTreeMapper(SyncStorage storage)
        {
            mSyncStorage = storage;
        }

        /// <summary>
        /// Resolution order: the foreign child's own revision, then the reused-to-added map keyed
        /// by path, then the storage mapping of that revision id. It returns null when no step
        /// applies.
        /// </summary>
        public static string GetRevisionMapping(
            TreeForeignNode foreignChild,
            string childPath,
            Dictionary<string, long> reusedToAddedRevs,
            SyncStorage storage)
        {
            if (foreignChild != null)
                return foreignChild.Revision;

            if (reusedToAddedRevs == null)
                return null;

            long revId;

            if (!reusedToAddedRevs.TryGetValue(childPath, out revId))
                return null;

            return storage.GetRevisionMapping(revId);
        }

        public void MapTrees(
            string commit,
            TreeNode tree,
            TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs)
        {
            // A null tree maps nothing.
            if (tree == null)
                return;

            MapTrees(tree, foreignTree, reusedToAddedRevs);
        }

        public void MapTrees(
            TreeNode tree,
            TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs)
        {
            // A reference root is skipped entirely. Otherwise the root is mapped before its
            // children.
            if (ReferenceTreeNode.IsReference(tree))
                return;

            MapRevision(tree.RevInfo.Id, foreignTree.Revision);
            MapNodes(string.Empty, tree, foreignTree, reusedToAddedRevs);
        }

        void MapNodes(
            string path,
            TreeNode tree,
            TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs)
        {
            if (tree.ChildrenCount == 0)
                return;

            // Reference nodes, xlinks and ids mapped already are skipped together with their
            // subtrees. A child that resolves to no revision also skips its subtree.
            foreach (TreeNode child in tree.Children)
            {
                if (ReferenceTreeNode.IsReference(child))
                    continue;

                if (XlinkTreeNode.IsXlinkNode(child))
                    continue;

                if (mRevsMapped.Contains(child.RevInfo.Id))
                    continue;

                TreeForeignNode foreignChild = foreignTree == null ?
                    null : foreignTree.GetChildByName(child.Name);

                // Paths start from an empty root, so a child "src" gives "/src", and its child
                // "a.c" gives "/src/a.c". These are the keys looked up in the reused-to-added map.
                string childPath = path + '/' + child.Name;

                string revisionMapping = GetRevisionMapping(
                    foreignChild, childPath, reusedToAddedRevs, mSyncStorage);

                if (Codice.Foreign.ForeignRevision.IsNullOrEmpty(revisionMapping))
                    continue;

                MapRevision(child.RevInfo.Id, revisionMapping);

                // Recursion continues with the foreign child, which may be null. Deeper children
                // are then resolved only through the reused-to-added map.
                if (child.HasChildren)
                    MapNodes(childPath, child, foreignChild, reusedToAddedRevs);
            }
        }

        void MapRevision(long revId, string revision)
        {
            mRevsMapped.Add(revId);

            mSyncStorage.SaveRevisionMapping(revId, revision);
        }

        SyncStorage mSyncStorage;
        /// <summary>
        /// Grows for the lifetime of the instance, so a revision shared by several trees is saved
        /// once.
        /// </summary>
        HashSet<long> mRevsMapped = new HashSet<long>();
    }
}

/*
 * Streams the revision trees of a list of changesets into a replication package without sending
 * any revision twice. FetchChangesetTrees opens one TreeResolver for the repository and seeds a
 * TreeFetchRevisionCache from the base changeset's tree, if there is one. It then reads each
 * changeset's tree and walks it breadth-first. Revisions not yet cached are cached, reported to
 * the replicator and serialized into the package. Revisions already cached are reported only as
 * references by id, and their subtrees are not walked. The resolver's files are released after
 * every 300 trees read.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data.Replication;
using Codice.CM.Server;
using Codice.CM.Server.Serialization.Replication;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Caches;

namespace DatalayerFs.DataQueries.Replication
{
    /// <summary>
    /// Reads changeset trees through a TreeResolver built from the shared storage caches. No
    /// per-call state is kept between calls to FetchChangesetTrees.
    /// </summary>
    internal class ChangesetTreeReplicator : IBackendTreesFetcher
    {
        internal ChangesetTreeReplicator(
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mTreeCache = treeCache;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// The revision cache lives for this call only, so revisions are deduplicated across all
        /// changesets in csets but not across separate calls. baseChangeset is -1 when there is no
        /// base tree to seed the cache from.
        /// </summary>
        void IBackendTreesFetcher.FetchChangesetTrees(
            RepId repId, 
            List<ChangesetInfo> csets, 
            ITreeRevisionsReplicator replicator,
            PackageWriter packageWriter, long baseChangeset)
        {
            TreeFetchRevisionCache revCache = new TreeFetchRevisionCache();
            using (TreeResolver treeResolver = BuildTreeResolver(repId))
            {
                // A null result, either because there is no base or because its changeset row is
                // missing, is passed to Initialize as it is.
                TreeNode baseChangesetTree = GetBaseChangesetTree(
                    Organizations.GetOrganizationId(mGetOrganizationId),
                    repId, baseChangeset, treeResolver);
                revCache.Initialize(baseChangesetTree);

                int cnt = 0;
                foreach (ChangesetInfo cs in csets)
                {
                    // A changeset whose root revision is already cached shares its whole tree with
                    // one already sent, so the tree is not even read.
                    if (revCache.IsCached(cs.RootRevId))
                    {
                        continue;
                    }

                    // Reading the tree also adds it to the resolver's tree cache (see ReadTree).
                    // The replicator is notified once per tree actually read, never for skipped
                    // changesets.
                    TreeNode cstree = ReadTree(repId, (int)cs.RootRevId, treeResolver);
                    replicator.NotifyNewReadTree();

                    FetchTreeRevisions(cstree, packageWriter, replicator, revCache);

                    // Only trees actually read are counted, so the files are released after the
                    // 300th, 600th and later reads. This holds the resolver's open files within a
                    // bound during long runs.
                    if (++cnt % 300 == 0)
                    {
                        treeResolver.ReleaseFiles();
                    }
                }
            }
        }

        /// <summary>
        /// Walks the tree breadth-first with a queue. A node whose revision is already cached only
        /// emits a reference, and its children are not enqueued, so an unchanged subtree costs a
        /// single reference. A null root or a root without revision info writes nothing.
        /// </summary>
        void FetchTreeRevisions(
            TreeNode root,
            PackageWriter packageWriter,
            ITreeRevisionsReplicator replicator,
            TreeFetchRevisionCache revCache)
        {
            if ((root == null) || (root.RevInfo == null))
                return;

            Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();

            nodesToVisit.Enqueue(root);

            while (nodesToVisit.Count > 0)
            {
                TreeNode node = nodesToVisit.Dequeue();

                if (node.RevInfo == null)
                    continue;

                if (revCache.IsCached(node.RevInfo))
                {
                    replicator.ProcessRevisionReference(node.RevInfo.Id);
                    continue;
                }

                // Caching happens before serializing. A revision met again later in this tree or
                // in a later changeset then becomes a reference instead of a second copy.
                revCache.Cache(node.RevInfo);
                replicator.ProcessRevision(node.RevInfo);

                packageWriter.SerializeTreeNode(node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    nodesToVisit.Enqueue(child); 
            }
        }

        /// <summary>
        /// Returns null when baseChangeset is -1 or when no changeset row has that id. Otherwise it
        /// reads the tree of that changeset's root revision. The id is narrowed to int for the
        /// lookup.
        /// </summary>
        TreeNode GetBaseChangesetTree(
            uint orgId, 
            RepId repId,
            long baseChangeset,
            TreeResolver treeResolver)
        {
            if (baseChangeset == -1)
                return null;

            ChangesetRow changeset = ChangesetReader.ReadFirst(
                new FindByChangesetId((int)baseChangeset),
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref changeset))
                return null;

            return ReadTree(repId, changeset.RootRevId, treeResolver);
        }

        TreeResolver BuildTreeResolver(RepId repId)
        {
            return new TreeResolver(
                Organizations.GetOrganizationId(mGetOrganizationId),
                repId, mStorageFiles,
                mSeidCache,
                mChildItemIndexCache,
                mRevisionIndexCache,
                mItemNameCache,
                mTreeCache,
                null);
        }

        /// <summary>
        /// Every tree read here is also added to the resolver's cache as a complete tree, so later
        /// reads through the same resolver can reuse it.
        /// </summary>
        static TreeNode ReadTree(RepId repId, int csetId, TreeResolver treeResolver)
        {
            TreeNode result = TreeReader.Read(repId, csetId, treeResolver);
            treeResolver.AddCompleteTreeToCache(result);
            return result;
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly ItemNameCache mItemNameCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly TreeCache mTreeCache;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}

/*
 * Reads changeset trees from cloud storage and streams each revision into a replication package.
 * ProcessChangesetTrees sorts the changesets into two groups. Those whose parent is outside the
 * list and is not the base changeset are read as complete trees; the rest are read as partial
 * trees. Every tree goes through ProcessTree, which writes each revision once across all trees by
 * sharing one TreeFetchRevisionCache, and reports repeats to the replicator as references. The
 * repository connection and the tree reader are released in a finally block, and the elapsed ticks
 * are logged.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

using Codice.CM.Server.Cloud;
using Codice.CM.Data.Replication;
using Codice.CM.Data.Security;

using Codice.LogWrapper;

namespace Codice.CM.Data.Cloud
{
    static class CloudChangesetTreeFetcher
    {
        internal static void ProcessChangesetTrees(
            RepId repId,
            List<ChangesetInfo> csets,
            long baseCsetId,
            DataConnection dataConn,
            Server.Serialization.Replication.PackageWriter pkgWriter,
            ITreeRevisionsReplicator replicator,
            RepositorySeidCache repositorySeidCache)
        {
            // Environment.TickCount is in milliseconds, and the int subtraction in the log below
            // gives the right span even when the counter wraps, in the default unchecked context.
            int startTime = Environment.TickCount;

            List<ChangesetInfo> csetsWithoutParent = GetChangesetsWithoutParentInList(csets);

            SeidResolver seidResolver = null;
            ICloudTreeReader treeReader = null;

            CmConnection conn = dataConn.GetRepositoryConnection(repId);

            try
            {
                seidResolver = new SeidResolver(repositorySeidCache.GetCache(repId), dataConn, conn);

                treeReader = CloudTreeOperations.GetTreeReader(repId, seidResolver);

                treeReader.PrepareForBlockRead(csets.Count);

                TreeFetchRevisionCache processedRevs = new TreeFetchRevisionCache();

                foreach (ChangesetInfo cset in csetsWithoutParent)
                {
                    // A changeset whose parent is outside the list but equals baseCsetId stays in
                    // csets and is read as a partial tree. Any other root is removed from csets so
                    // the second loop does not read it again. Example: csets {10 with parent 9, 11
                    // with parent 10} and baseCsetId 9 read both as partial trees; with baseCsetId
                    // 5, changeset 10 gets a complete tree.
                    if (cset.ParentId != baseCsetId)
                    {
                        csets.Remove(cset);

                        TreeNode tree = treeReader.ReadCompleteTree(cset.ChangesetId);

                        ProcessTree(tree, seidResolver, processedRevs, pkgWriter, replicator);

                        replicator.NotifyNewReadTree();
                    }
                }

                // Runs after the complete trees, so revisions they already wrote are found in
                // processedRevs and sent only as references.
                foreach (ChangesetInfo cset in csets)
                {
                    TreeNode partialTree = treeReader.ReadPartialTree(cset.ChangesetId);
                    ProcessTree(partialTree, seidResolver, processedRevs, pkgWriter, replicator);
                    replicator.NotifyNewReadTree();
                }
            }
            finally
            {
                dataConn.ReleaseConnection(conn);

                if (treeReader != null)
                    treeReader.Close();
            }

            mLog.InfoFormat("Time fetching cloud trees: {0}", System.Environment.TickCount - startTime);
        }

        static void ProcessTree(
            TreeNode tree,
            SeidResolver seidResolver,
            TreeFetchRevisionCache processedRevs,
            Server.Serialization.Replication.PackageWriter pkgWriter,
            ITreeRevisionsReplicator replicator)
        {
            Queue<TreeNode> nodes = new Queue<TreeNode>();

            nodes.Enqueue(tree);

            // Breadth-first walk. A revision already in processedRevs stops the walk at that node,
            // so its children are not visited again.
            while (nodes.Count > 0)
            {
                TreeNode node = nodes.Dequeue();

                if (ReferenceTreeNode.IsReference(node))
                {
                    replicator.ProcessRevisionReference(ReferenceTreeNode.GetRevisionId(node));
                    continue;
                }

                if (node.RevInfo == null)
                    continue;

                if (processedRevs.IsCached(node.RevInfo))
                {
                    replicator.ProcessRevisionReference(node.RevInfo.Id);
                    continue;
                }

                // Parent ids below -1 are made positive before caching and writing, so -42 becomes
                // 42, while -1 is left as it is.
                if (node.RevInfo.ParentId < -1)
                    node.RevInfo.ParentId = -node.RevInfo.ParentId;

                processedRevs.Cache(node.RevInfo);
                replicator.ProcessRevision(node.RevInfo);

                pkgWriter.SerializeTreeNode(node);

                if (node.HasChildren)
                {
                    foreach (TreeNode node1 in node.Children)
                    {
                        nodes.Enqueue(node1);
                    }
                }
            }
        }

        static List<ChangesetInfo> GetChangesetsWithoutParentInList(
            List<ChangesetInfo> csets)
        {
            // Duplicate changeset ids in csets make Dictionary.Add throw.
            Dictionary<long, object> mapped = new Dictionary<long, object>();

            foreach (ChangesetInfo cset in csets)
            {
                mapped.Add(cset.ChangesetId, null);
            }

            List<ChangesetInfo> csetsWithoutParent = new List<ChangesetInfo>();
            foreach (ChangesetInfo csetInfo in csets)
            {
                if (mapped.ContainsKey(csetInfo.ParentId))
                    continue;

                csetsWithoutParent.Add(csetInfo);
            }
            return csetsWithoutParent;
        }

        static ILog mLog = LogManager.GetLogger("Azure");
    }
}

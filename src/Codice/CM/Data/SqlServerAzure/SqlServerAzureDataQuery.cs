/*
 * Serves directory listings for Azure SQL by reading trees through the cloud tree reader. The
 * constructor builds the tree node reader, the Azure bulk copier and the repository-level query on
 * one data connection, and the repository-level query shares that same copier. GetRevisionChildren
 * looks up the directory revision, then reads its tree for that revision's changeset within the
 * current call's transaction, and GetDirectoryChildren turns the first level of that tree into
 * ChildItem entries.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Data.Cloud;
using Codice.CM.Data.Security;
using Codice.CM.Data.TreeReader;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureDataQuery : Codice.CM.Data.SqlServer.SqlServerDataQuery
    {
        internal SqlServerAzureDataQuery(
            DataConnection dataConn,
            DataManager dataManager,
            IRepositoryQuery repositoryQuery,
            TriggerReader triggerReader,
            RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConn;
            mDataManager = dataManager;
            mTreeNodeReader = new TreeNodeReader(mDataConn, this);
            mBulkCopier = new AzureBulkCopier(mDataConn);
            mDataQueryRep = new SqlServerAzureDataQueryRep(mDataConn, this, mBulkCopier);
            mTriggerReader = triggerReader;
            mRepositorySeidCache = repositorySeidCache;
        }

        public override ChildItem[] GetRevisionChildren(RepId repId, long dirRevId)
        {
            List<long> dirRevIds = new List<long>();
            dirRevIds.Add(dirRevId);

            List<RevisionInfo> revInfos = GetRevisionInfos(repId, dirRevIds);
            RevisionInfo dirRevInfo = revInfos[0];

            // An unknown directory revision yields an empty array rather than an error.
            if (dirRevInfo == null)
                return new ChildItem[0];

            Guid txCtx = CmCallContext.Current.GetCurrentTransaction();
            SeidResolver seidresolver = null;

            ICloudTreeReader treeReader = null;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            // The repository connection only backs the seid resolver. The finally releases it and
            // closes the reader; the reader stays null if GetTreeReader threw, which the null
            // check covers.
            try
            {
                seidresolver = new SeidResolver(
                    mRepositorySeidCache.GetCache(repId), mDataConn, conn);

                treeReader = CloudTreeOperations.GetTreeReader(
                    repId, txCtx, seidresolver);

                TreeNode node = treeReader.ReadDirectoryRevisionTree(dirRevId, dirRevInfo.Changeset);

                return GetDirectoryChildren(node).ToArray();
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);

                if (treeReader != null)
                    treeReader.Close();
            }
        }

        /// <summary>
        /// Lists direct children only. An Xlink node becomes a ChildXlink that carries the link,
        /// and any other node becomes a ChildItem with its name, revision id and item id. The
        /// directory's revision id is the parent id in both cases. A null tree, or one with no
        /// children, yields an empty list.
        /// </summary>
        private List<ChildItem> GetDirectoryChildren(TreeNode revTree)
        {
            List<ChildItem> dirChildren = new List<ChildItem>();

            if (revTree == null || !revTree.HasChildren)
                return dirChildren;

            foreach (TreeNode node in revTree.Children)
            {
                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    dirChildren.Add(new ChildXlink(
                        XlinkTreeNode.GetXlink(node), revTree.RevInfo.Id, node.ItemFSProtection));
                    continue;
                }
                dirChildren.Add(new ChildItem(
                    node.Name, revTree.RevInfo.Id, node.RevInfo.Id, node.RevInfo.ItemId, node.ItemFSProtection));
            }

            return dirChildren;
        }
    }
}

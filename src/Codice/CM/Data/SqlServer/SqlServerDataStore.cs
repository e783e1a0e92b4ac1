/*
 * Persists repository objects (items, revisions, changesets, branches, labels, references and
 * revision merges) into SQL Server, choosing one of three storers for each call by the number of
 * elements. A count at or above the configured bulk minimum goes to the bulk storer, a count at or
 * below the configured multi-row maximum goes to the multi-row storer, and anything in between
 * goes to the block storer or the base class. For items, revisions, changesets, branches and
 * labels, the shared object rows are written first through SaveRepObjectInfos, using the same size
 * rule. Initialize must run before any save, because it builds the storers, the bulk copier and
 * the caches they use. Large parent-changeset and label updates are done by filling a temporary
 * table and running one joined UPDATE, while a long transaction keep-alive is in effect. Deleting
 * a changeset's revisions removes revision data first and then metadata, in an order set by the
 * joins.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.Utils;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerDataStore : SqlDataStore
    {
        /// <summary>
        /// Returns at once on null or empty input. Otherwise it saves the object rows and then the
        /// item rows. The bulk test comes before the multi-row test, so a count that meets both
        /// limits goes to bulk. For example, with a bulk minimum of 1000 and a multi-row maximum of
        /// 100: 50 items use multi-row, 500 use the block storer, and 1000 use bulk.
        /// </summary>
        public override void SaveItems(
            RepId repId,
            IList items,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (items == null || items.Count == 0)
                return;

            // Object rows are stored before the type-specific rows, and both use the same size
            // thresholds.
            SaveRepObjectInfos(
               repId, items, ObjectType.Item, replicationLogId, progress);

            if (items.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveItems(repId, items, progress);
                return;
            }

            if (items.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveItems(repId, items, progress);
                return;
            }

            mBlockStorer.SaveItems(repId, items, progress);
        }

        /// <summary>
        /// Must be called before any Save method, since every storer and cache used below is
        /// created or assigned here.
        /// </summary>
        internal override void Initialize(
            DataConnection dataConn,
            IDataManager dataManager,
            IRepositoryQuery repositoryQuery,
            SqlDataQuery dataQuery,
            SeidStore seidStore,
            SeidCache repositoriesSeidCache,
            RepositorySeidCache repositorySeidCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            mDataConn = dataConn;
            mDataManager = dataManager;
            mRepositoryQuery = repositoryQuery;
            mDataQuery = dataQuery;

            // The blob store is handed to the block storer through an as cast. The cast yields
            // null if the blob store does not implement BlockStorer.ISaveDirectoryChildren.
            mBlobStore = new SqlServerBlobStore(dataConn, this, dataQuery);
            mBlockStorer = new BlockStorer(
                mDataConn, mDataQuery,
                mBlobStore as BlockStorer.ISaveDirectoryChildren, seidStore);

            // One bulk copier is shared by the bulk storer and by both temp-table builders used
            // for the large updates.
            mBulkCopier = new BulkCopier(mDataConn);

            // This assignment must come before the multi-row and bulk storers are built, because
            // they read the field, while the block storer above took the parameter directly.
            mSeidStore = seidStore;

            mMultiRowStorer = new MultiRowStorer(mDataConn, mSeidStore);
            mBulkStorer = new BulkStorer(mBulkCopier, mSeidStore, dataManager);

            mRepositoriesSeidCache = repositoriesSeidCache;
            mRepositorySeidCache = repositorySeidCache;
            mRepositoryAclIdCache = repositoryAclIdCache;
        }

        /// <summary>
        /// Builds an input-only SQL Server Image parameter whose name carries the connection's
        /// parameter prefix. The command argument is not touched here.
        /// </summary>
        internal override IDbDataParameter CreateBinaryParam(CmCommand command, string paramName)
        {
            SqlParameter result = new SqlParameter(
                mDataConn.GetParametersNamePrefix() + paramName, SqlDbType.Image);
            result.Direction = ParameterDirection.Input;
            return result;
        }

        /// <summary>
        /// Only the list returned by FilterReferenceObjects gets object rows. The storer still
        /// receives every entry of revisionInfos, and its choice is made on the unfiltered count.
        /// </summary>
        public override void SaveRevisions(
            RepId repId,
            List<RevisionInfo> revisionInfos,
            List<RepObjectInfo> referenceRevisions,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (revisionInfos == null || revisionInfos.Count == 0)
                return;

            List<RevisionInfo> revisionInfosToInsert =
                FilterReferenceObjects(revisionInfos, referenceRevisions);

            SaveRepObjectInfos(
                repId, revisionInfosToInsert,
                ObjectType.Revision, replicationLogId, progress);

            if (revisionInfos.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveRevisions(repId, revisionInfos, progress);
                return;
            }

            if (revisionInfos.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveRevisions(repId, revisionInfos, progress);
                return;
            }

            mBlockStorer.SaveRevisionInfos(repId, revisionInfos, progress);
        }

        /// <summary>
        /// Read from configuration on every call, so a changed setting affects the next save
        /// without reinitialising the store.
        /// </summary>
        int GetMultiRowInsertMaxSize()
        {
            return mDataConn.Config.ConfigParams.GetMultiRowInsertMaxSize();
        }

        /// <summary>
        /// References have no object-row step and no replication log id. The count alone picks the
        /// storer.
        /// </summary>
        public override void SaveReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress)
        {
            if (references == null || references.Count == 0)
                return;

            if (references.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveReferences(repId, references, progress);
                return;
            }

            if (references.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveReferences(repId, references, progress);
                return;
            }

            mBlockStorer.SaveReferences(repId, references, progress);
        }

        /// <summary>
        /// Same pattern as SaveRevisions: object rows are written for the filtered changesets,
        /// while the storer receives the whole changesets list.
        /// </summary>
        public override void SaveChangesets(
            RepId repId,
            List<ChangesetInfo> changesets,
            List<RepObjectInfo> changesetReferences,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (changesets == null || changesets.Count == 0)
                return;

            List<ChangesetInfo> changesetsToInsert =
                FilterReferenceObjects(changesets, changesetReferences);

            SaveRepObjectInfos(
                repId,
                changesetsToInsert,
                ObjectType.ChangeSet,
                replicationLogId,
                progress);

            if (changesets.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveChangesets(repId, changesets, progress);
                return;
            }

            if (changesets.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveChangesets(repId, changesets, progress);
                return;
            }

            mBlockStorer.SaveChangesets(repId, changesets, progress);
        }

        public override void SaveBranches(
            RepId repId,
            List<BranchInfo> branches,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (branches == null || branches.Count == 0)
                return;

            SaveRepObjectInfos(
                repId, branches, ObjectType.Branch, replicationLogId, progress);

            if (branches.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveBranches(repId, branches, progress);
                return;
            }

            if (branches.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveBranches(repId, branches, progress);
                return;
            }

            mBlockStorer.SaveBranches(repId, branches, progress);
        }

        public override void SaveLabels(
            RepId repId,
            List<MarkerInfo> labels,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (labels == null || labels.Count == 0)
                return;

            SaveRepObjectInfos(
                repId, labels, ObjectType.Marker, replicationLogId, progress);

            if (labels.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveLabels(repId, labels, progress);
                return;
            }

            if (labels.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveLabels(repId, labels, progress);
                return;
            }

            mBlockStorer.SaveLabels(repId, labels, progress);
        }

        /// <summary>
        /// Sizes between the two limits fall back to the base class implementation rather than to a
        /// block storer. No progress reporting is passed through this path.
        /// </summary>
        public override void SaveRevisionMerges(RepId repId, IList<RevisionMergeData> revisionmerges)
        {
            if (revisionmerges == null || revisionmerges.Count == 0)
                return;

            if (revisionmerges.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveRevisionMerges(repId, revisionmerges);
                return;
            }

            if (revisionmerges.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveRevisionMerges(repId, revisionmerges);
                return;
            }

            base.SaveRevisionMerges(repId, revisionmerges);
        }
        /// <summary>
        /// Lists no larger than the temp-table minimum go to the base class. With a minimum of 500,
        /// a list of 500 uses the base class and a list of 501 uses the temporary table.
        /// </summary>
        public override void FixParentCsetReferences(
            RepId repId, List<ChangesetInfo> csetReferences, IOperationProgress progress)
        {
            if (csetReferences == null || csetReferences.Count == 0)
                return;

            if (!MustUseMultiFieldTmpTable(csetReferences.Count))
            {
                base.FixParentCsetReferences(repId, csetReferences, progress);
                return;
            }

            // The keep-alive is set before the connection is taken and restored in the outer
            // finally. It is therefore restored even when getting the connection or running the
            // update throws, while the inner finally always releases the connection.
            int longTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();
            try
            {
                CmConnection conn = mDataConn.GetRepositoryConnection(repId);
                try
                {
                    FixParentCsetReferencesUsingTmpTable(
                        conn, csetReferences, progress);
                }
                finally
                {
                    mDataConn.ReleaseConnection(conn);
                }
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(longTransactionKeepAlive);
            }
        }

        /// <summary>
        /// Same structure as FixParentCsetReferences, applied to label-to-changeset links.
        /// </summary>
        public override void UpdateLabeledCsets(
            RepId repId,
            IList<LabeledCset> labeledCsets,
            IOperationProgress progress)
        {
            if (labeledCsets == null || labeledCsets.Count == 0)
                return;

            if (!MustUseMultiFieldTmpTable(labeledCsets.Count))
            {
                base.UpdateLabeledCsets(repId, labeledCsets, progress);
                return;
            }

            int longTransactionKeepAlive = mDataManager.SetLongTransactionKeepAlive();
            try
            {
                CmConnection conn = mDataConn.GetRepositoryConnection(repId);
                try
                {
                    UpdateLabeledCsetsUsingTmpTable(conn, labeledCsets, progress);
                }
                finally
                {
                    mDataConn.ReleaseConnection(conn);
                }
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive(longTransactionKeepAlive);
            }
        }

        /// <summary>
        /// Data rows go first because their delete finds targets by joining to revision rows, and
        /// the metadata step removes those revision rows at its end.
        /// </summary>
        protected override void DeleteChangesetRevisionsFull(
            CmConnection conn, long csId)
        {
            DeleteChangesetRevisionsData(conn, csId);
            DeleteChangesetRevisionsMetaData(conn, csId);
        }

        /// <summary>
        /// Deletes every revisiondata row whose fidobject is a revision belonging to the given
        /// changeset. It is virtual, so subclasses can replace how revision data is removed.
        /// </summary>
        protected virtual void DeleteChangesetRevisionsData(
            CmConnection conn, long csId)
        {
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                IDbDataParameter csidParam = cmd.CreateParameter();
                csidParam.ParameterName = mDataConn.GetParametersNamePrefix() + "csid";
                csidParam.Value = csId;

                // Parameters are cleared before use and again in finally, so the command is handed
                // back to ReleaseCommand without the csid parameter attached.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(csidParam);

                cmd.CommandText =
                    "DELETE rd" +
                    "   FROM revisiondata rd" +
                    "        INNER JOIN revision r ON rd.fidobject=r.iobjid" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        /// <summary>
        /// Each object delete finds its rows through a realization or revision join. For that
        /// reason the object rows of attribute realizations are removed before the realizations
        /// themselves, and the same order holds for move realizations. Revision rows go last
        /// because every earlier statement joins through them.
        /// </summary>
        void DeleteChangesetRevisionsMetaData(
            CmConnection conn, long csId)
        {
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                IDbDataParameter csidParam = cmd.CreateParameter();
                csidParam.ParameterName = mDataConn.GetParametersNamePrefix() + "csid";
                csidParam.Value = csId;

                cmd.Parameters.Clear();
                cmd.Parameters.Add(csidParam);

                // Removes the object rows that belong to attribute realizations whose source is a
                // revision of this changeset.
                cmd.CommandText =
                    "DELETE o" +
                    "   FROM object o" +
                    "        INNER JOIN attributerealizations ar ON o.iobjid = ar.iobjid" +
                    "        INNER JOIN revision r ON ar.fidsourceobject = r.iobjid" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();

                cmd.CommandText =
                    "DELETE ar" +
                    "   FROM attributerealizations ar" +
                    "        INNER JOIN revision r ON ar.fidsourceobject = r.iobjid" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();

                // A move realization matches when either its source or its destination directory
                // revision belongs to the changeset.
                cmd.CommandText =
                    "DELETE o" +
                    "   FROM object o" +
                    "        INNER JOIN moverealization mvr ON o.iobjid = mvr.iobjid" +
                    "        INNER JOIN revision r" +
                    "                ON mvr.fidsourcedirrev = r.iobjid" +
                    "                OR mvr.fiddestinationdirrev = r.iobjid" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();

                cmd.CommandText =
                    "DELETE mvr" +
                    "   FROM moverealization mvr" +
                    "        INNER JOIN revision r" +
                    "                ON mvr.fidsourcedirrev = r.iobjid" +
                    "                OR mvr.fiddestinationdirrev = r.iobjid" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();

                // Removes the object rows of the revisions themselves, while the revision rows are
                // still there for the join.
                cmd.CommandText =
                    "DELETE o" +
                    "   FROM object o" +
                    "        INNER JOIN revision r ON o.iobjid = r.iobjid" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();

                cmd.CommandText =
                    "DELETE r" +
                    "   FROM revision r" +
                    "  WHERE r.fidchangeset=" + csidParam.ParameterName;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        /// <summary>
        /// Converts the objects with GetRepObjectInfoList and picks a storer by the converted
        /// list's count. Only the block-storer path receives the repository seid cache and then
        /// records ACL ids in mRepositoryAclIdCache.
        /// </summary>
        void SaveRepObjectInfos(
            RepId repId,
            IList objects,
            ObjectType type,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (objects == null || objects.Count == 0)
                return;

            List<RepObjectInfo> repObjectInfoList = GetRepObjectInfoList(objects);

            if (repObjectInfoList.Count >= GetBulkInsertMinSize())
            {
                mBulkStorer.SaveRepObjectInfos(
                    repId, repObjectInfoList, type, replicationLogId, progress);
                return;
            }

            if (repObjectInfoList.Count <= GetMultiRowInsertMaxSize())
            {
                mMultiRowStorer.SaveRepObjects(
                    repId, repObjectInfoList, type, replicationLogId, progress);
                return;
            }

            mBlockStorer.SaveRepObjects(
                repId, repObjectInfoList, type, replicationLogId, mRepositorySeidCache, progress);
            // Runs only after the block save succeeds, so no ACL id is cached for rows the block
            // save did not store.
            RepObjectStorer.CacheAclId(
                repId, repObjectInfoList, mRepositoryAclIdCache);
        }

        /// <summary>
        /// Requires mDataConn to be a SqlServerDataConnection, because the table name and the drop
        /// come from it. The table is dropped in finally even when building it or running the
        /// update fails.
        /// </summary>
        void FixParentCsetReferencesUsingTmpTable(
            CmConnection conn, List<ChangesetInfo> csetReferences, IOperationProgress progress)
        {
            string tmpTable = ((SqlServerDataConnection)mDataConn).GetTmpTableName();
            try
            {
                SqlServerTmpTableBuilder.BuildCsetReferencesTmpTable(
                    conn, csetReferences, tmpTable, mDataConn, mBulkCopier, progress);

                // Matches each changeset whose iparentid equals the negated iobjid of a temp row
                // and replaces it with that row's ichangesetid. For example, iparentid -42 matches
                // the temp row with iobjid 42.
                string queryText = string.Format(
                    @"UPDATE cs
   SET cs.iparentid = csref.ichangesetid
  FROM changeset cs
       INNER JOIN {0} csref ON cs.iparentid=-csref.iobjid", tmpTable);

                mDataConn.ExecuteNonQuery(conn, queryText);
            }
            finally
            {
                ((SqlServerDataConnection)mDataConn).DropTmpTable(conn, tmpTable);
            }
        }

        /// <summary>
        /// Requires mDataConn to be a SqlServerDataConnection. The temporary table is dropped in
        /// finally whether or not the build or the update succeeds.
        /// </summary>
        void UpdateLabeledCsetsUsingTmpTable(
            CmConnection conn,
            IList<LabeledCset> labeledCsets,
            IOperationProgress progress)
        {
            string tmpTable = ((SqlServerDataConnection)mDataConn).GetTmpTableName();
            try
            {
                SqlServerTmpTableBuilder.BuildLabeledCsetsTmpTable(
                    conn, labeledCsets, tmpTable, mDataConn, mBulkCopier, progress);

                // Copies fidchangeset from each temp row onto the marker row with the same iobjid.
                // Markers with no temp row are left unchanged.
                string queryText = string.Format(
                    @"UPDATE lb
   SET lb.fidchangeset=updlb.fidchangeset
  FROM marker lb
       INNER JOIN {0} updlb ON lb.iobjid=updlb.iobjid", tmpTable);

                mDataConn.ExecuteNonQuery(conn, queryText);
            }
            finally
            {
                ((SqlServerDataConnection)mDataConn).DropTmpTable(conn, tmpTable);
            }
        }

        /// <summary>
        /// Inclusive lower bound: a count equal to this value already takes the bulk path.
        /// </summary>
        int GetBulkInsertMinSize()
        {
            return mDataConn.Config.ConfigParams.GetBulkInsertMinSize();
        }

        /// <summary>
        /// Strictly greater than: a count equal to the configured minimum still uses the base-class
        /// path.
        /// </summary>
        bool MustUseMultiFieldTmpTable(int numElements)
        {
            return numElements > mDataConn.Config.ConfigParams.GetMultiFieldTmpTableMinSize();
        }

        /// <summary>
        /// Created in Initialize. It is used by the bulk storer and by the temp-table builders.
        /// </summary>
        protected BulkCopier mBulkCopier;
        protected BulkStorer mBulkStorer;
        protected MultiRowStorer mMultiRowStorer;
    }
}

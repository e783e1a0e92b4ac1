/*
 * Writes batches of repository metadata (items, revisions, merges, changesets, branches, labels
 * and directory children) to the database of one repository. Each row-writing method takes a
 * repository connection from DataConnection and creates one command. It builds the parameter set
 * and SQL text once, then loops over the input, assigning new values and executing once per
 * element, with an optional progress tick per element. The command and connection are released in
 * finally blocks. Repository objects and their references go to a RepObjectStorer created for each
 * call. Directory children are grouped, serialized and handed to an ISaveDirectoryChildren sink.
 * The two Fix methods rewrite parent references stored as negated values, so they only change rows
 * that already carry such values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.Utils;

namespace Codice.CM.Data
{
    /// <summary>
    /// Holds a connection, a query helper that allocates object ids, a directory-children sink and
    /// a seid store passed on to RepObjectStorer. Each save method opens its own repository
    /// connection for the given RepId, so no connection or command is kept between calls.
    /// </summary>
    internal class BlockStorer
    {
        /// <summary>
        /// Only stores the four collaborators; nothing is validated here, so a missing one is only
        /// noticed when a method that uses it runs.
        /// </summary>
        internal BlockStorer(DataConnection dataConn, SqlDataQuery dataQuery,
            ISaveDirectoryChildren saveDirectoryChildren, SeidStore seidStore)
        {
            mDataConn = dataConn;
            mDataQuery = dataQuery;
            mSaveDirectoryChildren = saveDirectoryChildren;
            mSeidStore = seidStore;
       }

        /// <summary>
        /// Delegates to a RepObjectStorer built fresh for this repository on each call, sharing
        /// this instance's connection and seid store; it is virtual, so a subclass can replace how
        /// repository objects are stored.
        /// </summary>
        internal virtual void SaveRepObjects(
            RepId repId,
            List<RepObjectInfo> repObjects,
            ObjectType type,
            long replicationLogId,
            RepositorySeidCache repositorySeidCache,
            IOperationProgress progress)
        {
            RepObjectStorer repObjectStorer = new RepObjectStorer(repId, mDataConn, mSeidStore);
            repObjectStorer.SaveRepObjects(
                repObjects, type, replicationLogId, repositorySeidCache, progress);
        }

        /// <summary>
        /// Works like SaveRepObjects but for the reference-fixing step; a new storer is built here
        /// too, so nothing carries over in the storer between the two calls except through
        /// repositorySeidCache or the database.
        /// </summary>
        internal void FixReferences(
            RepId repId,
            List<RepObjectInfo> references,
            ObjectType objType,
            long replicationLogId,
            RepositorySeidCache repositorySeidCache,
            IOperationProgress progress)
        {
            RepObjectStorer repObjectStorer = new RepObjectStorer(repId, mDataConn, mSeidStore);
            repObjectStorer.FixReferences(references, objType,
                replicationLogId, repositorySeidCache, progress);
        }

        /// <summary>
        /// Also uses its own short-lived RepObjectStorer, with no seid cache or replication log id
        /// involved.
        /// </summary>
        internal void SaveReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress)
        {
            RepObjectStorer repObjectStorer = new RepObjectStorer(repId, mDataConn, mSeidStore);
            repObjectStorer.SaveReferences(references, progress);
        }

        /// <summary>
        /// Inserts one item row per list element, reusing one command whose two parameter values
        /// change on each pass. When progress is given, it advances once per inserted row, so a
        /// caller that sizes it by items.Count ends exactly at the end.
        /// </summary>
        internal virtual void SaveItems(RepId repId, IList items, IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

            try
            {
                cmd.Parameters.Clear();

                // The provider-specific prefix is added once, and the same string serves as the
                // parameter name and as the placeholder in the SQL text, so the two must stay in
                // step; with a prefix of "@" the text reads VALUES (@objid, @typeparam).
                string sObjIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                string sTypeParam = mDataConn.GetParametersNamePrefix() + "typeparam";

                IDataParameter dataparamObjId = cmd.CreateParameter();
                dataparamObjId.ParameterName = sObjIdParam;

                IDataParameter dataparamType = cmd.CreateParameter();
                dataparamType.ParameterName = sTypeParam;

                cmd.Parameters.Add(dataparamObjId);
                cmd.Parameters.Add(dataparamType);

                cmd.CommandText = string.Format("INSERT INTO item (iobjid, itype) VALUES ({0}, {1})",
                    sObjIdParam, sTypeParam);

                // Only the values change per row; adding a column means adding both a parameter
                // and a placeholder before this loop.
                for (int i = 0; i < items.Count; i++)
                {
                    ItemInfo item = items[i] as ItemInfo;

                    dataparamObjId.Value = item.Id;
                    // The item type is bound as the short value of its enum.
                    dataparamType.Value = (short)item.Type;

                    cmd.ExecuteNonQuery();

                    if (progress != null)
                    {
                        progress.Increment();
                    }
                }
            }
            finally
            {
                // Runs even when an insert throws; rows executed before the failure are not undone
                // here. Parameters are cleared first, then the command is released before its
                // connection.
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(cmconn, cmd);
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Produces one directory-children record per directory revision rather than one per child.
        /// Children (dir 10, a), (dir 11, b), (dir 10, c) form two groups, 10 → [a, c] and 11 →
        /// [b], and each group keeps its input order.
        /// </summary>
        internal void SaveChildItems(RepId repId, List<ChildItem> childitems,
            IOperationProgress progress)
        {
            // Organize childitems
            var dirRevIdChildren = new Dictionary<long, List<ChildItem>>();

            foreach (ChildItem childItem in childitems)
            {
                List<ChildItem> children;
                // The first child seen for a directory revision creates its list, and later
                // children reuse it; two identical children both stay in the list.
                if (!dirRevIdChildren.TryGetValue(childItem.DirectoryRevisionId, out children))
                {
                    children = new List<ChildItem>();
                    dirRevIdChildren[childItem.DirectoryRevisionId] = children;
                }
                children.Add(childItem);
            }

            // Build Objects
            var childrenBlobber = new ChildrenBlobber();
            List<ObjectData> dirDatas = new List<ObjectData>();
            // Each directory revision draws one new object-data id from mDataQuery, so two
            // directory revisions use two ids; the dictionary's enumeration order decides which
            // directory gets which id.
            foreach (long dirRevId in dirRevIdChildren.Keys)
            {
                bool bIsCompressed;
                int dataLen;
                // GetData returns the serialized children and reports through out parameters the
                // data length and whether the bytes are compressed; both are copied into the
                // record so a reader knows how to decode it.
                byte[] bdata = childrenBlobber.GetData(
                    dirRevIdChildren[dirRevId], out dataLen, out bIsCompressed);
                ObjectData dirChildrenData =
                    BuildObjectDataForChildrenItems(
                        mDataQuery.GetNextRepositoryObjectDataId(repId),
                        dirRevId, bdata, dataLen, bIsCompressed);

                dirDatas.Add(dirChildrenData);
            }

            // All records go to the sink in a single call; an empty childitems list still reaches
            // it, with an empty list.
            mSaveDirectoryChildren.SaveDirectoriesChildren(repId, dirDatas);
        }

        /// <summary>
        /// Builds a one-segment record: Segment 0 with bLast set marks the whole children blob as a
        /// single complete piece. FIdObject ties the record to the directory revision, and the
        /// compression flag becomes ZLib or None, stored as a short. With objId 900, dirRevId 10
        /// and compressed input, the record has ObjId 900, FIdObject 10 and CompressionType ZLib.
        /// </summary>
        internal static ObjectData BuildObjectDataForChildrenItems(
            long objId,
            long dirRevId,
            byte[] bdata,
            int dataLen,
            bool bIsCompressed)
        {
            ObjectData childrenObjData = new ObjectData();

            childrenObjData.bLast = true;
            childrenObjData.FIdObject = dirRevId;
            childrenObjData.Data = bdata;
            childrenObjData.DataLen = dataLen;
            childrenObjData.DataType = RevisionDataType.DirectoryChildren;
            childrenObjData.Segment = 0;
            childrenObjData.CompressionType = bIsCompressed ? (short)EnumCompressionType.ZLib : (short)EnumCompressionType.None;
            childrenObjData.ObjId = objId;

            return childrenObjData;
        }

        /// <summary>
        /// Inserts one revision row per RevisionInfo with eight bound values. The object ids arrive
        /// already set on each RevisionInfo, unlike SaveRevisionMerges, which allocates its own.
        /// </summary>
        internal virtual void SaveRevisionInfos(
            RepId repId,
            List<RevisionInfo> revInfos,
            IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

            try
            {
                cmd.Parameters.Clear();

                string sObjIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                string sItemIdParam = mDataConn.GetParametersNamePrefix() + "itemId";
                string sParentRevIdParam = mDataConn.GetParametersNamePrefix() + "parentrev";
                string sBranchIdParam = mDataConn.GetParametersNamePrefix() + "brId";
                string sChangesetParam = mDataConn.GetParametersNamePrefix() + "cset";
                string sTypeParam = mDataConn.GetParametersNamePrefix() + "stype";
                string sHashParam = mDataConn.GetParametersNamePrefix() + "hash";
                string sSizeParam = mDataConn.GetParametersNamePrefix() + "isize";

                IDbDataParameter dataparamObjId = DataParam.CreateParam(cmd, sObjIdParam);
                IDbDataParameter dataparamItemId = DataParam.CreateParam(cmd, sItemIdParam);
                IDbDataParameter dataparamParentRevId = DataParam.CreateParam(cmd, sParentRevIdParam);
                IDbDataParameter dataparamBranchId = DataParam.CreateParam(cmd, sBranchIdParam);
                IDbDataParameter dataparamChangeset = DataParam.CreateParam(cmd, sChangesetParam);
                IDbDataParameter dataparamType = DataParam.CreateParam(cmd, sTypeParam);
                IDbDataParameter dataparamHash = DataParam.CreateParam(cmd, sHashParam);
                IDbDataParameter dataparamSize = DataParam.CreateParam(cmd, sSizeParam);

                // Placeholders follow the column order, with {5} for type, {6} for size and {7}
                // for hash. That is why the format arguments list sSizeParam before sHashParam,
                // although the parameters were declared the other way round.
                cmd.CommandText = string.Format(
                    "INSERT INTO revision " +
                    " (iobjid, fiditem, fidparentrevision, " +
                    " fidbranch, fidchangeset, itype, isize, shash) " +
                    " VALUES ({0}, {1}, {2}, {3}, " +
                    " {4}, {5}, {6}, {7}) ",
                    sObjIdParam, sItemIdParam, sParentRevIdParam,
                    sBranchIdParam, sChangesetParam, sTypeParam,
                    sSizeParam, sHashParam); 

                for (int i = 0; i < revInfos.Count; i++)
                {
                    RevisionInfo revInfo = revInfos[i];

                    dataparamObjId.Value = revInfo.Id;
                    dataparamItemId.Value = revInfo.ItemId;
                    dataparamParentRevId.Value = revInfo.ParentId;
                    dataparamBranchId.Value = revInfo.BranchId;
                    dataparamChangeset.Value = revInfo.Changeset;
                    dataparamType.Value = (short)revInfo.Type;
                    dataparamSize.Value = revInfo.Size;

                    // The hash is set through DataParam.AssignStringParam with the connection
                    // passed along, not by a direct Value assignment like the numeric columns.
                    DataParam.AssignStringParam(mDataConn, dataparamHash, revInfo.Hash);

                    cmd.ExecuteNonQuery();

                    if (progress != null)
                    {
                        progress.Increment();
                    }
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(cmconn, cmd);
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Rewrites parent revision references stored as negated ids: for each id n, rows with
        /// fidparentrevision = -n get n. References [42, 57] turn parents of -42 into 42 and
        /// parents of -57 into 57. Progress advances once per id, however many rows each update
        /// touches.
        /// </summary>
        internal void FixParentRevReferences(RepId repId, List<long> references,
            IOperationProgress progress)
        {
            // A null or empty list returns before any connection is taken, so an empty batch never
            // touches the database.
            if (references == null || references.Count == 0)
            {
                return;
            }

            // The connection is released in the outer finally and the command in the inner one, so
            // each is released even if the other step throws.
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

                try
                {
                    cmd.Parameters.Clear();

                    string sParentIdParam = mDataConn.GetParametersNamePrefix() + "parentId";
                    string sRefParam = mDataConn.GetParametersNamePrefix() + "ref";

                    IDataParameter dataparamParentRevId = cmd.CreateParameter();
                    dataparamParentRevId.ParameterName = sParentIdParam;

                    IDataParameter dataparamRef = cmd.CreateParameter();
                    dataparamRef.ParameterName = sRefParam;

                    cmd.Parameters.Add(dataparamParentRevId);
                    cmd.Parameters.Add(dataparamRef);

                    cmd.CommandText = string.Format(
                        "UPDATE revision SET fidparentrevision = {0} WHERE fidparentrevision = {1}",
                        sParentIdParam, sRefParam);

                    foreach (long edge in references)
                    {
                        dataparamParentRevId.Value = edge;
                        // The negation is done here in C#; FixParentCsetReferences does it in the
                        // SQL text instead.
                        dataparamRef.Value = -edge;

                        cmd.ExecuteNonQuery();

                        if (progress != null)
                        {
                            progress.Increment();
                        }
                    }

                    cmd.Parameters.Clear();
                }
                finally
                {
                    mDataConn.ReleaseCommand(cmconn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Inserts merge rows whose object ids are allocated here in one request sized to the list.
        /// The i-th id goes to the i-th merge; with ids [700, 701, 702], merge 0 gets 700 and merge
        /// 2 gets 702. This method takes no progress reporter.
        /// </summary>
        internal void SaveRevisionMerges(RepId repId, IList<RevisionMergeData> revisionmerges)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

            try
            {
                cmd.Parameters.Clear();

                string sObjIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                string sSrcRevIdParam = mDataConn.GetParametersNamePrefix() + "srcRevId";
                string sDstRevIdParam = mDataConn.GetParametersNamePrefix() + "dstRevId";
                string sTypeParam = mDataConn.GetParametersNamePrefix() + "stype";
                string sDstCsetIdParam = mDataConn.GetParametersNamePrefix() + "dstCsetId";
                string sLinkIdIdParam = mDataConn.GetParametersNamePrefix() + "linkIdId";

                IDbDataParameter dataparamObjId = DataParam.CreateParam(cmd, sObjIdParam);
                IDbDataParameter dataparamSrcRevId = DataParam.CreateParam(cmd, sSrcRevIdParam);
                IDbDataParameter dataparamDstRevId = DataParam.CreateParam(cmd, sDstRevIdParam);
                IDbDataParameter dataparamType = DataParam.CreateParam(cmd, sTypeParam);
                IDbDataParameter dataparamDstCsetId = DataParam.CreateParam(cmd, sDstCsetIdParam);
                IDbDataParameter dataparamLinkId = DataParam.CreateParam(cmd, sLinkIdIdParam);

                cmd.CommandText = string.Format(
                    "INSERT INTO revisionmerge " +
                    " (iobjid, fidsourcerevision, fiddestinationrevision, " +
                    " itype, fiddestinationchangeset, fidlinkrealization) " +
                    " VALUES ({0}, {1}, {2}, {3}, {4}, {5}) ",
                    sObjIdParam, sSrcRevIdParam, sDstRevIdParam, sTypeParam,
                    sDstCsetIdParam, sLinkIdIdParam);

                // All ids are drawn before the first insert, and the loop relies on the returned
                // list holding at least revisionmerges.Count entries.
                List<long> revisionMergeDataIds = 
                    mDataQuery.GetNextRepositoryObjectIds(repId, revisionmerges.Count);

                for (int i = 0; i < revisionmerges.Count; i++)
                {
                    RevisionMergeData mergeData = revisionmerges[i];

                    dataparamObjId.Value = revisionMergeDataIds[i];
                    dataparamSrcRevId.Value = mergeData.SourceRevisionId;
                    dataparamDstRevId.Value = mergeData.DestinationRevisionId;
                    // Type is bound as given, without the short cast that SaveItems and
                    // SaveRevisionInfos apply.
                    dataparamType.Value = mergeData.Type;
                    dataparamDstCsetId.Value = mergeData.DestinationChangesetId;
                    dataparamLinkId.Value = mergeData.LinkRealizationId;

                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(cmconn, cmd);
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Inserts changeset rows using the ids and parent ids given on each ChangesetInfo. A
        /// ParentId of the form -Id can later be rewritten to a changeset number by
        /// FixParentCsetReferences.
        /// </summary>
        internal void SaveChangesets(RepId repId, List<ChangesetInfo> changesets,
            IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // The command is created inside the outer try, so the connection is still released
                // if command creation throws.
                CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

                try
                {
                    cmd.Parameters.Clear();

                    string sObjIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                    string sChangesetIdParam = mDataConn.GetParametersNamePrefix() + "ichangesetid";
                    string sBranchIdParam = mDataConn.GetParametersNamePrefix() + "fidbranch";
                    string sRootRevIdParam = mDataConn.GetParametersNamePrefix() + "fidrootrevision";
                    string sParentidParam = mDataConn.GetParametersNamePrefix() + "iparentid";
                    string scompleteIdParam = mDataConn.GetParametersNamePrefix() + "scomplete";

                    IDataParameter dataparamObjId = cmd.CreateParameter();
                    dataparamObjId.ParameterName = sObjIdParam;

                    IDataParameter dataparamChangesetId = cmd.CreateParameter();
                    dataparamChangesetId.ParameterName = sChangesetIdParam;

                    IDataParameter dataparamBranchId = cmd.CreateParameter();
                    dataparamBranchId.ParameterName = sBranchIdParam;

                    IDataParameter dataparamRootRevId = cmd.CreateParameter();
                    dataparamRootRevId.ParameterName = sRootRevIdParam;

                    IDataParameter dataparamParentsId = cmd.CreateParameter();
                    dataparamParentsId.ParameterName = sParentidParam;

                    IDataParameter dataparamComplete = cmd.CreateParameter();
                    dataparamComplete.ParameterName = scompleteIdParam;

                    cmd.Parameters.Add(dataparamObjId);
                    cmd.Parameters.Add(dataparamChangesetId);
                    cmd.Parameters.Add(dataparamBranchId);
                    cmd.Parameters.Add(dataparamRootRevId);
                    cmd.Parameters.Add(dataparamParentsId);
                    cmd.Parameters.Add(dataparamComplete);

                    cmd.CommandText = string.Format(
                        "INSERT INTO changeset " +
                        "(iobjid, ichangesetid, fidbranch, " +
                        "fidrootrevision, iparentid, scomplete) " +
                        "VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                        sObjIdParam, sChangesetIdParam, sBranchIdParam,
                        sRootRevIdParam, sParentidParam, scompleteIdParam);

                    for (int i = 0; i < changesets.Count; i++)
                    {
                        ChangesetInfo changeset = changesets[i];

                        dataparamObjId.Value = changeset.Id;
                        dataparamChangesetId.Value = changeset.ChangesetId;
                        dataparamBranchId.Value = changeset.BranchId;
                        dataparamRootRevId.Value = changeset.RootRevId;
                        dataparamParentsId.Value = changeset.ParentId;
                        // The completion flag is stored as the string "T" or "F", the same form
                        // used for ssmart in SaveBranches.
                        dataparamComplete.Value = (changeset.bIsComplete) ? "T" : "F";

                        cmd.ExecuteNonQuery();

                        if (progress != null)
                        {
                            progress.Increment();
                        }
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(cmconn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Inserts branch rows. The parameter held in sTypeParam and dataparamType carries the
        /// branch name into the sname column.
        /// </summary>
        internal void SaveBranches(RepId repId, List<BranchInfo> branches,
            IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

                try
                {
                    cmd.Parameters.Clear();

                    string sObjIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                    string sTypeParam = mDataConn.GetParametersNamePrefix() + "sname";
                    string sParentIdParam = mDataConn.GetParametersNamePrefix() + "fidparent";
                    string sIsSmartParam = mDataConn.GetParametersNamePrefix() + "ssmart";
                    string sChangesetIdParam = mDataConn.GetParametersNamePrefix() + "ichangesetid";

                    IDataParameter dataparamObjId = cmd.CreateParameter();
                    dataparamObjId.ParameterName = sObjIdParam;

                    IDataParameter dataparamType = cmd.CreateParameter();
                    dataparamType.ParameterName = sTypeParam;

                    IDataParameter dataparamParentId = cmd.CreateParameter();
                    dataparamParentId.ParameterName = sParentIdParam;

                    IDataParameter dataparamIsSmart = cmd.CreateParameter();
                    dataparamIsSmart.ParameterName = sIsSmartParam;

                    IDataParameter dataparamChangesetId = cmd.CreateParameter();
                    dataparamChangesetId.ParameterName = sChangesetIdParam;

                    cmd.Parameters.Add(dataparamObjId);
                    cmd.Parameters.Add(dataparamType);
                    cmd.Parameters.Add(dataparamParentId);
                    cmd.Parameters.Add(dataparamIsSmart);
                    cmd.Parameters.Add(dataparamChangesetId);

                    cmd.CommandText = string.Format(
                        "INSERT INTO branch (iobjid, sname, fidparent, ssmart, ichangesetid) " +
                        "VALUES ({0}, {1}, {2}, {3}, {4})",
                        sObjIdParam, sTypeParam, sParentIdParam, sIsSmartParam, sChangesetIdParam);

                    for (int i = 0; i < branches.Count; i++)
                    {
                        BranchInfo branchInfo = branches[i];

                        dataparamObjId.Value = branchInfo.Id;
                        // The name passes through GetParamStringEscaped before binding, while
                        // SaveLabels binds label names as given.
                        dataparamType.Value = mDataConn.GetParamStringEscaped(branchInfo.Name);
                        dataparamParentId.Value = branchInfo.ParentBranchId;
                        // The smart flag is stored as the string "T" or "F".
                        dataparamIsSmart.Value = (branchInfo.IsSmart) ? "T" : "F";
                        dataparamChangesetId.Value = branchInfo.Changeset;

                        cmd.ExecuteNonQuery();

                        if (progress != null)
                        {
                            progress.Increment();
                        }
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(cmconn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(cmconn);
            }
        }


        /// <summary>
        /// For each ChangesetInfo, rows whose iparentid equals minus its Id take its ChangesetId.
        /// Id 1500 with ChangesetId 7 turns iparentid -1500 into 7, so parent links first recorded
        /// as negated object ids end up holding changeset numbers.
        /// </summary>
        internal void FixParentCsetReferences(RepId repId, List<ChangesetInfo> csetReferences,
            IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);
                try
                {
                    cmd.Parameters.Clear();

                    string sObjIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                    string sChangesetIdParam = mDataConn.GetParametersNamePrefix() + "ichangesetid";

                    IDataParameter dataparamObjId = cmd.CreateParameter();
                    dataparamObjId.ParameterName = sObjIdParam;

                    IDataParameter dataparamChangesetId = cmd.CreateParameter();
                    dataparamChangesetId.ParameterName = sChangesetIdParam;

                    cmd.Parameters.Add(dataparamObjId);
                    cmd.Parameters.Add(dataparamChangesetId);

                    // The minus sign is part of the SQL text, so the bound objid stays positive;
                    // without it the update would match rows whose parent equals the object id
                    // itself.
                    cmd.CommandText = string.Format(
                        "UPDATE changeset SET iparentid ={0} WHERE iparentid=-{1}",
                        sChangesetIdParam, sObjIdParam);

                    // Progress advances once per ChangesetInfo, not once per updated row.
                    foreach (ChangesetInfo edge in csetReferences)
                    {
                        dataparamObjId.Value = edge.Id;
                        dataparamChangesetId.Value = edge.ChangesetId;

                        cmd.ExecuteNonQuery();

                        if (progress != null)
                        {
                            progress.Increment();
                        }
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(cmconn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Inserts one marker row per MarkerInfo, binding id, name and changeset exactly as given.
        /// </summary>
        internal void SaveLabels(RepId repId, List<MarkerInfo> labels,
            IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

                try
                {
                    cmd.Parameters.Clear();

                    string sIdParam = mDataConn.GetParametersNamePrefix() + "objid";
                    string sNameParam = mDataConn.GetParametersNamePrefix() + "sname";
                    string sChangesetIdParam = mDataConn.GetParametersNamePrefix() + "cset";

                    IDataParameter dataparamId = cmd.CreateParameter();
                    dataparamId.ParameterName = sIdParam;

                    IDataParameter dataparamName = cmd.CreateParameter();
                    dataparamName.ParameterName = sNameParam;

                    IDataParameter dataparamChangesetId = cmd.CreateParameter();
                    dataparamChangesetId.ParameterName = sChangesetIdParam;

                    cmd.Parameters.Add(dataparamId);
                    cmd.Parameters.Add(dataparamName);
                    cmd.Parameters.Add(dataparamChangesetId);

                    cmd.CommandText = string.Format(
                        "INSERT INTO marker (iobjid, sname, fidchangeset) " +
                        "VALUES ({0}, {1}, {2})",
                        sIdParam, sNameParam, sChangesetIdParam);

                    foreach (MarkerInfo label in labels)
                    {
                        dataparamId.Value = label.Id;
                        dataparamName.Value = label.Name;
                        dataparamChangesetId.Value = label.Changeset;

                        cmd.ExecuteNonQuery();

                        if (progress != null)
                        {
                            progress.Increment();
                        }
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(cmconn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Repoints existing markers: for each pair, the marker with iobjid = LabelId gets
        /// fidchangeset = ChangesetId. A LabelId with no matching row updates nothing, and
        /// ExecuteNonQuery raises no error for that.
        /// </summary>
        internal void UpdateLabeledCsets(RepId repId, IList<LabeledCset> labeledCsets,
            IOperationProgress progress)
        {
            CmConnection cmconn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = mDataConn.CreateCommand(cmconn, EnumCommandType.cmdNormal);

                try
                {
                    cmd.Parameters.Clear();

                    string sIdParam = mDataConn.GetParametersNamePrefix() + "id";
                    string sChangesetIdParam = mDataConn.GetParametersNamePrefix() + "cset";

                    IDataParameter dataparamId = cmd.CreateParameter();
                    dataparamId.ParameterName = sIdParam;

                    IDataParameter dataparamChangesetId = cmd.CreateParameter();
                    dataparamChangesetId.ParameterName = sChangesetIdParam;

                    cmd.Parameters.Add(dataparamId);
                    cmd.Parameters.Add(dataparamChangesetId);

                    cmd.CommandText = string.Format(
                        "UPDATE marker SET fidchangeset={0} WHERE iobjid={1}",
                        sChangesetIdParam, sIdParam);

                    foreach (LabeledCset labeledCset in labeledCsets)
                    {
                        dataparamId.Value = labeledCset.LabelId;
                        dataparamChangesetId.Value = labeledCset.ChangesetId;
                        cmd.ExecuteNonQuery();

                        if (progress != null)
                        {
                            progress.Increment();
                        }
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(cmconn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(cmconn);
            }
        }

        /// <summary>
        /// Protected, so a subclass that overrides the virtual save methods can reach the same
        /// connection.
        /// </summary>
        protected DataConnection mDataConn;
        /// <summary>
        /// Allocates new object ids for directory-children records and merge rows.
        /// </summary>
        SqlDataQuery mDataQuery;

        /// <summary>
        /// Used here only to pass on to each RepObjectStorer.
        /// </summary>
        SeidStore mSeidStore;
        /// <summary>
        /// Receives the directory-children records built in SaveChildItems.
        /// </summary>
        ISaveDirectoryChildren mSaveDirectoryChildren;

        /// <summary>
        /// Sink for directory-children records, with one ObjectData per directory revision in each
        /// call from SaveChildItems, so storing those blobs is supplied from outside this class.
        /// </summary>
        internal interface ISaveDirectoryChildren
        {
            void SaveDirectoriesChildren(RepId repId, IList<ObjectData> dirDatas);
        }
    }
}

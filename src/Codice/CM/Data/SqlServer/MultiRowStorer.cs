/*
 * Writes batches of repository records to SQL tables: objects, revisions, references, revision
 * merges, changesets, branches, labels and items, each batch as one multi-row INSERT statement.
 * Every Save method follows the same steps. It takes a repository connection from the shared
 * DataConnection and creates a command. For each row it adds a set of parameters named by the
 * connection's prefix, a field tag and the row index, and appends a matching value tuple. It
 * executes once, then clears the parameters and releases the command and connection in finally
 * blocks. All but SaveRevisionMerges then advance an optional progress counter, and only
 * SaveRepObjects consults the SeidStore.
 */
using System.Collections.Generic;
using System.Text;
using System.Data;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Security;

namespace Codice.CM.Data.SqlServer
{
    /// <summary>
    /// Keeps no per-batch state between calls; parameter names are unique only within one command,
    /// so each Save call builds, uses and releases its own command.
    /// </summary>
    internal class MultiRowStorer
    {
        internal MultiRowStorer(
            DataConnection dataConn,
            SeidStore seidStore)
        {
            mDataConn = dataConn;
            mSeidStore = seidStore;
        }

        /// <summary>
        /// Inserts object-table rows for objects of a single ObjectType, all tagged with the same
        /// replicationLogId. It changes the passed infos: FIdOwner is overwritten with the resolved
        /// seid, and an empty GUID is replaced by a new one, so callers see these values
        /// afterwards. Progress advances only after the statement has executed; if execution
        /// throws, the exception passes through both finally blocks and progress is left untouched.
        /// </summary>
        internal void SaveRepObjects(
            RepId repId,
            List<RepObjectInfo> repObjectInfos,
            ObjectType type,
            long replicationLogId,
            IOperationProgress progress)
        {
            // Owner seids are resolved in a separate pass before the repository connection is
            // taken, so every GetOrCreateSeid call with the Force option completes before the
            // insert starts; each result is written to FIdOwner, which the second loop binds as
            // the fidowner parameter.
            foreach (RepObjectInfo objInfo in repObjectInfos)
            {
                objInfo.FIdOwner = mSeidStore.
                    GetOrCreateSeid(repId, objInfo.Owner,
                        Server.UserCreationControl.Active.Force);
            }

            // One connection serves the whole batch and is released in the outer finally whether
            // or not the insert succeeds.
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO object " +
                        COLUMNS +
                        " VALUES ");

                    // Row index appended to every parameter name so the names stay unique within
                    // the command; for the third object (i = 2) the id parameter is named prefix +
                    // "id2".
                    int i = 0;

                    // The same prefix goes into both the parameter names and the SQL text, so each
                    // placeholder in a tuple refers to the parameter just added.
                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (RepObjectInfo objInfo in repObjectInfos)
                    {
                        // iobjid
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, objInfo.Id);

                        // scomment
                        string paramCommentName = prefix + "comment" + i;

                        // The comment length check runs for each object while the statement is
                        // still being built, before anything is sent to the database.
                        CommentLengthChecker.CheckCommentLimit(mDataConn.Config, objInfo.Comment);

                        // A null comment is bound as DBNull.Value, giving SQL NULL; otherwise the
                        // string returned by GetParamStringEscaped is bound.
                        AddParam(cmd, paramCommentName, objInfo.Comment != null ?
                            (object)mDataConn.GetParamStringEscaped(objInfo.Comment) : System.DBNull.Value);

                        // dtimestamp
                        string paramDateName = prefix + "date" + i;
                        AddParam(cmd, paramDateName, objInfo.UtcTimeStamp);

                        // itype
                        string paramTypeName = prefix + "type" + i;
                        // The same type value goes on every row, cast to short so the parameter
                        // carries a 16-bit number.
                        AddParam(cmd, paramTypeName, (short)type);

                        // fidacl
                        string paramAclName = prefix + "acl" + i;
                        AddParam(cmd, paramAclName, objInfo.FIdAcl);

                        // fidowner
                        string paramOwnerName = prefix + "owner" + i;
                        AddParam(cmd, paramOwnerName, objInfo.FIdOwner);

                        // iguidhigh, iguidlow
                        if (objInfo.GUID == System.Guid.Empty)
                            objInfo.GUID = System.Guid.NewGuid();

                        // By this point an empty GUID has been replaced with a new one and written
                        // back to objInfo, so each inserted object row gets a non-empty GUID.
                        long guidHigh;
                        long guidLow;
                        // GuidToLongs splits the 128-bit GUID into two 64-bit values, bound to the
                        // iguidhigh and iguidlow columns.
                        GUIDStorer.
                            GuidToLongs(objInfo.GUID, out guidHigh, out guidLow);

                        string paramGuidHighName = prefix + "guidhigh" + i;
                        AddParam(cmd, paramGuidHighName, guidHigh);

                        string paramGuidLowName = prefix + "guidlow" + i;
                        AddParam(cmd, paramGuidLowName, guidLow);

                        // fidreplicationlog
                        string paramLogName = prefix + "log" + i;
                        AddParam(cmd, paramLogName, replicationLogId);

                        // Tuple order must match COLUMNS. The fourth position is the sname column,
                        // written as a literal in the SQL text rather than as a parameter.
                        insert.AppendFormat(
                            "({0}, {1}, {2}, '', {3}, {4}, {5}, {6}, {7}, {8}),",
                            paramIdName,
                            paramCommentName,
                            paramDateName,
                            paramTypeName,
                            paramAclName,
                            paramOwnerName,
                            paramGuidHighName,
                            paramGuidLowName,
                            paramLogName);

                        i++;
                    }

                    // Drops the comma after the last tuple; this relies on the list holding at
                    // least one object, because otherwise the character removed is the space after
                    // VALUES.
                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    // The whole batch is sent as a single INSERT statement, so its rows are
                    // inserted or rejected together.
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    // Parameters are cleared before the command is handed back to ReleaseCommand,
                    // so none of this batch's values stay attached to it.
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            // The progress argument is optional; when one is given, it advances by the number of
            // objects.
            if (progress == null)
                return;

            progress.Increment(repObjectInfos.Count);
        }

        /// <summary>
        /// revisionInfos is a non-generic IList, so foreach casts each element to RevisionInfo; an
        /// element of another type raises InvalidCastException while the statement is being built,
        /// before any SQL runs.
        /// </summary>
        internal void SaveRevisions(
            RepId repId,
            System.Collections.IList revisionInfos,
            IOperationProgress progress)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO revision " +
                        COLUMNS_REVISION +
                        " VALUES ");

                    int i = 0;

                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (RevisionInfo revInfo in revisionInfos)
                    {
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, revInfo.Id);

                        string paramItemName = prefix + "item" + i;
                        AddParam(cmd, paramItemName, revInfo.ItemId);

                        string paramParentName = prefix + "parent" + i;
                        AddParam(cmd, paramParentName, revInfo.ParentId);

                        string paramBranchName = prefix + "br" + i;
                        AddParam(cmd, paramBranchName, revInfo.BranchId);

                        string paramChangesetName = prefix + "cs" + i;
                        AddParam(cmd, paramChangesetName, revInfo.Changeset);

                        string paramTypeName = prefix + "type" + i;
                        // The revision type is cast to short before binding, as in the other
                        // methods that bind a type value.
                        AddParam(cmd, paramTypeName, (short)revInfo.Type);

                        string paramSizeName = prefix + "size" + i;
                        AddParam(cmd, paramSizeName, revInfo.Size);

                        string paramHashName = prefix + "hash" + i;
                        // A null Hash becomes DBNull.Value; the object cast lets the ?? operator
                        // combine the hash value with DBNull.
                        AddParam(cmd, paramHashName,
                            (object)revInfo.Hash ?? System.DBNull.Value);

                        // Tuple order must match COLUMNS_REVISION: id, item, parent revision,
                        // branch, changeset, type, size, hash.
                        insert.AppendFormat(
                            "({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}),",
                            paramIdName,
                            paramItemName,
                            paramParentName,
                            paramBranchName,
                            paramChangesetName,
                            paramTypeName,
                            paramSizeName,
                            paramHashName);

                        i++;
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            if (progress == null)
                return;

            progress.Increment(revisionInfos.Count);
        }

        /// <summary>
        /// Inserts reference rows into the same object table as SaveRepObjects, but only the id,
        /// timestamp, GUID halves and replication log come from parameters. The comment and name
        /// are literals in the SQL text, and itype, fidacl and fidowner are the fixed literals 0,
        /// -1 and -1.
        /// </summary>
        internal void SaveReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO object " +
                        COLUMNS_REFERENCES +
                        " VALUES ");

                    int i = 0;

                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (DataObjectBase reference in references)
                    {
                        // iobjid
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, reference.ObjId);

                        // dtimestamp
                        string paramDateName = prefix + "date" + i;
                        // The server clock is read once per row, not once per batch, so rows in
                        // one batch may carry slightly different timestamps.
                        AddParam(cmd, paramDateName, Server.SystemDateTime.GetDateTime());

                        // iguidhigh, iguidlow
                        long guidHigh;
                        long guidLow;
                        // Unlike SaveRepObjects, an empty GUID is not replaced here;
                        // reference.GUID is split and stored as it is.
                        GUIDStorer.
                            GuidToLongs(reference.GUID, out guidHigh, out guidLow);

                        string paramGuidHighName = prefix + "guidhigh" + i;
                        AddParam(cmd, paramGuidHighName, guidHigh);

                        string paramGuidLowName = prefix + "guidlow" + i;
                        AddParam(cmd, paramGuidLowName, guidLow);

                        // fidreplicationlog
                        string paramLogName = prefix + "log" + i;
                        // Each reference supplies its own replication log id, whereas
                        // SaveRepObjects binds one id for the whole batch.
                        AddParam(cmd, paramLogName, reference.FIdReplicationLog);

                        // Tuple order must match COLUMNS_REFERENCES: literals fill the comment,
                        // name, itype, fidacl and fidowner positions.
                        insert.AppendFormat(
                            "({0}, '', {1}, '', 0, -1, -1, {2}, {3}, {4}),",
                            paramIdName,
                            paramDateName,
                            paramGuidHighName,
                            paramGuidLowName,
                            paramLogName);

                        i++;
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            if (progress == null)
                return;

            progress.Increment(references.Count);
        }

        /// <summary>
        /// Inserts revision merge rows whose object ids are allocated here rather than supplied by
        /// the caller. It takes no progress argument, so nothing is reported when it finishes.
        /// </summary>
        internal void SaveRevisionMerges(RepId repId, IList<RevisionMergeData> revisionmerges)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO revisionmerge " +
                        COLUMNS_REVISIONMERGES +
                        " VALUES ");

                    // Ids for all rows are reserved in one Sequencer call for revisionmerges.Count
                    // entries and used by position, so seids[i] goes to revisionmerges[i]; the
                    // returned collection must hold at least that many ids.
                    var seids = mDataConn.Sequencer.GetNextRepositoryObjectIds(repId, revisionmerges.Count);

                    var prefix = mDataConn.GetParametersNamePrefix();

                    for (int i = 0; i < revisionmerges.Count; i++)
                    {
                        var merge = revisionmerges[i];

                        // iobjid
                        string paramId = prefix + "id" + i;
                        AddParam(cmd, paramId, seids[i]);

                        // fidsourcerevision
                        string paramSource = prefix + "src" + i;
                        AddParam(cmd, paramSource, merge.SourceRevisionId);

                        // fiddestinationrevision
                        string paramDestination = prefix + "dst" + i;
                        AddParam(cmd, paramDestination, merge.DestinationRevisionId);

                        // itype
                        string paramType = prefix + "type" + i;
                        // merge.Type is bound without a cast, so the parameter takes whatever type
                        // that property has, unlike the short casts in the other methods.
                        AddParam(cmd, paramType, merge.Type);

                        // fiddestinationchangeset
                        string paramChangeset = prefix + "cs" + i;
                        AddParam(cmd, paramChangeset, merge.DestinationChangesetId);

                        // fidlinkrealization
                        string paramLink = prefix + "link" + i;
                        AddParam(cmd, paramLink, merge.LinkRealizationId);

                        insert.AppendFormat(
                            "({0}, {1}, {2}, {3}, {4}, {5}),",
                            paramId,
                            paramSource,
                            paramDestination,
                            paramType,
                            paramChangeset,
                            paramLink);
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }
        }

        /// <summary>
        /// Inserts changeset rows. c.Id fills iobjid, while c.ChangesetId fills the separate
        /// ichangesetid column.
        /// </summary>
        internal void SaveChangesets(
            RepId repId,
            List<ChangesetInfo> changesets,
            IOperationProgress progress)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO changeset " +
                        COLUMNS_CHANGSET +
                        " VALUES ");

                    int i = 0;

                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (ChangesetInfo c in changesets)
                    {
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, c.Id);

                        string paramChangesetName = prefix + "cset" + i;
                        AddParam(cmd, paramChangesetName, c.ChangesetId);

                        string paramBranchName = prefix + "br" + i;
                        AddParam(cmd, paramBranchName, c.BranchId);

                        string paramRootName = prefix + "root" + i;
                        AddParam(cmd, paramRootName, c.RootRevId);

                        string paramParentName = prefix + "parent" + i;
                        AddParam(cmd, paramParentName, c.ParentId);

                        string paramCompleteName = prefix + "complete" + i;
                        // The completion flag is stored as the single character "T" or "F".
                        AddParam(cmd, paramCompleteName, c.bIsComplete ? "T" : "F");

                        insert.AppendFormat(
                            "({0}, {1}, {2}, {3}, {4}, {5}),",
                            paramIdName,
                            paramChangesetName,
                            paramBranchName,
                            paramRootName,
                            paramParentName,
                            paramCompleteName);

                        i++;
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            if (progress == null)
                return;

            progress.Increment(changesets.Count);
        }

        /// <summary>
        /// Inserts branch rows with their name, parent, smart flag and changeset; the smart flag is
        /// stored as "T" or "F", like the changeset completion flag.
        /// </summary>
        internal void SaveBranches(
            RepId repId,
            List<BranchInfo> branches,
            IOperationProgress progress)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO branch " +
                        COLUMNS_BRANCH +
                        " VALUES ");

                    int i = 0;

                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (BranchInfo b in branches)
                    {
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, b.Id);

                        string paramNameName = prefix + "name" + i;
                        AddParam(cmd, paramNameName, b.Name);

                        string paramParentName = prefix + "parent" + i;
                        AddParam(cmd, paramParentName, b.ParentBranch);

                        string paramSmartName = prefix + "smart" + i;
                        AddParam(cmd, paramSmartName, b.IsSmart ? "T" : "F");

                        string paramChangesetName = prefix + "cs" + i;
                        AddParam(cmd, paramChangesetName, b.Changeset);

                        insert.AppendFormat(
                            "({0}, {1}, {2}, {3}, {4}),",
                            paramIdName,
                            paramNameName,
                            paramParentName,
                            paramSmartName,
                            paramChangesetName);

                        i++;
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            if (progress == null)
                return;

            progress.Increment(branches.Count);
        }

        /// <summary>
        /// Labels go into the marker table with only their object id, name and changeset.
        /// </summary>
        internal void SaveLabels(
            RepId repId,
            List<MarkerInfo> labels,
            IOperationProgress progress)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO marker " +
                        COLUMNS_MARKER +
                        " VALUES ");

                    int i = 0;

                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (MarkerInfo label in labels)
                    {
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, label.Id);

                        string paramNameName = prefix + "name" + i;
                        AddParam(cmd, paramNameName, label.Name);

                        string paramChangesetName = prefix + "cs" + i;
                        AddParam(cmd, paramChangesetName, label.Changeset);

                        insert.AppendFormat(
                            "({0}, {1}, {2}),",
                            paramIdName,
                            paramNameName,
                            paramChangesetName);

                        i++;
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            if (progress == null)
                return;

            progress.Increment(labels.Count);
        }

        /// <summary>
        /// items is a non-generic IList, so foreach casts each element to ItemInfo; each item's
        /// type is narrowed to short before binding.
        /// </summary>
        internal void SaveItems(
            RepId repId,
            System.Collections.IList items,
            IOperationProgress progress)
        {
            CmConnection dataConn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = mDataConn.CreateCommand(
                    dataConn, EnumCommandType.cmdNormal);

                try
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append(
                        "INSERT INTO item " +
                        COLUMNS_ITEM +
                        " VALUES ");

                    int i = 0;

                    var prefix = mDataConn.GetParametersNamePrefix();

                    foreach (ItemInfo item in items)
                    {
                        string paramIdName = prefix + "id" + i;
                        AddParam(cmd, paramIdName, item.Id);

                        string paramTypeName = prefix + "type" + i;
                        AddParam(cmd, paramTypeName, (short)item.Type);

                        insert.AppendFormat(
                            "({0}, {1}),",
                            paramIdName,
                            paramTypeName);

                        i++;
                    }

                    insert.Remove(insert.Length - 1, 1);
                    cmd.CommandText = insert.ToString();

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(dataConn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(dataConn);
            }

            if (progress == null)
                return;

            progress.Increment(items.Count);
        }

        /// <summary>
        /// Creates the parameter through the CmCommand wrapper but adds it to the wrapped command's
        /// own Parameters collection through command.Cmd. No DbType or size is set, so the runtime
        /// type of paramValue decides the parameter type; the callers' casts to short and their
        /// DBNull substitutions therefore shape what reaches the database.
        /// </summary>
        void AddParam(
            CmCommand command,
            string paramName,
            object paramValue)
        {
            IDbDataParameter result = command.CreateParameter();

            result.ParameterName = paramName;
            result.Value = paramValue;

            command.Cmd.Parameters.Add(result);
        }

        /// <summary>
        /// Column list for SaveRepObjects; the tuple built there must list its values in this same
        /// order.
        /// </summary>
        const string COLUMNS =
            " (iobjid, scomment, dtimestamp, sname, itype, fidacl,   fidowner, iguidhigh, iguidlow, fidreplicationlog)";

        const string COLUMNS_REVISION =
            " (iobjid, fiditem, fidparentrevision,  fidbranch, fidchangeset, itype, isize, shash) ";

        /// <summary>
        /// Same columns as COLUMNS, for the same object table; SaveReferences builds its tuples in
        /// this order.
        /// </summary>
        const string COLUMNS_REFERENCES =
            "(iobjid, scomment, dtimestamp, sname, itype, fidacl, fidowner, iguidhigh, iguidlow, fidreplicationlog)";

        /// <summary>
        /// Column order for SaveRevisionMerges, whose first value is a sequencer-allocated id.
        /// </summary>
        const string COLUMNS_REVISIONMERGES =
            " (iobjid, fidsourcerevision, fiddestinationrevision,  itype, fiddestinationchangeset, fidlinkrealization) ";

        /// <summary>
        /// Column order for SaveChangesets; scomplete receives "T" or "F".
        /// </summary>
        const string COLUMNS_CHANGSET =
            "(iobjid, ichangesetid, fidbranch, fidrootrevision, iparentid, scomplete)";

        /// <summary>
        /// Column order for SaveBranches; ssmart receives "T" or "F".
        /// </summary>
        const string COLUMNS_BRANCH =
            "(iobjid, sname, fidparent, ssmart, ichangesetid)";

        const string COLUMNS_MARKER =
            "(iobjid, sname, fidchangeset)";

        const string COLUMNS_ITEM =
            "(iobjid, itype)";

        /// <summary>
        /// Supplies every Save method with connections, commands and the parameter prefix; it also
        /// provides the configuration for the comment check and the sequencer that allocates merge
        /// ids.
        /// </summary>
        DataConnection mDataConn;
        /// <summary>
        /// Read only by SaveRepObjects, to turn each object's owner into a seid.
        /// </summary>
        SeidStore mSeidStore;
    }
}

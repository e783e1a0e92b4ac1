/*
 * Loads the data for one repository's release diagram in two stages, each a list of named SQL
 * queries whose results become named tables of a single SerializedBranchExplorerData dataset.
 * Stage 0 reads branches, changesets inside the date range and link realizations, then drops
 * branches that neither were created in the range nor hold a changeset from it, and finally
 * collects the owner SEIDs of the remaining changesets and branches. Stage 1 reads the labels
 * created in the range and their owners' SEIDs. The stage table is static and is built by the
 * first instance only, so the parameter prefix inside its SQL comes from that instance's
 * connection. Each stage borrows one repository connection and hands it back when done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Data.Security;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    class ReleaseDiagramQueryHelper
    {
        /// <summary>
        /// Shared by every instance and set by the first constructor call.
        /// </summary>
        private static ILog mLog;

#region attributes

        /// <summary>
        /// The start and end dates are bound to the date-filtered queries and also used by the
        /// in-memory branch filter, so both steps use the same range.
        /// </summary>
        internal ReleaseDiagramQueryHelper(RepId repId,
                                           DateTime start,
                                           DateTime end, DataConnection conn)
        {
            mRepId = repId;
            mStartDate = start;
            mEndDate = end;
            mDataConn = conn;

            if (mLog == null)
            {
                mLog = LogManager.GetLogger("Sql");
            }
            // Only the first construction builds the stages; later instances reuse the same query
            // strings.
            if (mStages == null)
            {
                InitializeStages();
            }
        }

        void InitializeStages()
        {
            // The outer index is the stage number passed to GetStageInfo. Each inner entry is a
            // pair of the table name and its SQL. Stage 0 runs three queries in order and stage 1
            // runs one.
            string[][][] stages =
                new string[][][]
                {
                    new string[][] {
                        new string[] { "Branches", GetBranchesQuery() },
                        new string[] { "Changesets", GetChangesetsQuery() },
                        new string[]{"Links", GetLinksQuery()}
                    },
                    new string[][]
                    {
                        new string[] {"Labels", GetLabelsQuery()}
                    }
                };
            mStages = stages;
        }

        /// <summary>
        /// Runs the stage's queries in order on the same connection, adding one table per query,
        /// then logs each table's row count and the total elapsed milliseconds.
        /// </summary>
        SerializedBranchExplorerData GetStageInfo(CmConnection conn, string[][] stage)
        {
            SerializedBranchExplorerData result = new SerializedBranchExplorerData();
            long initialTicks = Environment.TickCount;

            mLog.Debug("ReleaseDiagram start querying...");

            foreach (string[] queryData in stage)
            {
                AddTableToResult(result,
                                 conn,
                                 queryData[0],
                                 queryData[1]);
            }

            LogTablesOnDataset(result, initialTicks);
            return result;
        }

        /// <summary>
        /// Accepts only the stages defined in mStages, 0 and 1, and returns null for any other
        /// value. For example, stage 2 or -1 gives null without opening a connection.
        /// </summary>
        internal SerializedBranchExplorerData GetStageInfo(int stage,
            RepositorySeidCache repositorySeidCache)
        {
            if (stage < 0 || stage >= mStages.GetLength(0)) return null;

            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);

            SerializedBranchExplorerData result;

            try
            {
                result = GetStageInfo(conn, mStages[stage]);
                // Filtering happens before SEIDs are collected, so no SEID is read for the owners
                // of branches that get dropped.
                if (stage == 0)
                {
                    FilterUnusedBranches(result);

                    // One dictionary serves both tables, so an owner that has already been read
                    // for a changeset is not read again for a branch.
                    result.Seids = new Dictionary<long, SEID>();
                    AddSeidsFromTable(conn, result.Tables["Changesets"], repositorySeidCache, result.Seids);
                    AddSeidsFromTable(conn, result.Tables["Branches"], repositorySeidCache, result.Seids);
                }
                else if (stage == 1)
                {
                    result.Seids = new Dictionary<long, SEID>();
                    AddSeidsFromTable(conn, result.Tables["Labels"], repositorySeidCache, result.Seids);
                }

            }
            finally
            {
                // Runs even when a query throws, so the connection is always handed back.
                mDataConn.ReleaseConnection(conn);
            }

            return result;
        }

        /// <summary>
        /// Reads the FIDOWNER column of each row and resolves it through the repository's SEID
        /// cache. Owner ids already present in the dictionary are skipped, so each owner is looked
        /// up once per stage.
        /// </summary>
        void AddSeidsFromTable(
            CmConnection conn,
            DataTable dataTable,
            RepositorySeidCache repositorySeidCache,
            Dictionary<long, SEID> seids)
        {
            Data.Security.SeidCache cache = repositorySeidCache.GetCache(mRepId);
            foreach (DataRow row in dataTable.Rows)
            {
                long seidId = Convert.ToInt64(row["FIDOWNER"]);

                if (seids.ContainsKey(seidId))
                    continue;

                seids.Add(
                    seidId,
                    Data.Security.SeidReader.GetSeidFromId(
                        mDataConn, conn, cache, seidId));
            }
        }

        // Optimization to remove unused branches.
        void FilterUnusedBranches(DataSet ds)
        {
            // Relies on stage 0 having already added both tables under these names.
            DataTable branches = ds.Tables["Branches"];
            DataTable changesets = ds.Tables["Changesets"];

            // Used as a set whose keys are the branch ids of the changesets in the date range; the
            // values are unused.
            Hashtable usedBranches = new Hashtable();
            foreach (DataRow row in changesets.Rows)
            {
                long changesetId = Convert.ToInt64(row["FIDBRANCH"]);
                usedBranches[changesetId] = null;
            }

            // Rows are collected first and removed afterwards, because removing rows from a
            // DataTable while enumerating its Rows throws.
            IList<DataRow> branchesToRemove = new List<DataRow>();
            foreach (DataRow row in branches.Rows)
            {
                long branchId = Convert.ToInt64(row["BRID"]);
                // A branch is kept if it was created in the range or has at least one changeset in
                // it. For example, an old branch with no changesets in the range is removed, while
                // an old branch that has a new changeset is kept.
                if (!InsideDateRange(row) && !usedBranches.ContainsKey(branchId))
                {
                    branchesToRemove.Add(row);
                }
            }
            foreach (DataRow row in branchesToRemove)
            {
                branches.Rows.Remove(row);
            }
        }

        /// <summary>
        /// Both ends of the range are inclusive, matching the BETWEEN used in the SQL.
        /// </summary>
        bool InsideDateRange(DataRow row)
        {
            // The stored value is converted through the provider, because the timestamp column's
            // representation can differ between database providers.
            DateTime date = DataParam.GetTimeStamp(mDataConn.Provider, row["BRDATE"]);
            return date >= mStartDate && date <= mEndDate;
        }

        /// <summary>
        /// Builds a single info line such as "ReleaseDiagram (120 ms) records returned:
        /// [Branches:5] [Changesets:40] [Links:2]".
        /// </summary>
        void LogTablesOnDataset(DataSet result, long initialTicks)
        {
            StringBuilder sb = new StringBuilder();
            
            sb.AppendFormat("ReleaseDiagram ({0} ms) records returned:",
                            Environment.TickCount - initialTicks);
            
            foreach (DataTable table in result.Tables)
                sb.AppendFormat(" [{0}:{1}]",
                                table.TableName, table.Rows.Count);

            mLog.Info(sb.ToString());
        }

        /// <summary>
        /// Wraps any failure in a CmException that carries the query text and the inner message.
        /// The original exception object is not passed on, and the section's end time is not
        /// logged.
        /// </summary>
        void AddTableToResult(DataSet result, CmConnection conn, string table, string query)
        {
            try
            {
                StartMeasure(table);
                // Whether the date parameters are bound depends only on whether the SQL text
                // contains "startdate". In stage 0 this is true for the changesets query but not
                // for the branches and links queries.
                bool querydate = (query.IndexOf("startdate") >= 0);
                DataTable dt = GetTableFromQuery(conn, query, querydate);
                // Renames the result so that the filter, the SEID collection and the callers can
                // find the table by its stage name.
                dt.TableName = table;
                result.Tables.Add(dt);
                EndMeasure(table);
            }
            catch (Exception ex)
            {
                throw new CmException(
                    "ERROR_EXECUTING_QUERY",
                    new object[] { query, ex.Message });
            }
        }

        /// <summary>
        /// Runs one query on a fresh command from the connection and returns its result as a
        /// DataTable. When dates are requested, it first binds mStartDate and mEndDate.
        /// </summary>
        DataTable GetTableFromQuery(
            CmConnection conn, string query, bool bQueryDates)
        {
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                command.Parameters.Clear();

                if (bQueryDates)
                {
                    // The names must equal the placeholders that the query builders put in the
                    // SQL, which are the prefix followed by startdate or enddate.
                    char charDef = mDataConn.GetParametersNamePrefix();
                    IDbDataParameter param = command.CreateParameter();
                    param.ParameterName = charDef + "startdate";
                    DataParam.AssignTimeStamp(mDataConn.Provider, param, mStartDate);

                    IDbDataParameter param2 = command.CreateParameter();
                    param2.ParameterName = charDef + "enddate";
                    DataParam.AssignTimeStamp(mDataConn.Provider, param2, mEndDate);

                    command.Parameters.Add(param);
                    command.Parameters.Add(param2);
                }

                command.CommandText = query;
                return mDataConn.GetDataTable(command);
            }
            finally
            {
                // Parameters are cleared on both the success and failure paths before the command
                // is released.
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Reads every branch whose head changeset is complete and belongs to a branch; it has no
        /// date filter, so range filtering is left to FilterUnusedBranches. The {0} placeholder
        /// receives the numeric branch object type.
        /// </summary>
        string GetBranchesQuery()
        {
            return string.Format(
                "SELECT " +
                "  b.iobjid as BRID, " +
                "  b.fidparent as BRPARENT, " +
                "  b.sname as BRNAME, " +
                "  o.dtimestamp AS BRDATE, " +
                "  b.ichangesetid AS HEADCS, " +
                "  o.iguidhigh AS GUIDHIGH, " +
                "  o.iguidlow AS GUIDLOW, " +
                "  o.fidacl AS FIDACL, " +
                "  o.fidowner AS FIDOWNER " +
                "FROM branch b, object o, changeset cs " +
                " WHERE (o.itype ={0}) AND (o.iobjid = b.iobjid) AND " +
                " (cs.ichangesetid = b.ichangesetid) AND " +
                " (cs.scomplete = 'T') AND " +
                " (cs.fidbranch <> -1)" +
                "ORDER BY b.iobjid", (int)ObjectType.Branch
                );
        }

        /// <summary>
        /// Reads the complete changesets whose timestamp lies in the range, sorted by branch, then
        /// time, then id. The left joins keep changesets that have no replication log, which then
        /// have null server and repository columns. {0} is the parameter prefix and {1} is the
        /// changeset object type.
        /// </summary>
        string GetChangesetsQuery()
        {
            return string.Format(
                "SELECT " +
                "  o.dtimestamp, " +
                "  c.fidbranch, " +
                "  c.ichangesetid, " +
                "  c.iobjid, " +
                "  c.iparentid, " +
                " rs.sserver, " +
                "  rs.srepository, " +
                "  o.iguidhigh, " +
                "  o.iguidlow, " +
                "  o.fidowner " +
                "FROM changeset c " +
                "  INNER JOIN object o ON (o.itype ={1}) AND (c.iobjid = o.iobjid) " +
                "  LEFT JOIN replicationlog rl ON (o.fidreplicationlog = rl.iobjid) " +
                "  LEFT JOIN replicationsource rs ON (rl.fidreplicationsource = rs.iobjid) " +
                "WHERE c.scomplete = 'T' AND c.fidbranch <> -1 AND " +
                "  o.dtimestamp BETWEEN {0}startdate AND {0}enddate " +
                "ORDER BY " +
                "  c.fidbranch, o.dtimestamp, c.ichangesetid ",
                mDataConn.GetParametersNamePrefix(),
                (int)ObjectType.ChangeSet
                );
        }

        /// <summary>
        /// Reads the labels created in the range whose changeset is complete. BRID is the branch of
        /// the labelled changeset, not of the label object.
        /// </summary>
        string GetLabelsQuery()
        {
            return string.Format(
                "SELECT " +
                "    m.iobjid AS LBID " +
                "    , m.sname AS LBNAME " +
                "    , o.dtimestamp AS LBDATE " +
                "    , m.fidchangeset AS CSETID " +
                "    , c.fidbranch AS BRID " +
                "    , o.iguidhigh AS GUIDHIGH " +
                "    , o.iguidlow AS GUIDLOW " +
                "    , o.fidacl AS FIDACL " +
                "    , o.fidowner AS FIDOWNER " +
                "FROM " +
                "    marker m " +
                "    INNER JOIN object o ON (o.itype ={1}) AND (m.iobjid = o.iobjid) " +
                "    INNER JOIN changeset c ON (m.fidchangeset = c.ichangesetid) " +
                "WHERE o.dtimestamp BETWEEN {0}startdate AND {0}enddate " +
                "AND c.scomplete = 'T' AND c.fidbranch <> -1 " +
                "ORDER BY " +
                "  m.iobjid ",
                mDataConn.GetParametersNamePrefix(),
                (int)ObjectType.Marker
                );
        }

        /// <summary>
        /// Contains no placeholders and no date filter, so every link realization that matches the
        /// literal object types in the joins is returned, whatever the range.
        /// </summary>
        string GetLinksQuery()
        {
            return
                "SELECT " +
                "     olreal.iguidhigh as LINKGUIDHIGH, " +
                "     olreal.iguidlow as LINKGUIDLOW, " +
                "     osrc.iguidhigh as SRCGUIDHIGH, " +
                "     osrc.iguidlow as SRCGUIDLOW, " +
                "     odst.iguidhigh as DSTGUIDHIGH, " +
                "     odst.iguidlow as DSTGUIDLOW, " +
                "     l.sname as LINKNAME " +
                "FROM linkrealization lr  " +
                "       INNER JOIN link l " +
                "         ON (lr.fidlink = l.iobjid ) " +
                "       INNER JOIN object olreal " +
                "         ON (olreal.itype = 10 AND olreal.iobjid = lr.iobjid) " +
                "      INNER JOIN object osrc " +
                "         ON (osrc.iobjid = lr.fidsourceobject) " +
                "       INNER JOIN object odst " +
                "         ON (odst.itype = 15 AND odst.iobjid = lr.fiddestinationobject)";
        }

        /// <summary>
        /// StartMeasure and EndMeasure share mTicks. EndMeasure also resets it, so back-to-back
        /// sections are each timed from the end of the previous one.
        /// </summary>
        void StartMeasure(string section)
        {
            mTicks = (long)Environment.TickCount;
            mLog.DebugFormat("{0} BEGIN", section);
        }

        void EndMeasure(string section)
        {
            long ellapsed = (long)Environment.TickCount;
            mLog.DebugFormat("{0}: {1}ms", section, ellapsed - mTicks);
            mTicks = ellapsed;
        }

        /// <summary>
        /// Per-instance timing mark, written by StartMeasure and EndMeasure.
        /// </summary>
        private long mTicks;
        private RepId mRepId;
        private DateTime mStartDate;
        private DateTime mEndDate;
        private DataConnection mDataConn;

        /// <summary>
        /// Static, so it is shared by all instances of the class.
        /// </summary>
        static string[][][] mStages;
#endregion
    }

}

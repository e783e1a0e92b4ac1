/*
 * Builds the data for a branch explorer view of one repository over a time window. It loads
 * branches, changesets, labels and merge links, each through its own SQL query on its own
 * repository connection. Branch and label rows also yield ACL and owner ids, which go into one
 * SecurityCheckData keyed by branch id or label id. After loading, branches with neither a
 * creation time in the window nor a loaded changeset are dropped, and full names are resolved for
 * the rest. Owner SEIDs are then looked up for every security entry through the SeidCache that
 * also serves the changeset owner lookups.
 */
using System;
using System.Data;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;
using static Codice.CM.Common.BranchExplorerData;
using Codice.CM.Common.Replication;

using Codice.CM.Data.Security;

namespace Codice.CM.Data
{
    /// <summary>
    /// Holds no state apart from the logger; every method takes its connection, repository and
    /// cache from the caller.
    /// </summary>
    internal static class BranchExplorerQuery
    {
        /// <summary>
        /// The order of steps matters. FilterUnusedBranches needs both the branch and the changeset
        /// lists, and name resolution only sees the branches that survive filtering. FillSeids
        /// needs the security entries that GetBranches and GetLabels have already added. The window
        /// bounds are inclusive wherever a query applies them, since SQL BETWEEN includes both
        /// ends.
        /// </summary>
        internal static ServerBranchExplorerData GetBranchExplorer(
            DataConnection dataConn, RepId repId,
            DateTime start, DateTime end,
            SeidCache seidCache, BranchNameResolver.IDataProvider brNamesDataProvider)
        {
            ServerBranchExplorerData res = new ServerBranchExplorerData();

            // One collection is shared by GetBranches and GetLabels, which both add to it, and it
            // is attached to the result before FillSeids completes its entries.
            ServerBranchExplorerData.SecurityCheckData securityCheckData =
                new ServerBranchExplorerData.SecurityCheckData();

            res.Branches = GetBranches(dataConn, repId, start, end, securityCheckData);
            res.Changesets = GetChangesets(dataConn, repId, start, end, seidCache);
            res.Labels = GetLabels(dataConn, repId, start, end, securityCheckData);
            res.MergeLinks = GetMergeLinks(dataConn, repId, start, end);
            res.SecurityCheckDatas = securityCheckData;

            // Removes entries from res.Branches in place; changesets, labels and merge links are
            // left as loaded, even when they refer to a removed branch.
            FilterUnusedBranches(res.Branches, res.Changesets, start, end);
            FillFullNameForBranches(repId, brNamesDataProvider, res.Branches);

            // Opens a connection of its own; every loader above has already released the
            // connection it used.
            FillSeids(dataConn, repId, seidCache, res.SecurityCheckDatas);

            return res;
        }

        /// <summary>
        /// Returns every branch whose head changeset row exists, is complete and has fidbranch
        /// other than -1, ordered by branch object id. The branch query text has no date condition,
        /// so the window only takes effect later in FilterUnusedBranches. As a side effect, each
        /// branch's ACL and owner ids are added to securityCheckData.
        /// </summary>
        static List<BranchExplorerData.Branch> GetBranches(
            DataConnection dataConn, RepId repId,
            DateTime start, DateTime end,
            ServerBranchExplorerData.SecurityCheckData securityCheckData)
        {
            // Connection, command and reader are each released in their own finally block,
            // innermost first, so an exception at any step still frees whatever was already
            // acquired.
            CmConnection cmConn = dataConn.GetRepositoryConnection(repId);
            try
            {
                // TickCount is read only to log the elapsed milliseconds at the end.
                int iTimeStart = Environment.TickCount;
                CmCommand cmd = dataConn.CreateCommand(cmConn, EnumCommandType.cmdNormal);
                try
                {
                    // Names carry the provider's prefix so that they match the {0}startdate and
                    // {0}enddate placeholders formatted into the query text.
                    char sParamPrefix = dataConn.GetParametersNamePrefix();
                    IDbDataParameter parameter1 = cmd.CreateParameter();
                    parameter1.ParameterName = sParamPrefix + "startdate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter1, start);

                    IDbDataParameter parameter2 = cmd.CreateParameter();
                    parameter2.ParameterName = sParamPrefix + "enddate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter2, end);

                    // Clearing first leaves exactly these two parameters on the command; the outer
                    // finally clears them again before the command is released.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(parameter1);
                    cmd.Parameters.Add(parameter2);

                    cmd.CommandText = GetBranchesQuery(dataConn.GetParametersNamePrefix());
                    List<BranchExplorerData.Branch> res = new List<BranchExplorerData.Branch>();
                    CmDataReader reader = dataConn.ExecuteReader(cmConn, cmd);
                    try
                    {
                        while (reader.Read())
                        {
                            BranchExplorerData.Branch branch = new BranchExplorerData.Branch();
                            // Column indexes follow the SELECT list of GetBranchesQuery: ids 0–1,
                            // name 2, timestamp 3, head changeset 4, GUID halves 5–6, ACL 7 and
                            // owner 8.
                            branch.BrId = reader.GetIntId(0);
                            branch.ParentBrId = reader.GetIntId(1);
                            // At this point FullName holds the sname column; the whole list goes
                            // to BranchNameResolver later, in FillFullNameForBranches.
                            branch.FullName = reader.Reader.GetString(2);
                            branch.TimeStamp = DataParam.GetTimeStamp(
                                reader.DataConnection.Provider, reader.Reader[3]);
                            branch.HeadCset = reader.GetIntId(4);
                            branch.GuidHigh = reader.Reader.GetInt64(5);
                            branch.GuidLow= reader.Reader.GetInt64(6);
                            res.Add(branch);

                            ServerBranchExplorerData.ObjectSecurityCheckData objSecurityCheckData =
                                new ServerBranchExplorerData.ObjectSecurityCheckData();

                            objSecurityCheckData.AclId = reader.GetIntId(7);
                            objSecurityCheckData.OwnerId = reader.GetIntId(8);

                            // Stored under the branch id; the owner's SEID is left for FillSeids
                            // to fill in.
                            securityCheckData.AddObjectSecurityCheckData(branch.BrId, objSecurityCheckData);
                        }

                        mLog.DebugFormat("Read {0} branches {1}ms",
                            res.Count, Environment.TickCount - iTimeStart);

                        return res;
                    }
                    finally
                    {
                        dataConn.ReleaseReader(reader);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    dataConn.ReleaseCommand(cmConn, cmd);
                }
            }
            finally
            {
                dataConn.ReleaseConnection(cmConn);
            }
        }

        /// <summary>
        /// Returns complete changesets on a branch whose object timestamp lies in [start, end],
        /// ordered by branch, then timestamp, then changeset id, each with its owner's SEID data
        /// attached. Owner ids are set aside during the read and resolved in a second pass, once
        /// the reader and command have been released but while the connection is still held.
        /// </summary>
        static List<BranchExplorerData.Changeset> GetChangesets(
            DataConnection dataConn, RepId repId,
            DateTime start, DateTime end,
            SeidCache seidCache)
        {
            CmConnection cmConn = dataConn.GetRepositoryConnection(repId);

            try
            {
                int iTimeStart = Environment.TickCount;
                // Maps each changeset's ObjectId to the owner id read from column 9 of the same
                // row.
                Dictionary<long, long> csetIdToCSetObjId = new Dictionary<long, long>();

                List<BranchExplorerData.Changeset> res = new List<BranchExplorerData.Changeset>();
                CmCommand cmd = dataConn.CreateCommand(cmConn, EnumCommandType.cmdNormal);
                try
                {
                    char sParamPrefix = dataConn.GetParametersNamePrefix();
                    IDbDataParameter parameter1 = cmd.CreateParameter();
                    parameter1.ParameterName = sParamPrefix + "startdate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter1, start);

                    IDbDataParameter parameter2 = cmd.CreateParameter();
                    parameter2.ParameterName = sParamPrefix + "enddate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter2, end);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(parameter1);
                    cmd.Parameters.Add(parameter2);

                    cmd.CommandText = GetChangesetsQuery(
                        dataConn.GetParametersNamePrefix());

                    CmDataReader reader = dataConn.ExecuteReader(cmConn, cmd);
                    try
                    {
                        while (reader.Read())
                        {
                            BranchExplorerData.Changeset changeset = new BranchExplorerData.Changeset();
                            changeset.TimeStamp = DataParam.GetTimeStamp(
                                reader.DataConnection.Provider, reader.Reader[0]);
                            changeset.BrId = reader.GetIntId(1);
                            changeset.CsetId = reader.GetIntId(2);
                            changeset.ObjectId = reader.GetIntId(3);
                            changeset.ParentCsetId = reader.GetIntId(4);
                            // Columns 5 and 6 come from left joins and are NULL for a changeset
                            // with no replication log; each value passes through
                            // ObjectManager.CheckNull before Convert.ToString.
                            changeset.ReplicationSourceRepServer = Convert.ToString(
                                ObjectManager.CheckNull(reader.Reader.GetValue(5)));
                            changeset.ReplicationSourceRepName = Convert.ToString(
                                ObjectManager.CheckNull(reader.Reader.GetValue(6)));
                            changeset.GuidHigh = reader.Reader.GetInt64(7);
                            changeset.GuidLow = reader.Reader.GetInt64(8);
                            res.Add(changeset);

                            // Dictionary.Add throws ArgumentException if two rows share an
                            // ObjectId, which would abort the whole read.
                            csetIdToCSetObjId.Add(changeset.ObjectId, reader.GetIntId(9));
                        }
                    }
                    finally
                    {
                        dataConn.ReleaseReader(reader);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    dataConn.ReleaseCommand(cmConn, cmd);
                }

                // Runs on the same connection after the reader is gone; every changeset in res has
                // an entry in the map, because each one was added in the same loop iteration as
                // its owner id.
                foreach(BranchExplorerData.Changeset changeset in res)
                {
                    SEID seid = SeidReader.GetSeidFromId(
                        dataConn, cmConn, seidCache, csetIdToCSetObjId[changeset.ObjectId]);

                    // A null SEID leaves SeidData as an empty string rather than null.
                    changeset.SeidData = (seid != null) ? seid.Data : string.Empty;
                }

                mLog.DebugFormat("Read {0} changesets {1}ms",
                    res.Count, Environment.TickCount - iTimeStart);

                return res;
            }
            finally
            {
                dataConn.ReleaseConnection(cmConn);
            }
        }

        /// <summary>
        /// Returns labels whose own object timestamp lies in the window and whose labelled
        /// changeset is complete and on a branch, ordered by label object id. BrId is the branch of
        /// that changeset, taken from the changeset row. Each label's ACL and owner ids are added
        /// to securityCheckData.
        /// </summary>
        static List<Codice.CM.Common.BranchExplorerData.Label> GetLabels(
            DataConnection dataConn, RepId repId,
            DateTime start, DateTime end,
            ServerBranchExplorerData.SecurityCheckData securityCheckData)
        {
            CmConnection cmConn = dataConn.GetRepositoryConnection(repId);

            try
            {
                int iTimeStart = Environment.TickCount;
                CmCommand cmd = dataConn.CreateCommand(cmConn, EnumCommandType.cmdNormal);
                try
                {
                    char sParamPrefix = dataConn.GetParametersNamePrefix();
                    IDbDataParameter parameter1 = cmd.CreateParameter();
                    parameter1.ParameterName = sParamPrefix + "startdate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter1, start);

                    IDbDataParameter parameter2 = cmd.CreateParameter();
                    parameter2.ParameterName = sParamPrefix + "enddate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter2, end);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(parameter1);
                    cmd.Parameters.Add(parameter2);

                    cmd.CommandText = GetLabelsQuery(dataConn.GetParametersNamePrefix());
                    List<Codice.CM.Common.BranchExplorerData.Label> res =
                        new List<Codice.CM.Common.BranchExplorerData.Label>();
                    CmDataReader reader = dataConn.ExecuteReader(cmConn, cmd);
                    try
                    {
                        while (reader.Read())
                        {
                            Codice.CM.Common.BranchExplorerData.Label label =
                                new Codice.CM.Common.BranchExplorerData.Label();

                            // Column indexes follow GetLabelsQuery: label id 0, name 1, changeset
                            // 2, branch 3, GUID halves 4–5, ACL 6 and owner 7.
                            label.LabelId = reader.GetIntId(0);
                            label.Name = reader.Reader.GetString(1);
                            label.CsetId = reader.GetIntId(2);
                            label.BrId = reader.GetIntId(3);
                            label.GuidHigh = reader.Reader.GetInt64(4);
                            label.GuidLow = reader.Reader.GetInt64(5);
                            res.Add(label);

                            ServerBranchExplorerData.ObjectSecurityCheckData objSecurityCheckData =
                                new ServerBranchExplorerData.ObjectSecurityCheckData();

                            objSecurityCheckData.AclId = reader.GetIntId(6);
                            objSecurityCheckData.OwnerId = reader.GetIntId(7);

                            // Keyed by LabelId in the same collection that holds the branch
                            // entries keyed by BrId.
                            securityCheckData.AddObjectSecurityCheckData(label.LabelId, objSecurityCheckData);
                        }

                        mLog.DebugFormat("Read {0} labels {1}ms",
                            res.Count, Environment.TickCount - iTimeStart);
                        return res;
                    }
                    finally
                    {
                        dataConn.ReleaseReader(reader);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    dataConn.ReleaseCommand(cmConn, cmd);
                }
            }
            finally
            {
                dataConn.ReleaseConnection(cmConn);
            }
        }

        /// <summary>
        /// Returns link realizations whose own timestamp lies in the window and whose destination
        /// object is a changeset; the source object's type is not restricted. The link, its source
        /// and its destination are identified by GUID pairs rather than numeric ids, and Name comes
        /// from the link row.
        /// </summary>
        static List<Codice.CM.Common.BranchExplorerData.MergeLink> GetMergeLinks(
            DataConnection dataConn, RepId repId,
            DateTime start, DateTime end)
        {
            CmConnection cmConn = dataConn.GetRepositoryConnection(repId);
            try
            {
                int iTimeStart = Environment.TickCount;
                CmCommand cmd = dataConn.CreateCommand(cmConn, EnumCommandType.cmdNormal);
                try
                {
                    char sParamPrefix = dataConn.GetParametersNamePrefix();
                    IDbDataParameter parameter1 = cmd.CreateParameter();
                    parameter1.ParameterName = sParamPrefix + "startdate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter1, start);

                    IDbDataParameter parameter2 = cmd.CreateParameter();
                    parameter2.ParameterName = sParamPrefix + "enddate";
                    DataParam.AssignTimeStamp(dataConn.Provider, parameter2, end);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(parameter1);
                    cmd.Parameters.Add(parameter2);

                    cmd.CommandText = GetMergeLinksQuery(dataConn.GetParametersNamePrefix());
                    List<Codice.CM.Common.BranchExplorerData.MergeLink> res =
                        new List<Codice.CM.Common.BranchExplorerData.MergeLink>();
                    CmDataReader reader = dataConn.ExecuteReader(cmConn, cmd);
                    try
                    {
                        while (reader.Read())
                        {
                            Codice.CM.Common.BranchExplorerData.MergeLink mergeLink =
                                new Codice.CM.Common.BranchExplorerData.MergeLink();

                            mergeLink.GuidHigh = reader.Reader.GetInt64(0);
                            mergeLink.GuidLow = reader.Reader.GetInt64(1);

                            mergeLink.SourceGuidHigh = reader.Reader.GetInt64(2);
                            mergeLink.SourceGuidLow = reader.Reader.GetInt64(3);

                            mergeLink.DestinationGuidHigh = reader.Reader.GetInt64(4);
                            mergeLink.DestinationGuidLow = reader.Reader.GetInt64(5);

                            mergeLink.Name = reader.Reader.GetString(6);
                            res.Add(mergeLink);
                        }

                        mLog.DebugFormat("Read {0} merge links {1}ms",
                            res.Count, Environment.TickCount - iTimeStart);
                        return res;
                    }
                    finally
                    {
                        dataConn.ReleaseReader(reader);
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    dataConn.ReleaseCommand(cmConn, cmd);
                }
            }
            finally
            {
                dataConn.ReleaseConnection(cmConn);
            }
        }

        /// <summary>
        /// Keeps a branch if its creation timestamp lies in [start, end] inclusive, or if any
        /// loaded changeset belongs to it. Because the changeset list is already limited to the
        /// window, only changesets in the window count. With a window of 10 to 30: a branch created
        /// at 5 with a changeset at 12 stays; the same branch with changesets only at 40 is
        /// removed; a branch created at 20 with no changesets stays.
        /// </summary>
        static void FilterUnusedBranches(
            List<BranchExplorerData.Branch> branches, List<BranchExplorerData.Changeset> changesets,
            DateTime start, DateTime end)
        {
            int iTimeStart = Environment.TickCount;
            // Used as a set of branch ids; the values are always null.
            Dictionary<long, object> branchesWithChangesets = new Dictionary<long, object>();

            foreach (BranchExplorerData.Changeset changeset in changesets)
            {
                if (!branchesWithChangesets.ContainsKey(changeset.BrId))
                {
                    branchesWithChangesets.Add(changeset.BrId, null);
                }
            }

            // Walking backwards means RemoveAt(i) only shifts entries that have already been
            // visited.
            for (int i = branches.Count - 1; i >= 0; i--)
            {
                BranchExplorerData.Branch branch = branches[i];
                if (branch.TimeStamp >= start && branch.TimeStamp <= end)
                {
                    continue;
                }

                if (branchesWithChangesets.ContainsKey(branch.BrId))
                {
                    continue;
                }

                // No changesets in the branch and branch creation date was outside of range.
                branches.RemoveAt(i);
            }

            mLog.DebugFormat("Filter unused branches {0}ms", Environment.TickCount - iTimeStart);
        }

        /// <summary>
        /// Runs after filtering, so only the branches that were kept are passed to
        /// BranchNameResolver.
        /// </summary>
        static void FillFullNameForBranches(RepId repId,
            BranchNameResolver.IDataProvider brNamesDataProvider,
            List<BranchExplorerData.Branch> branches)
        {
            int iTimeStart = Environment.TickCount;
            BranchNameResolver.ResolveBranchNames(
                repId, branches, brNamesDataProvider);

            mLog.DebugFormat("Fill full names for branches {0}ms", Environment.TickCount - iTimeStart);
        }

        /// <summary>
        /// Looks up the owner SEID of every branch and label entry collected in securityCheckData,
        /// using the same seidCache as the changeset owner lookups. All lookups run on one
        /// connection, which is released in finally.
        /// </summary>
        static void FillSeids(DataConnection dataConn, RepId repId,
            SeidCache seidCache, ServerBranchExplorerData.SecurityCheckData securityCheckData)
        {
            CmConnection cmConn = dataConn.GetRepositoryConnection(repId);
            try
            {
                int iTimeStart = Environment.TickCount;

                foreach(ServerBranchExplorerData.ObjectSecurityCheckData objSecurityCheckData 
                    in securityCheckData.GetObjectSecurityCheckDatas())
                {
                    objSecurityCheckData.Seid = SeidReader.GetSeidFromId(
                        dataConn, cmConn, seidCache, objSecurityCheckData.OwnerId);
                }

                mLog.DebugFormat("Fill seids {0}ms", Environment.TickCount - iTimeStart);
            }
            finally
            {
                dataConn.ReleaseConnection(cmConn);
            }
        }

        /// <summary>
        /// ObjectType.Branch is formatted in as an integer at {1}. The inner join on changeset
        /// keeps only branches whose head changeset row exists, is complete ('T') and has fidbranch
        /// other than -1.
        /// </summary>
        static string GetBranchesQuery(char paramPrefix)
        {
            string query = string.Format(@"SELECT  
  b.iobjid as BRID, 
  b.fidparent as BRPARENT, 
  b.sname as BRNAME, 
  o.dtimestamp AS BRDATE, 
  b.ichangesetid AS HEADCS, 
  o.iguidhigh AS GUIDHIGH, 
  o.iguidlow AS GUIDLOW, 
  o.fidacl AS FIDACL, 
  o.fidowner AS FIDOWNER
from 
  branch b
  inner join object o on (o.itype ={1}) and (b.iobjid = o.iobjid)
  inner join changeset c on (b.ichangesetid = c.ichangesetid)
where 
  c.scomplete = 'T'
  and c.fidbranch <> -1
order by 
  b.iobjid",
                paramPrefix,
                (int)ObjectType.Branch);

            return query;
        }

        /// <summary>
        /// {0} becomes the parameter prefix, so {0}startdate and {0}enddate match the parameter
        /// names bound in GetChangesets; {1} is ObjectType.ChangeSet. The two left joins keep
        /// changesets that have no replication log, leaving sserver and srepository NULL. The
        /// column order must match the indexes read in GetChangesets.
        /// </summary>
        static string GetChangesetsQuery(char paramPrefix)
        {
            string query = string.Format(@"SELECT 
  o.dtimestamp,
  c.fidbranch, 
  c.ichangesetid, 
  c.iobjid, 
  c.iparentid, 
  rs.sserver, 
  rs.srepository, 
  o.iguidhigh, 
  o.iguidlow,
  o.fidowner
from 
  changeset c
  inner join object o 
    on (o.itype ={1}) and (c.iobjid = o.iobjid)
  left join replicationlog rl
    on (o.fidreplicationlog = rl.iobjid)
  left join replicationsource rs
    on (rl.fidreplicationsource = rs.iobjid)
where 
  c.scomplete = 'T'  
  and c.fidbranch <> -1
  and
  o.dtimestamp BETWEEN {0}startdate AND {0}enddate
order BY 
  c.fidbranch, 
  o.dtimestamp, 
  c.ichangesetid ",
                paramPrefix,
                (int)ObjectType.ChangeSet);
            return query;
        }

        /// <summary>
        /// {1} is ObjectType.Marker; the date filter applies to the label object's timestamp, not
        /// to the changeset's.
        /// </summary>
        static string GetLabelsQuery(char paramPrefix)
        {
            string query = string.Format(@"SELECT
     m.iobjid AS LBID
     , m.sname AS LBNAME
     , m.fidchangeset AS CSETID
     , c.fidbranch AS BRID
     , o.iguidhigh AS GUIDHIGH
     , o.iguidlow AS GUIDLOW
     , o.fidacl AS FIDACL
     , o.fidowner AS FIDOWNER
FROM
     marker m
     INNER JOIN object o ON (o.itype ={1}) AND (m.iobjid = o.iobjid)
     INNER JOIN changeset c ON (m.fidchangeset = c.ichangesetid)
WHERE
     o.dtimestamp BETWEEN {0}startdate AND {0}enddate
     AND c.scomplete = 'T'
     AND c.fidbranch <> -1
ORDER BY
   m.iobjid ",
                paramPrefix,
                (int)ObjectType.Marker);
            return query;
        }

        /// <summary>
        /// {1} limits the realization object to ObjectType.LinkRealization and {2} limits the
        /// destination object to ObjectType.ChangeSet; osrc has no type condition.
        /// </summary>
        static string GetMergeLinksQuery(char paramPrefix)
        {
            string query = string.Format(@"SELECT 
     olreal.iguidhigh as LINKGUIDHIGH,
     olreal.iguidlow as LINKGUIDLOW,
     osrc.iguidhigh as SRCGUIDHIGH,
     osrc.iguidlow as SRCGUIDLOW,
     odst.iguidhigh as DSTGUIDHIGH,
     odst.iguidlow as DSTGUIDLOW,
     l.sname as LINKNAME
FROM linkrealization lr
       INNER JOIN link l
         ON (lr.fidlink = l.iobjid )
       INNER JOIN object olreal
         ON (olreal.itype = {1} AND olreal.iobjid = lr.iobjid)
       INNER JOIN object osrc
         ON (osrc.iobjid = lr.fidsourceobject)
       INNER JOIN object odst
         ON (odst.itype = {2} AND odst.iobjid = lr.fiddestinationobject)
WHERE olreal.dtimestamp BETWEEN {0}startdate AND {0}enddate",
                paramPrefix,
                (int)ObjectType.LinkRealization,
                (int)ObjectType.ChangeSet);

            return query;
        }

        /// <summary>
        /// Shared by every method in the class; it logs only debug-level timings and counts.
        /// </summary>
        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger(
            "BranchExplorerQuery");
    }
}

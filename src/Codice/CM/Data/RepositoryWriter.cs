/*
 * Writes rows of the repositories catalog table and changes data inside single repositories. It
 * inserts, renames and deletes catalog rows, removes a module together with all of its descendant
 * modules, and moves changeset zero's date earlier. Each catalog operation takes a repositories
 * connection and releases it in finally. When the connection is the Azure SQL type, inserts and
 * removals are also reported to it. Owners are translated through the repositories seid cache and
 * names are escaped before being placed into SQL text. RepositoryCache is updated here on rename
 * and removal, but not on insert.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data.SqlServerAzure;
using Codice.CM.Data.Security;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    internal class RepositoryWriter
    {
        internal RepositoryWriter(
            DataConnection dataConn,
            SqlDataQuery dataQuery,
            ISeidActivator seidActivator,
            SeidStore seidStore,
            SeidCache repositoriesSeidCache)
        {
            mDataConn = dataConn;
            mDataQuery = dataQuery;
            mSeidActivator = seidActivator;
            mSeidStore = seidStore;
            mRepositoriesSeidCache = repositoriesSeidCache;
        }

        /// <summary>
        /// A module id removes that module and every descendant module. A plain repository deletes
        /// every catalog row with its Id, which includes all of its modules. The cache entry is
        /// dropped afterwards, and the SQL seid activator is refreshed.
        /// </summary>
        internal void RemoveRepository(RepId repId)
        {
            if (repId.IsModule())
                RemoveSubmoduleAndChildren.Remove(mDataConn, repId);
            else
                DoRemoveRepository(repId);

            RepositoryCache.Get().DeleteRepository(repId);

            if (mSeidActivator is SqlSeidActivator)
                (mSeidActivator as ISqlSeidActivator).Refresh();
        }

        /// <summary>
        /// Only moves dates earlier. It does nothing when changeset 0 or its root tree cannot be
        /// found, or when the timestamp is not before changeset 0's UTC time. For example, with
        /// changeset 0 at 10:00 UTC and a timestamp of 09:00, the root revision, its item, its
        /// branch and changeset 0 itself all get 09:00 as dtimestamp.
        /// </summary>
        internal void ResetRepositoryDate(RepId repId, DateTime timestamp)
        {
            ChangesetInfo zeroCset;
            List<long> zeroCsetIds = GetRelatedChangesetZeroIds(repId, out zeroCset);
            if (zeroCsetIds.Count == 0 || zeroCset == null)
                return;

            if (timestamp >= zeroCset.UtcTimeStamp)
                return;

            // Parameter names use the provider's prefix character, so the same SQL text works with
            // each provider's parameter syntax.
            String timestampParamName = mDataConn.GetParametersNamePrefix().ToString() + "dtimestamp";
            String objId = mDataConn.GetParametersNamePrefix().ToString() + "objid";
            String updateSQL = string.Format(
                "update object set dtimestamp = {0} where iobjid = {1}",
                timestampParamName,
                objId);

            CmConnection dbConn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(dbConn, EnumCommandType.cmdNormal);
            try
            {
                cmd.CommandText = updateSQL;
                cmd.Parameters.Clear();

                System.Data.IDbDataParameter paramTimestamp = cmd.CreateParameter();
                paramTimestamp.ParameterName = timestampParamName;
                DataParam.AssignTimeStamp(mDataConn.Provider, paramTimestamp, timestamp);
                cmd.Parameters.Add(paramTimestamp);

                System.Data.IDbDataParameter paramObjId = cmd.CreateParameter();
                paramObjId.ParameterName = objId;
                cmd.Parameters.Add(paramObjId);
                // One prepared command and one parameter object are reused. Only the id value
                // changes, with one execution for each collected object id.
                foreach (long zeroId in zeroCsetIds)
                {
                    paramObjId.Value = zeroId;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in ResetRepositoryDate with query {0}. {1}\n{2}\n",updateSQL, ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                // Parameters are cleared before the command and connection are released, on
                // success and on failure alike.
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(dbConn, cmd);
                mDataConn.ReleaseConnection(dbConn);
            }
        }

        /// <summary>
        /// Collects the id, item id and branch id of the root revision at "/" in changeset 0's
        /// tree, then changeset 0's own id. It returns an empty list when there is no root node.
        /// When changeset 0 itself is missing, three ids come back with zeroCset still null, and
        /// the caller treats that as nothing to do.
        /// </summary>
        private List<long> GetRelatedChangesetZeroIds(RepId repId, out ChangesetInfo zeroCset)
        {
            List<long> result = new List<long>();
            zeroCset = null;
            Codice.CM.Common.Tree.TreeNode rootNode = mDataQuery.GetChangesetTree(repId, 0, false, "/");
            if (rootNode == null)
                return result;

            result.Add(rootNode.RevInfo.Id);
            result.Add(rootNode.RevInfo.ItemId);
            result.Add(rootNode.RevInfo.BranchId);


            zeroCset = mDataQuery.FindChangesetByNumber(repId, 0);
            if (zeroCset == null)
                return result;

            result.Add(zeroCset.Id);

            return result;
        }

        /// <summary>
        /// Changes the target in place: Owner becomes the translated seid reference, Name the
        /// escaped string, and FIdOwner a repositories seid that is looked up or force-created. The
        /// GUID is split into two longs for the iguidhigh and iguidlow columns. The Azure
        /// notification happens only after the connection is released.
        /// </summary>
        internal void InsertRepository(
            RepId repId,
            Repository target)
        {
            // insert into repositories
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                target.Owner = mRepositoriesSeidCache.TranslateSeidReference(target.Owner);
                target.Name = mDataConn.GetStringEscaped(target.Name);
                target.FIdOwner = mSeidStore.GetOrCreateRepositoriesSeid(target.Owner, mRepositoriesSeidCache,
                    UserCreationControl.Active.Force);

                long iGuidHigh; long iGuidLow;
                GUIDStorer.GuidToLongs(target.GUID, out iGuidHigh, out iGuidLow);

                string query = string.Format(
                    "INSERT INTO repository (iobjid, imoduleid, fidparentmodule, sname, fidowner, iguidhigh, iguidlow) " +
                    "VALUES ({0}, {1}, {2}, '{3}', {4}, {5}, {6})",
                    target.ObjId, target.ModuleId, target.ParentModuleId, target.Name, target.FIdOwner, iGuidHigh, iGuidLow);

                mDataConn.ExecuteNonQuery(conn, query);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            if (mDataConn is SqlServerAzureDataConnection)
                ((SqlServerAzureDataConnection)mDataConn).NotifyAddedRepository(repId);
        }

        /// <summary>
        /// Updates name, owner id and parent module on the single row matching both iobjid and
        /// imoduleid. FIdOwner is written as it already is on target, not looked up again.
        /// newFullName goes only to the cache.
        /// </summary>
        internal void RenameRepository(Repository target, string newFullName)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                target.Owner = mRepositoriesSeidCache.TranslateSeidReference(target.Owner);
                target.Name = mDataConn.GetStringEscaped(target.Name);
                string query = string.Format(
                    "UPDATE repository SET sname = '{0}', fidowner = {1}, fidparentmodule = {2} " +
                    "WHERE iobjid = {3} and imoduleid = {4}",
                    target.Name,
                    target.FIdOwner,
                    target.ParentModuleId,
                    target.ObjId,
                    target.ModuleId);

                mDataConn.ExecuteNonQuery(conn, query);

                // Always clear the cache. Moving a repository modifies the cached full path of all sub repositories
                RepId repId = default(RepId);
                repId.Id = (uint)target.ObjId;
                repId.ModuleId = target.ModuleId;
                RepositoryCache.Get().Rename(repId, target, newFullName);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// The delete matches on iobjid alone, so every module row sharing the repository Id is
        /// removed along with the root row.
        /// </summary>
        private void DoRemoveRepository(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                string query = string.Format(
                    "DELETE FROM repository WHERE iobjid = {0}",
                    repId.Id);

                mDataConn.ExecuteNonQuery(conn, query);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            if (mDataConn is SqlServerAzureDataConnection)
                ((SqlServerAzureDataConnection)mDataConn).NotifyRemovedRepository(repId);
        }

        DataConnection mDataConn;
        SqlDataQuery mDataQuery;
        ISeidActivator mSeidActivator;
        SeidStore mSeidStore;
        SeidCache mRepositoriesSeidCache;

        static readonly ILog mLog = LogManager.GetLogger("RepositoryStorer");

        /// <summary>
        /// Walks the module tree breadth-first through fidparentmodule, then deletes each found
        /// module and finally the requested one, all over one catalog connection. For example,
        /// module 2 with children 4 and 5, where 5 has child 7, collects [4, 5, 7], appends 2, and
        /// deletes the four rows one by one. Azure is notified for each.
        /// </summary>
        static class RemoveSubmoduleAndChildren
        {
            internal static void Remove(DataConnection dataConn, RepId repId)
            {
                CmConnection conn = dataConn.GetRepositoriesConnection();
                try
                {
                    List<uint> submodulesToRemove = GetSubmodulesToRemove(dataConn, conn, repId);

                    submodulesToRemove.Add(repId.ModuleId);

                    SqlServerAzureDataConnection aux = dataConn as SqlServerAzureDataConnection;
                    foreach (uint submoduleToRemove in submodulesToRemove)
                    {
                        string sqlCommand = string.Format(
                            "DELETE FROM repository WHERE iobjid = {0} and imoduleid = {1}",
                            repId.Id,
                            submoduleToRemove);

                        dataConn.ExecuteNonQuery(conn, sqlCommand);

                        if (aux != null)
                            aux.NotifyRemovedRepository(new RepId(repId.Id, submoduleToRemove));
                    }
                }
                finally
                {
                    dataConn.ReleaseConnection(conn);
                }
            }

            static List<uint> GetSubmodulesToRemove(DataConnection dataConn, CmConnection conn, RepId repId)
            {
                List<uint> result = new List<uint>();

                Queue<uint> pendingModules = new Queue<uint>();
                pendingModules.Enqueue(repId.ModuleId);

                // Each reader is released before the next query runs on the same connection. The
                // queue ends once a level returns no child modules.
                while (pendingModules.Count > 0)
                {
                    uint targetFParentModule = pendingModules.Dequeue();

                    string query = string.Format(
                        "SELECT imoduleid FROM repository WHERE iobjid = {0} and fidparentmodule = {1}",
                        repId.Id,
                        targetFParentModule);

                    CmDataReader rd = dataConn.ExecuteReader(conn, query);
                    try
                    {
                        while (rd.Read())
                        {
                            uint submodule = Convert.ToUInt32(rd.Reader[0]);

                            result.Add(submodule);
                            pendingModules.Enqueue(submodule);
                        }
                    }
                    finally
                    {
                        dataConn.ReleaseReader(rd);
                    }
                }

                return result;
            }
        }
    }
}

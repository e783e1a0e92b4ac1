/*
 * Records a repository's current sequence counters as a new row in its object table, which the
 * snapshot reader and sequence initialization later read back. TakeRepositorySequenceSnapshot asks
 * dataConn.Sequencer for the snapshot, prints it together with the deleted info, resolves the
 * current user as owner and inserts the row. Any failure along the way is logged and swallowed, so
 * callers never see an exception from here.
 */
using System;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.LogWrapper;

using Log = Codice.LogWrapper.LogManager;

namespace Codice.CM.Data.Sequence
{
    public static class RepositorySequenceSnapshotStorer
    {
        public static void TakeRepositorySequenceSnapshot(
            Codice.CM.Common.RepId repId, string deletedInfo,
            DataConnection dataConn, SeidStore seidStorer)
        {
            try
            {
                RepositorySequenceSnapshot snapshot = dataConn.Sequencer.
                    GetRepositorySequenceSnapshot(repId);

                if (snapshot == null)
                {
                    Log.GetLogger("Sql").ErrorFormat(
                        "The repository {0} sequence snapshot cannot be taken.", repId);
                    return;
                }

                string snapshotData = RepositorySequenceSnapshotParser.Print (
                    dataConn.Config, snapshot, deletedInfo);

                long userId = GetCurrentUserId(repId, seidStorer);

                SaveSnapshot(repId, snapshotData, userId, dataConn);
            }
            catch(Exception ex)
            {
                Log.GetLogger("Sql").ErrorFormat(
                    "Error taking sequence snapshot for {0}. Error: {1}\n{2}",
                    repId, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Falls back to -1 as the owner when there is no current user or the user id lookup
        /// throws, so a missing owner never stops the snapshot from being saved.
        /// </summary>
        static long GetCurrentUserId(Codice.CM.Common.RepId repId, SeidStore seidStorer)
        {
            SEID currentUser = CmCallContext.Current.GetUser();
            if (currentUser == null)
            {
                Log.GetLogger("Sql").Warn(
                    "The current user cannot be obtained. The snapshot will be taken without owner.");
                return -1;
            }

            try
            {
                return GetUserId(repId, currentUser, seidStorer);
            }
            catch (Exception ex)
            {
                Log.GetLogger("Sql").WarnFormat(
                    "The user id cannot be obtained for {0} on rep {1}. " + 
                    "The snapshot will be taken without owner. Error: {2}\n{3}",
                    currentUser.Data, repId, ex.Message, ex.StackTrace);
                return -1;
            }
        }

        static long GetUserId(
            Codice.CM.Common.RepId repId, SEID currentUser, SeidStore seidStorer)
        {
            return seidStorer.GetOrCreateSeid(
                repId, currentUser, Codice.CM.Server.UserCreationControl.Active.DontForce);
        }

        static void SaveSnapshot(
            Codice.CM.Common.RepId repId, string snapshotData, 
            long userId, DataConnection dataConn)
        {
            CmConnection conn = dataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand cmd = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    cmd.Parameters.Clear();

                    // The order of these names fixes the indexes used below, from prms[0] for id
                    // to prms[5] for iguidlow. paramValues holds the matching placeholders, which
                    // go into the SQL in the same order.
                    string[] paramNames = new string[] 
                    {
                        "id",
                        "scomment",
                        "dtimestamp",
                        "fidowner",
                        "iguidhigh",
                        "iguidlow"
                    };

                    string[] paramValues;
                    IDbDataParameter[] prms = StorerParameterManager.GetParameters(
                        dataConn, cmd.Cmd, paramNames, out paramValues);

                    // The name is empty, the type is 21 (the value the snapshot reader filters
                    // on), and both the ACL and the replication log are -1.
                    cmd.CommandText = string.Format(
                        "INSERT INTO object " +
                        "(iobjid, scomment, dtimestamp, " +
                        "sname, itype, fidacl, " +
                        "fidowner, iguidhigh, iguidlow, " +
                        "fidreplicationlog) " +
                        "VALUES ({0}, {1}, {2}, '', 21, -1, {3}, {4}, {5}, -1)",
                        paramValues);

                    // The row id is drawn from the same object sequence whose value was captured
                    // in the snapshot before this call.
                    prms[0].Value = dataConn.Sequencer.GetNextRepositoryObjectId(repId);
                    prms[1].Value = snapshotData;
                    prms[2].Value = SystemDateTime.GetDateTime();
                    prms[3].Value = userId;

                    long guidHigh, guidLow;
                    // The new GUID is split into two longs to fill iguidhigh and iguidlow.
                    GUIDStorer.GuidToLongs(Guid.NewGuid(), out guidHigh, out guidLow);

                    prms[4].Value = guidHigh;
                    prms[5].Value = guidLow;

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                   cmd.Parameters.Clear();
                   dataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                dataConn.ReleaseConnection(conn);
            }
        }
    }
}

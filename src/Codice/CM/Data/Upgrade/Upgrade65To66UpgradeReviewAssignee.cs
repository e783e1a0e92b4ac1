/*
 * Copies each review's assignee and status into the reviewuser table, adding one new row per
 * qualifying review. Upgrade reads the qualifying reviews first and returns early when there are
 * none. Otherwise it reserves one object id per review and inserts the rows with a single
 * parameterized command that is reused for every row. Reading and writing use separate
 * connections, each released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Codice.Utils;
using Log = Codice.LogWrapper.LogManager;

namespace Codice.CM.Data.Upgrade
{
    internal static class Upgrade65To66UpgradeReviewAssignee
    {
        /// <summary>
        /// One review row: its object id, the assignee's user id and the review status.
        /// </summary>
        internal class ReviewAssignee
        {
            internal long ReviewId;
            internal long AssigneeId;
            internal int Status;
        }

        internal static void Upgrade(
            Codice.CM.Common.RepId repId,
            DataConnection dataConn,
            IDataQuery dataQuery)
        {
            List<ReviewAssignee> reviewAssignees = GetReviewAssignees(repId, dataConn);

            if (reviewAssignees.Count == 0)
                return;

            InsertNewReviewAssignees(repId, dataConn, dataQuery, reviewAssignees);
        }

        static List<ReviewAssignee> GetReviewAssignees(Codice.CM.Common.RepId repId, DataConnection dataConn)
        {
            CmConnection connection = dataConn.GetRepositoryConnection(repId);

            CmDataReader reader = null;
            try
            {
                // Reviews with no status, no assignee or an assignee of -1 are left out, so only
                // reviews with an assigned user produce a row.
                reader = dataConn.ExecuteReader(
                    connection,
                    "SELECT iobjid, fidassignee, istatus" +
                    " FROM review" +
                    " WHERE istatus IS NOT NULL" +
                    " AND fidassignee IS NOT NULL" +
                    " AND fidassignee <> -1");

                List<ReviewAssignee> result =
                    new List<ReviewAssignee>();

                while (reader.Read())
                {
                    result.Add(new ReviewAssignee
                    {
                        ReviewId = Convert.ToInt64(CheckNull(reader.Reader["iobjid"])),
                        AssigneeId = Convert.ToInt64(CheckNull(reader.Reader["fidassignee"])),
                        Status = Convert.ToInt32(CheckNull(reader.Reader["istatus"])),
                    });
                }

                return result;
            }
            finally
            {
                dataConn.ReleaseReader(reader);
                dataConn.ReleaseConnection(connection);
            }
        }

        static void InsertNewReviewAssignees(
            Codice.CM.Common.RepId repId,
            DataConnection dataConn,
            IDataQuery dataQuery,
            List<ReviewAssignee> entries)
        {
            // Ids are reserved in one block before the connection opens. The list holds one id per
            // entry, so ids[i] belongs to entries[i] in the loop below.
            List<long> ids = dataQuery.GetNextRepositoryObjectIds(repId, entries.Count);

            CmConnection connection = dataConn.GetRepositoryConnection(repId);

            try
            {
                CmCommand cmd = dataConn.CreateCommand(connection, EnumCommandType.cmdNormal);

                try
                {
                    // The prefix comes from the data connection and is added both to the
                    // placeholders in the SQL text and to the parameter names, which must match
                    // for the values to bind.
                    char prefix = dataConn.GetParametersNamePrefix();

                    string IOBJID_PARAM = prefix + "iobjid";
                    string FIDREVIEW_PARAM = prefix + "fidreview";
                    string FIDUSER_PARAM = prefix + "fiduser";
                    string ITYPE_PARAM = prefix + "itype";
                    string ISTATUS_PARAM = prefix + "istatus";

                    cmd.CommandText = string.Format(
                        "INSERT INTO reviewuser (iobjid, fidreview, fiduser, itype, istatus)" +
                        " VALUES ({0}, {1}, {2}, {3}, {4})",
                        IOBJID_PARAM, FIDREVIEW_PARAM, FIDUSER_PARAM, ITYPE_PARAM, ISTATUS_PARAM);

                    IDataParameter objidParam = cmd.CreateParameter();
                    objidParam.ParameterName = IOBJID_PARAM;

                    IDataParameter reviewParam = cmd.CreateParameter();
                    reviewParam.ParameterName = FIDREVIEW_PARAM;

                    IDataParameter userParam = cmd.CreateParameter();
                    userParam.ParameterName = FIDUSER_PARAM;

                    IDataParameter typeParam = cmd.CreateParameter();
                    typeParam.ParameterName = ITYPE_PARAM;

                    IDataParameter statusParam = cmd.CreateParameter();
                    statusParam.ParameterName = ISTATUS_PARAM;

                    cmd.Parameters.Add(objidParam);
                    cmd.Parameters.Add(reviewParam);
                    cmd.Parameters.Add(userParam);
                    cmd.Parameters.Add(typeParam);
                    cmd.Parameters.Add(statusParam);

                    // Every row gets type 0; only the id, review, user and status change on each
                    // iteration.
                    typeParam.Value = (byte)0;

                    for (int i = 0; i < entries.Count; i++)
                    {
                        ReviewAssignee entry = entries[i];

                        objidParam.Value = ids[i];
                        reviewParam.Value = entry.ReviewId;
                        userParam.Value = entry.AssigneeId;
                        statusParam.Value = entry.Status;
                        cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    cmd.Parameters.Clear();
                    dataConn.ReleaseCommand(connection, cmd);
                }
            }
            finally
            {
                dataConn.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Maps DBNull.Value to null and passes any other value through unchanged.
        /// </summary>
        static object CheckNull(object obj)
        {
            if (obj == DBNull.Value)
                return null;

            return obj;
        }
    }
}

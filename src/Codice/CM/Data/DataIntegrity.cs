/*
 * Runs a fixed set of SQL consistency queries against one repository database or against the
 * repositories-server database, and collects readable error messages. Each public entry point gets
 * a connection from the DataConnection and stores the database file name in a field. It then calls
 * the table-by-table check groups in a fixed order, all adding to one shared list, and releases
 * the connection in a finally block. Most checks are queries that return only offending rows
 * (dangling references via LEFT JOIN ... IS NULL, duplicates via GROUP BY ... HAVING count(*) >
 * 1), which ExecuteCheck turns into messages. A few checks count rows, look for a fixed set of
 * link names, or read stored revision data and pass it to RevisionTreeEntriesChecker.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Data
{
    /// <summary>
    /// Gets integrity information for the repository.
    /// </summary>
    public class DataIntegrity : IDataIntegrity
    {
        /// <summary>
        /// Builds a <see cref="DataIntegrity"/> object.
        /// </summary>
        /// <param name="dataConn">
        /// Data connection.
        /// </param>
        internal DataIntegrity(
            DataConnection dataConn)
        {
            // The DataConnection is kept for the instance's lifetime. Every check uses it to run
            // queries, create commands and release readers. Connections themselves are taken and
            // released per public call.
            mDataConn = dataConn;
        }

        /// <summary>
        /// Check the integrity of the repository.
        /// </summary>
        /// <param name="repId">
        /// Repository id.
        /// </param>
        /// <returns>
        /// A list of errors found. Empty list if no error found.
        /// </returns>
        public IList CheckRepository(RepId repId)
        {
            // The connection is chosen by repId. All checks below share it, and it goes back to
            // the DataConnection in the finally block even if a check throws.
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            // Set before the try, so mDatabaseName already holds this run's name when any check
            // formats a message. It stays stored after the call and is overwritten by the next
            // public call.
            mDatabaseName = GetDatabaseName(conn);

            try
            {
                // A single list collects the messages from every check, in the order the checks
                // run. If any check throws, the exception leaves the method and the messages
                // gathered so far are not returned.
                IList errors = new ArrayList();

                // false asks CheckAcl to also verify each ACL's creator object. The repository
                // database has an object table for that join.
                CheckAcl(conn, errors, false);
                CheckAclentry(conn, errors);
                CheckAclinhentry(conn, errors);
                CheckAttribute(conn, errors);
                CheckAttributerealization(conn, errors);
                CheckBranch(conn, errors);
                CheckChangeset(conn, errors);
                CheckDatabaseinfo(conn, errors);
                CheckItem(conn, errors);
                CheckLink(conn, errors);
                CheckLinkRealization(conn, errors);
                CheckMarker(conn, errors);
                CheckMoverealization(conn, errors);
                CheckObject(conn, errors);
                CheckReplicationSource(conn, errors);
                CheckReplicationLog(conn, errors);
                CheckReview(conn, errors);
                CheckReviewComment(conn, errors);
                CheckRevision(conn, errors);
                CheckRevisionData(conn, errors);
                // This is the only check that needs repId. It passes it along to
                // CheckDirectoryRevisionList, although the call shown there does not use it
                // further.
                CheckRevisionDataTreeEntries(conn, errors, repId);
                CheckSeid(conn, errors);
                // An empty list here means none of the queries above returned a row and none of
                // the count or link checks failed.
                return errors;
            }
            finally
            {
                // The connection is released on both the normal return and the exception path.
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Check the integrity of the repositories server.
        /// </summary>
        /// <returns>
        /// A list of errors found. Empty list if no error found.
        /// </returns>
        public IList CheckRepositoryServer()
        {
            // Uses the connection for the repositories-server database rather than a
            // per-repository one. The checks below touch only tables this method expects there,
            // such as repository and triggeraction.
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            mDatabaseName = GetDatabaseName(conn);

            try
            {
                IList errors = new ArrayList();

                // true skips the ACL creator check. That check joins the object table, which this
                // server-level sequence never checks.
                CheckAcl(conn, errors, true);
                CheckAclentry(conn, errors);
                CheckAclinhentry(conn, errors);
                CheckDatabaseinfo(conn, errors);
                // This overload takes the connection and the error list. It is a private check
                // group, not the public CheckRepository(RepId).
                CheckRepository(conn, errors);
                CheckSeid(conn, errors);
                CheckTriggeraction(conn, errors);
                return errors;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        private void CheckSeid(CmConnection conn, IList errors)
        {
            CheckSeidDuplicate(conn, errors);
        }

        private void CheckSeidDuplicate(CmConnection conn, IList errors)
        {
            // Groups on scode and sgroup together, so the same scode under two different sgroup
            // values is allowed. The constant -1 fills the second column, because ExecuteCheck
            // always reads two columns even though this message uses only {0}.
            string select =
                "SELECT s.scode, -1 " +
                "  FROM seid s GROUP BY s.scode, s.sgroup HAVING count(*) > 1";

            // The message leaves out {1}. The placeholder -1 from the query is therefore never
            // shown.
            ExecuteCheck(
                conn,
                select,
                "Seid for name {0} has more than one value in database {2}.",
                errors);
        }

        private void CheckRevisionData(CmConnection conn, IList errors)
        {
            // On the sqlserverazure provider both revisiondata checks are skipped entirely, so no
            // error can come from that table there.
            if (mDataConn.Provider == ProviderName.sqlserverazure)
            {
                return;
            }
            // The owner check runs before the duplicate check. Their messages appear in that order
            // in the result.
            CheckRevisionDataOwner(conn, errors);
            CheckRevisionDataDuplicate(conn, errors);
        }

        private void CheckRevisionDataOwner(CmConnection conn, IList errors)
        {
            // Anti-join pattern used throughout this class: LEFT JOIN keeps every revisiondata
            // row, and o.iobjid is null only when no object row matched. So only revisiondata rows
            // whose fidobject points nowhere are returned, for example (rd 900, fidobject 77) when
            // object 77 is missing.
            string select =
                "SELECT rd.iobjid, rd.fidobject " +
                "   FROM revisiondata rd " +
                "           LEFT JOIN object o " +
                "                  ON rd.fidobject = o.iobjid" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Object {1} owner of revision data {0} does not exist in database {2}. " +
                "Revision data unreachable.",
                errors);
        }

        private void CheckRevisionDataDuplicate(CmConnection conn, IList errors)
        {
            // A (fidobject, isegment, itype) triple is expected to be unique. Two rows with
            // fidobject 12, isegment 0 and itype 1 would produce one message reporting object 12
            // and segment 0.
            string select =
                "SELECT rd.fidobject, rd.isegment, rd.itype" +
                "   FROM revisiondata rd GROUP BY rd.fidobject, rd.isegment, rd.itype HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Revision data for object {0} and segment {1} has more " +
                "than one value in database {2}.",
                errors);
        }

        private void CheckRevisionDataTreeEntries(CmConnection conn, IList errors, RepId repId)
        {
            // The same provider exemption as in CheckRevisionData, so stored tree data is never
            // read on sqlserverazure.
            if (mDataConn.Provider == ProviderName.sqlserverazure)
            {
                return;
            }
            // Picks the distinct owner object ids of revisiondata rows with itype 5. DISTINCT
            // keeps an object with several segments from being checked more than once.
            string select =
                "SELECT distinct fidobject FROM revisiondata WHERE itype = 5";

            // All ids are read into memory first, and this reader is released before the per-id
            // queries run. The same connection is then free to execute a new command for each id.
            IList<long> dirRevList = new List<long>();

            CmDataReader reader = mDataConn.ExecuteReader(conn, select);
            try
            {
                while (reader.Read())
                {
                    // The value goes through ObjectManager.CheckNull and is then cast straight to
                    // long. So the column is expected to come back as a 64-bit integer.
                    dirRevList.Add(
                        (long)ObjectManager.CheckNull(reader.Reader[0]));
                }
            }
            finally
            {
                // The reader is released before CheckDirectoryRevisionList opens its own readers
                // on the same connection.
                mDataConn.ReleaseReader(reader);
            }

            // The collected ids are handed over together with repId. The actual tree-entry
            // checking happens per id there.
            CheckDirectoryRevisionList(conn, errors, repId, dirRevList);
        }

        void CheckDirectoryRevisionList(
            CmConnection conn,
            IList errors,
            RepId repId,
            IList<long> dirRevList)
        {
            // With no matching revisiondata rows, the method returns before building a command or
            // a checker.
            if (dirRevList.Count == 0)
                return;

            // Declared outside the loop and reassigned for each id that has data. Ids without data
            // skip the checker call through continue, so a stale list is never checked.
            IList childrenItems = null;
            CmDataReader reader = null;

            ChildrenItemReader childrenReader =
                new ChildrenItemReader();

            // A single checker receives the connection, the database name and the shared error
            // list, and is reused for every directory revision in the loop.
            RevisionTreeEntriesChecker checker =
                new RevisionTreeEntriesChecker(
                    mDataConn, conn, mDatabaseName, errors);

            // The parameter name is built from the provider's prefix. For example, a prefix of "@"
            // gives "@fidobject". The same string goes into both the SQL text and the parameter
            // object, so they always match.
            string idObjectParameter = string.Format(
                "{0}fidobject",
                mDataConn.GetParametersNamePrefix());

            // Only icompression and bdata are read. ChildrenItemReader receives the reader
            // positioned on a row holding these two columns.
            string selectRevisionData = string.Format(
                "SELECT icompression, bdata FROM revisiondata WHERE fidobject = {0}",
                idObjectParameter);

            // One command is created and reused for every id. Only the parameter value changes
            // between runs.
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                // The collection is cleared before the single parameter is added, so the command
                // carries exactly one parameter.
                command.Parameters.Clear();
                IDataParameter param = command.CreateParameter();
                param.ParameterName = idObjectParameter;
                command.Parameters.Add(param);

                command.CommandText = selectRevisionData;

                foreach (long dirRevSeid in dirRevList)
                {
                    // Setting Value on the same parameter object that is already in the collection
                    // re-targets the query to the next id without rebuilding the command.
                    param.Value = dirRevSeid;

                    // A new reader is opened per id and closed in the inner finally. The shared
                    // connection is then free before the next iteration.
                    reader = mDataConn.ExecuteReader(conn, command);
                    try
                    {
                        // Only the first row is read. If several rows match the id, the others are
                        // ignored. If none match, the id is skipped.
                        if (!reader.Read())
                            continue;

                        // Reading happens while the reader is still open. The returned list is
                        // then checked after the reader is closed.
                        childrenItems = childrenReader.ReadChildren(
                            reader,
                            dirRevSeid);
                    }
                    finally
                    {
                        // The reader is closed even if ReadChildren throws, before that exception
                        // propagates and ends the loop.
                        reader.Close();
                    }

                    // Runs outside the reader's try, so the checker can run its own queries on the
                    // same connection without a reader still open.
                    checker.CheckTreeEntries(dirRevSeid, childrenItems);
                }
            }
            finally
            {
                // Parameters are cleared before the command is returned to the DataConnection, so
                // the next user of the command does not inherit this parameter.
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// The group covers the references out of the revision table and its uniqueness. Checks run
        /// in the listed order, which is also the order of their messages.
        /// </summary>
        private void CheckRevision(CmConnection conn, IList errors)
        {
            CheckRevisionBranch(conn, errors);
            CheckRevisionChangeset(conn, errors);
            CheckRevisionItem(conn, errors);
            CheckRevisionObjectEntry(conn, errors);
            CheckRevisionParent(conn, errors);
            CheckRevisionFileData(conn, errors);
            CheckRevisionDuplicates(conn, errors);
        }

        private void CheckRevisionBranch(CmConnection conn, IList errors)
        {
            // A fidbranch of -1 counts as no branch and is excluded. Any other value must match a
            // branch iobjid.
            string select =
                "SELECT r.iobjid, r.fidbranch " +
                "   FROM revision r " +
                "           LEFT JOIN branch b " +
                "                  ON r.fidbranch = b.iobjid" +
                "  WHERE b.iobjid is null" +
                "   AND r.fidbranch <> -1";

            ExecuteCheck(
                conn,
                select,
                "Branch {1} pointed by revision {0} does not exist in database {2}.",
                errors);
        }

        private void CheckRevisionChangeset(CmConnection conn, IList errors)
        {
            // The join is on ichangesetid rather than iobjid, so revisions refer to changesets by
            // that number. No -1 exemption applies: every revision must have a matching changeset.
            string select =
                "SELECT r.iobjid, r.fidchangeset " +
                "   FROM revision r " +
                "           LEFT JOIN changeset c " +
                "                  ON r.fidchangeset = c.ichangesetid" +
                "  WHERE c.ichangesetid is null";

            ExecuteCheck(
                conn,
                select,
                "Changeset {1} pointed by revision {0} does not exist in database {2}.",
                errors);
        }

        private void CheckRevisionItem(CmConnection conn, IList errors)
        {
            string select =
                "SELECT r.iobjid, r.fiditem " +
                "   FROM revision r " +
                "           LEFT JOIN item i " +
                "                  ON r.fiditem = i.iobjid" +
                "  WHERE i.iobjid is null ";

            ExecuteCheck(
                conn,
                select,
                "Item {1} pointed by revision {0} does not exist in database {2}.",
                errors);
        }

        private void CheckRevisionObjectEntry(CmConnection conn, IList errors)
        {
            // The join condition also requires o.itype = 3. A revision is reported when an object
            // row with its id exists under a different itype, as well as when no object row
            // exists.
            string select =
                "SELECT r.iobjid, -1 " +
                "   FROM revision r " +
                "           LEFT JOIN object o " +
                "                  ON r.iobjid = o.iobjid AND o.itype = 3" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Revision {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckRevisionParent(CmConnection conn, IList errors)
        {
            // The self-join matches each revision's parent within the same table. Only values
            // above -1 are checked, so -1 and any lower value mean no parent.
            string select =
                "SELECT r.iobjid, r.fidparentrevision " +
                "   FROM revision r " +
                "           LEFT JOIN revision r2 " +
                "                  ON r.fidparentrevision = r2.iobjid" +
                "  WHERE r2.iobjid is null   " +
                " AND r.fidparentrevision > -1";

            ExecuteCheck(
                conn,
                select,
                "Parent revision {1} for revision {0} does not exist in database {2}",
                errors);
        }

        private void CheckRevisionFileData(CmConnection conn, IList errors)
        {
            // Revisions with itype 0 are exempt. Every other revision needs at least one
            // revisiondata row owned by it, and several rows also satisfy the check.
            string select =
                "SELECT r.iobjid, -1 " +
                "   FROM revision r " +
                "           LEFT JOIN revisiondata rd " +
                "                  ON r.iobjid = rd.fidobject" +
                "  WHERE rd.iobjid is null " +
                "   AND r.itype <> 0 ";

            ExecuteCheck(
                conn,
                select,
                "Revision {0} hasn't got data in database {2}",
                errors);
        }

        private void CheckRevisionDuplicates(CmConnection conn, IList errors)
        {
            // Flags an item that has more than one revision in the same changeset. For example,
            // two rows with item 5 and changeset 30 produce one message naming 5 and 30.
            string select =
                "SELECT r.fiditem, r.fidchangeset" +
                "  FROM revision r GROUP BY r.fiditem, r.fidchangeset HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Revision for item {0} and changeset {1} has more than one value in database {2}.",
                errors);
        }

        private void CheckReplicationSource(CmConnection conn, IList errors)
        {
            CheckReplicationSourceDuplicates(conn, errors);
            CheckReplicationSourceReplicationLog(conn, errors);
        }

        private void CheckReplicationSourceDuplicates(CmConnection conn, IList errors)
        {
            // A replication source is identified by its two GUID halves. Two rows with the same
            // iguidhigh and iguidlow are reported once with both halves.
            string select =
                "SELECT rs.iguidhigh, rs.iguidlow " +
                "   FROM replicationsource rs GROUP BY rs.iguidhigh, rs.iguidlow HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Replication source for guidhigh {0} and guidlow {1} has more " +
                "than one value in database {2}.",
                errors);
        }

        private void CheckReplicationSourceReplicationLog(CmConnection conn, IList errors)
        {
            // Each replication source must be referenced by at least one replicationlog row.
            // Sources that no log points at are reported.
            string select =
                "SELECT rs.iobjid, -1 " +
                "   FROM replicationsource rs " +
                "         LEFT JOIN replicationlog rl " +
                "                ON rs.iobjid = rl.fidreplicationsource" +
                "  WHERE rl.fidreplicationsource is null ";

            ExecuteCheck(
                conn,
                select,
                "Replication source {0} hasn't got a replicationlog entry in database {2}.",
                errors);
        }

        private void CheckReplicationLog(CmConnection conn, IList errors)
        {
            CheckReplicationLogObject(conn, errors);
            CheckReplicationLogOwner(conn, errors);
            CheckReplicationLogReplicationSource(conn, errors);
        }

        private void CheckReplicationLogObject(CmConnection conn, IList errors)
        {
            // The join goes from replicationlog to object through object.fidreplicationlog. So a
            // log is reported when no object points back at it, and it is not about the log's own
            // object id.
            string select =
                "SELECT rl.iobjid , -1 " +
                "   FROM replicationlog rl " +
                "         LEFT JOIN object o" +
                "                ON rl.iobjid = o.fidreplicationlog" +
                "  WHERE o.fidreplicationlog is null";

            ExecuteCheck(
                conn,
                select,
                "Replication log {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckReplicationLogOwner(CmConnection conn, IList errors)
        {
            // Owners are looked up in the seid table by iseidid. Unlike the object owner check,
            // there is no -1 exemption here.
            string select =
                "SELECT rl.iobjid, rl.fidowner " +
                "  FROM replicationlog rl " +
                "         LEFT JOIN seid u" +
                "                ON rl.fidowner = u.iseidid" +
                "  WHERE u.iseidid is null";

            ExecuteCheck(
                conn,
                select,
                "User {1} pointed by replicationlog {0} does not exist in database {2}",
                errors);
        }

        private void CheckReplicationLogReplicationSource(CmConnection conn, IList errors)
        {
            // This is the reverse of CheckReplicationSourceReplicationLog: here each log's source
            // must exist.
            string select =
                "SELECT rl.iobjid, rl.fidreplicationsource " +
                "   FROM replicationlog rl " +
                "         LEFT JOIN replicationsource rs" +
                "                ON rl.fidreplicationsource=rs.iobjid" +
                "  WHERE rs.iobjid is null ";

            ExecuteCheck(
                conn,
                select,
                "Replication source {1} pointed by replicationlog {0} does not exist in database {2}",
                errors);
        }

        private void CheckReview(CmConnection conn, IList errors)
        {
            CheckReviewObject(conn, errors);
            CheckReviewUser(conn, errors);
        }

        private void CheckReviewObject(CmConnection conn, IList errors)
        {
            // Requires an object row with the same id and itype 18. The same pairing appears in
            // CheckObjectReview from the object side.
            string select =
                "SELECT r.iobjid, -1 " +
                "   FROM review r " +
                "         LEFT JOIN object o" +
                "                ON r.iobjid = o.iobjid AND o.itype = 18" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Review {0} hasn't got a object entry in database {2}",
                errors);
        }
        private void CheckReviewUser(CmConnection conn, IList errors)
        {
            // First of two queries on reviewuser. It checks the user reference, skipping rows
            // whose fiduser is -1.
            string select =
                "SELECT ru.iobjid, ru.fiduser " +
                "   FROM reviewuser ru " +
                "         LEFT JOIN seid u ON ru.fiduser = u.iseidid" +
                "  WHERE u.iseidid is null" +
                "   AND ru.fiduser <> -1";

            ExecuteCheck(
                conn,
                select,
                "User {1} pointed by reviewuser {0} does not exist in database {2}",
                errors);

            // The same variable is reused for the second query, which checks the review reference
            // with the same -1 exemption. The two ExecuteCheck calls run one after the other on
            // the same connection.
            select =
                "SELECT ru.iobjid, ru.fidreview " +
                "   FROM reviewuser ru " +
                "         LEFT JOIN review r ON ru.fidreview = r.iobjid" +
                "  WHERE r.iobjid is null" +
                "   AND ru.fidreview <> -1";

            ExecuteCheck(
                conn,
                select,
                "Review {1} pointed by reviewuser {0} does not exist in database {2}",
                errors);
        }

        private void CheckReviewComment(CmConnection conn, IList errors)
        {
            CheckReviewCommentObject(conn, errors);
            CheckReviewCommentReview(conn, errors);
            CheckReviewCommentRevision(conn, errors);
        }

        private void CheckReviewCommentObject(CmConnection conn, IList errors)
        {
            // Review comments pair with object rows of itype 19, in the same way reviews pair with
            // itype 18.
            string select =
                "SELECT rc.iobjid, -1 " +
                "   FROM reviewcomment rc " +
                "         LEFT JOIN object o" +
                "                ON rc.iobjid = o.iobjid AND o.itype = 19" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Review comment {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckReviewCommentReview(CmConnection conn, IList errors)
        {
            // No -1 exemption here. Every review comment must name an existing review.
            string select =
                "SELECT rc.iobjid, rc.fidreview " +
                "   FROM reviewcomment rc " +
                "         LEFT JOIN review r" +
                "                ON rc.fidreview = r.iobjid" +
                "  WHERE  r.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Review {1} pointed by review comment {0} does not exist in database {2}",
                errors);
        }

        private void CheckReviewCommentRevision(CmConnection conn, IList errors)
        {
            // Likewise, every review comment must name an existing revision.
            string select =
                "SELECT rc.iobjid, rc.fidrevision " +
                "   FROM reviewcomment rc " +
                "         LEFT JOIN revision r" +
                "                ON rc.fidrevision = r.iobjid" +
                "  WHERE  r.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Revision {1} pointed by review comment {0} does not exist in database {2}",
                errors);
        }

        /// <summary>
        /// The first three checks validate references held by every object row: ACL, replication
        /// log and owner. The per-type checks that follow require each object of a given itype to
        /// have its row in the matching table.
        /// </summary>
        private void CheckObject(CmConnection conn, IList errors)
        {
            CheckObjectAcls(conn, errors);
            CheckObjectReplicationLogs(conn, errors);
            CheckObjectSeids(conn, errors);

            CheckObjectBranch(conn, errors);
            CheckObjectItem(conn, errors);
            CheckObjectRevision(conn, errors);
            CheckObjectMarker(conn, errors);
            CheckObjectLink(conn, errors);
            CheckObjectLinkRealization(conn, errors);
            CheckObjectAttribute(conn, errors);
            CheckObjectAttributeRealization(conn, errors);
            CheckObjectChangeSet(conn, errors);
            CheckObjectMoveRealization(conn, errors);
            CheckObjectRepository(conn, errors);
            CheckObjectReview(conn, errors);
            CheckObjectReviewComment(conn, errors);
            CheckObjectType(conn, errors);

            // Runs last in the group. It depends on no other check, so its place only affects
            // where its messages fall in the list.
            CheckObjectDuplicatedGuids(conn, errors);
        }

        private void CheckObjectAcls(CmConnection conn, IList errors)
        {
            // Objects whose fidacl is -1 have no ACL and are skipped. Other values must match
            // acl.iaclid, not an object id.
            string select =
                "SELECT o.iobjid, o.fidacl " +
                "   FROM object o " +
                "         LEFT JOIN acl a" +
                "                ON o.fidacl = a.iaclid" +
                "  WHERE a.iaclid is null" +
                "   AND o.fidacl <> -1";

            ExecuteCheck(
                conn,
                select,
                "ACL {1} pointed by object {0} does not exist in database {2}.",
                errors);
        }

        private void CheckObjectReplicationLogs(CmConnection conn, IList errors)
        {
            // The -1 exemption is written before the null test, but the order of the two WHERE
            // terms does not change the result.
            string select =
                "SELECT o.iobjid, o.fidreplicationlog " +
                "   FROM object o " +
                "         LEFT JOIN replicationlog rl " +
                "                ON o.fidreplicationlog = rl.iobjid" +
                "  WHERE o.fidreplicationlog <> -1" +
                "   AND rl.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Replication log {1} pointed by object {0} does not exist in database {2}.",
                errors);
        }

        private void CheckObjectSeids(CmConnection conn, IList errors)
        {
            // The owner must be a seid row unless fidowner is -1.
            string select =
                "SELECT o.iobjid, o.fidowner " +
                "   FROM object o " +
                "         LEFT JOIN seid u" +
                "                ON o.fidowner = u.iseidid" +
                "  WHERE u.iseidid is null" +
                "   AND o.fidowner <> -1";

            ExecuteCheck(
                conn,
                select,
                "Seid {1} pointed by object {0} does not exist in database {2}.",
                errors);
        }

        private void CheckObjectBranch(CmConnection conn, IList errors)
        {
            // Object-side counterpart of CheckBranchObjectEntry. Every itype 1 object needs a
            // branch row with the same id. The later per-type methods follow the same pattern with
            // other itype values and tables.
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN branch b" +
                "                ON o.iobjid = b.iobjid" +
                "  WHERE b.iobjid is null" +
                "   AND o.itype = 1";

            ExecuteCheck(
                conn,
                select,
                "Branch entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectItem(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN item i" +
                "                ON o.iobjid = i.iobjid" +
                "  WHERE i.iobjid is null" +
                "   AND o.itype = 2";

            ExecuteCheck(
                conn,
                select,
                "Item entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectRevision(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN revision r" +
                "                ON o.iobjid = r.iobjid" +
                "  WHERE r.iobjid is null" +
                "   AND o.itype = 3";

            ExecuteCheck(
                conn,
                select,
                "Revision entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectMarker(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN marker m" +
                "                ON o.iobjid = m.iobjid" +
                "  WHERE m.iobjid is null" +
                "   AND o.itype = 8";

            ExecuteCheck(
                conn,
                select,
                "Marker entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectLink(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN link l" +
                "                ON o.iobjid = l.iobjid" +
                "  WHERE l.iobjid is null" +
                "   AND o.itype = 9";

            ExecuteCheck(
                conn,
                select,
                "Link entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectLinkRealization(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN linkrealization lr" +
                "                ON o.iobjid = lr.iobjid" +
                "  WHERE lr.iobjid is null" +
                "   AND o.itype = 10";

            ExecuteCheck(
                conn,
                select,
                "Link realization entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectAttribute(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN attribute a" +
                "                ON o.iobjid = a.iobjid" +
                "  WHERE a.iobjid is null" +
                "   AND o.itype = 11";

            ExecuteCheck(
                conn,
                select,
                "Attribute entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectAttributeRealization(CmConnection conn, IList errors)
        {
            // The table name here is attributerealizations, in the plural, the same table used by
            // the CheckAttributerealization group.
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN attributerealizations ar" +
                "                ON o.iobjid = ar.iobjid" +
                "  WHERE ar.iobjid is null" +
                "   AND o.itype = 14";

            ExecuteCheck(
                conn,
                select,
                "Attribute realiation entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectChangeSet(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN changeset c" +
                "                ON o.iobjid = c.iobjid" +
                "  WHERE c.iobjid is null" +
                "   AND o.itype = 15";

            ExecuteCheck(
                conn,
                select,
                "Changeset entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectMoveRealization(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN moverealization mvr" +
                "                ON o.iobjid = mvr.iobjid" +
                "  WHERE mvr.iobjid is null" +
                "   AND o.itype = 16";

            ExecuteCheck(
                conn,
                select,
                "Move realization entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectRepository(CmConnection conn, IList errors)
        {
            // This is a count instead of an anti-join, because the rule is that exactly one object
            // of itype 17 exists, not that some reference resolves.
            string selectCount =
                "SELECT count(*) FROM object WHERE itype = 17";

            object oCount = ObjectManager.CheckNull(
                mDataConn.ExecuteScalar(conn, selectCount));

            // A null scalar becomes -1, so a missing result is reported the same way as zero rows.
            // For example, a count of 0 or null goes to the "hasn't got" branch, and a count of 2
            // goes to the "more than one" branch.
            long count = (oCount == null) ?
                -1 : Convert.ToInt64(oCount);

            // Exactly one row is the only case that adds no message.
            if (count == 1)
                return;

            if (count < 1)
            {
                string error = string.Format(
                    "The object hasn't got repository entry in database {0}.",
                    mDatabaseName);

                errors.Add(error);
            }
            else
            {
                string error = string.Format(
                    "The object has more than one repository entry in database {0}",
                    mDatabaseName);

                errors.Add(error);
            }
        }

        private void CheckObjectReview(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN review r" +
                "                ON o.iobjid = r.iobjid" +
                "  WHERE r.iobjid is null" +
                "   AND o.itype = 18";

            ExecuteCheck(
                conn,
                select,
                "Review entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectReviewComment(CmConnection conn, IList errors)
        {
            string select =
                "SELECT o.iobjid, -1 " +
                "   FROM object o " +
                "         LEFT JOIN reviewcomment rc" +
                "                ON o.iobjid = rc.iobjid" +
                "  WHERE rc.iobjid is null" +
                "   AND o.itype = 19";

            ExecuteCheck(
                conn,
                select,
                "Review comment entry {0} doesn't exist in database {2}.",
                errors);
        }

        private void CheckObjectType(CmConnection conn, IList errors)
        {
            // Lists each itype value that is outside the accepted set once, because of DISTINCT.
            // With stray rows of itype 4 and 4 and 6, two messages follow, for types 4 and 6.
            string select =
                "SELECT distinct o.itype, -1 " +
                "   FROM object o  WHERE o.itype not in " +
                "(0,1,2,3,8,9,10,11,14,15,16,17,18,19)";

            // {0} here is the itype value itself, not an object id. The -1 column is only there so
            // ExecuteCheck can read a second column.
            ExecuteCheck(
                conn,
                select,
                "Objects for deprecated type {0} exist in database {2}.",
                errors);
        }

        private void CheckObjectDuplicatedGuids(CmConnection conn, IList errors)
        {
            // Objects are expected to have unique GUIDs across the whole table, whatever their
            // itype.
            string select =
                "SELECT o.iguidhigh, o.iguidlow " +
                "   FROM object o GROUP BY o.iguidhigh, o.iguidlow HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Object for guidhigh {0} and guidlow {1} has more than " +
                "one value in database {2}.",
                errors);
        }

        private void CheckMoverealization(CmConnection conn, IList errors)
        {
            CheckMoverealizationItem(conn, errors);
            CheckMoverealizationSource(conn, errors);
            CheckMoverealizationDestination(conn, errors);
            CheckMoverealizationObjectEntry(conn, errors);
            CheckMoverealizationDuplicates(conn, errors);
        }

        private void CheckMoverealizationItem(CmConnection conn, IList errors)
        {
            string select =
                "SELECT mvr.iobjid, mvr.fiditem " +
                "   FROM moverealization mvr " +
                "        LEFT JOIN item i " +
                "               ON mvr.fiditem = i.iobjid" +
                "  WHERE i.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Item {1} pointed by move realization {0} does not exist in database {2}.",
                errors);
        }

        private void CheckMoverealizationSource(CmConnection conn, IList errors)
        {
            // The source must be a revision with itype 0. A revision that exists with another
            // itype is still reported, because the itype condition is in the join.
            string select =
                "SELECT mvr.iobjid, mvr.fidsourcedirrev " +
                "   FROM moverealization mvr " +
                "        LEFT JOIN revision r " +
                "               ON mvr.fidsourcedirrev = r.iobjid AND r.itype = 0" +
                "  WHERE r.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Revision {1} pointed by move realization {0} (source) does not exist " +
                "in database {2}.",
                errors);
        }

        private void CheckMoverealizationDestination(CmConnection conn, IList errors)
        {
            // Same rule as the source check, except that a destination of -1 is allowed and
            // skipped.
            string select =
                "SELECT mvr.iobjid, mvr.fiddestinationdirrev " +
                "   FROM moverealization mvr " +
                "        LEFT JOIN revision r " +
                "               ON mvr.fiddestinationdirrev = r.iobjid AND r.itype = 0" +
                "  WHERE r.iobjid is null" +
                "   AND mvr.fiddestinationdirrev <> -1";

            ExecuteCheck(
                conn,
                select,
                "Revision {1} pointed by move realization {0} (destination) does " +
                "not exist in database {2}.",
                errors);
        }

        private void CheckMoverealizationObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT mvr.iobjid, -1 " +
                "   FROM moverealization mvr " +
                "        LEFT JOIN object o" +
                "               ON mvr.iobjid = o.iobjid AND o.itype = 16" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Move realization {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckMoverealizationDuplicates(CmConnection conn, IList errors)
        {
            // An item is expected to have at most one move realization per source revision.
            string select =
                "SELECT mvr.fiditem, mvr.fidsourcedirrev " +
                "   FROM moverealization mvr GROUP BY mvr.fiditem, mvr.fidsourcedirrev HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Move realization for item {0} and sourcedirrev {1} has more " +
                "than one value in database {2}.",
                errors);
        }

        private void CheckMarker(CmConnection conn, IList errors)
        {
            CheckMarkerObjectEntry(conn, errors);
            CheckMarkerDuplicates(conn, errors);
            CheckMarkerChangeset(conn, errors);
        }

        private void CheckMarkerObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT m.iobjid, -1 " +
                "   FROM marker m " +
                "         LEFT JOIN object o" +
                "                ON m.iobjid = o.iobjid AND o.itype = 8" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Marker {0} hasn't got a object entry in database {2}",
                errors);
        }


        private void CheckMarkerDuplicates(CmConnection conn, IList errors)
        {
            // Marker names must be unique in the whole table, not per branch or changeset.
            string select =
                "SELECT m.sname, -1 " +
                "   FROM marker m GROUP BY m.sname HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Marker for name {0} has more than one value in database {2}.",
                errors);
        }

        private void CheckMarkerChangeset(CmConnection conn, IList errors)
        {
            // Markers refer to changesets by ichangesetid. No -1 exemption applies, so every
            // marker must point at an existing changeset number.
            string select =
                "SELECT m.iobjid, m.fidchangeset " +
                "   FROM marker m " +
                "         LEFT JOIN changeset c" +
                "                ON m.fidchangeset = c.ichangesetid" +
                "  WHERE c.ichangesetid is null";

            ExecuteCheck(
                conn,
                select,
                "Marker {0} for changeset {1} hasn't got a changeset entry " +
                "in database {2}",
                errors);
        }

        private void CheckLinkRealization(CmConnection conn, IList errors)
        {
            CheckLinkRealizationLink(conn, errors);
            CheckLinkRealizationSource(conn, errors);
            CheckLinkRealizationDestination(conn, errors);
            CheckLinkRealizationObjectEntry(conn, errors);
            CheckLinkRealizationDuplicates(conn, errors);
        }

        private void CheckLinkRealizationLink(CmConnection conn, IList errors)
        {
            string select =
                "SELECT lr.iobjid, lr.fidlink " +
                "   FROM linkrealization lr " +
                "        LEFT JOIN link l " +
                "               ON lr.fidlink = l.iobjid" +
                "  WHERE l.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Link {1} pointed by link realization {0} does not exist " +
                "in database {2}.",
                errors);
        }

        private void CheckLinkRealizationSource(CmConnection conn, IList errors)
        {
            // Source and destination may be any object. No itype is required, only that the object
            // id exists.
            string select =
                "SELECT lr.iobjid, lr.fidsourceobject " +
                "   FROM linkrealization lr " +
                "        LEFT JOIN object o " +
                "               ON lr.fidsourceobject = o.iobjid" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Object {1} pointed by link realization {0} (source) does not exist " +
                "in database {2}.",
                errors);
        }

        private void CheckLinkRealizationDestination(CmConnection conn, IList errors)
        {
            string select =
                "SELECT lr.iobjid, lr.fiddestinationobject " +
                "   FROM linkrealization lr " +
                "        LEFT JOIN object o " +
                "               ON lr.fiddestinationobject = o.iobjid" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Object {1} pointed by link realization {0} (destination) does " +
                "not exist in database {2}.",
                errors);
        }

        private void CheckLinkRealizationObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT lr.iobjid, -1 " +
                "   FROM linkrealization lr " +
                "        LEFT JOIN object o" +
                "               ON lr.iobjid = o.iobjid AND o.itype = 10" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Link realization {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckLinkRealizationDuplicates(CmConnection conn, IList errors)
        {
            // Only one link realization is allowed per source-destination pair. Which link it
            // belongs to is not part of the grouping, so the same pair under two different links
            // is still reported.
            string select =
                "SELECT lr.fidsourceobject, lr.fiddestinationobject " +
                "   FROM linkrealization lr " +
                "GROUP BY lr.fidsourceobject, lr.fiddestinationobject HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Link realization for source {0} and destination {1} has more " +
                "than one value in database {2}.",
                errors);
        }

        private void CheckLink(CmConnection conn, IList errors)
        {
            CheckLinkObjectEntry(conn, errors);
            CheckInternalLinks(conn, errors);
        }

        private void CheckLinkObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT l.iobjid, -1 " +
                "   FROM link l " +
                "         LEFT JOIN object o" +
                "                ON l.iobjid = o.iobjid AND o.itype = 9" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Link {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckInternalLinks(CmConnection conn, IList errors)
        {
            // string.Format inserts six fixed link names into the WHERE clause. The query returns
            // only those of the six names that are present in the link table.
            string select = string.Format(
                "SELECT l.sname" +
                "  FROM link l" +
                " WHERE l.sname = '{0}'" +
                "    OR l.sname = '{1}'" +
                "    OR l.sname = '{2}'" +
                "    OR l.sname = '{3}'" +
                "    OR l.sname = '{4}'" +
                "    OR l.sname = '{5}'",
                       "cherrypick",
                       "interval",
                       "intervalcherrypick",
                       "intervalcherrypicksubtractive",
                       "merge",
                       "cherrypicksubtractive");

            // Gathers the names the database actually holds. Each of the six expected names is
            // then tested against this list, so a name stored twice still counts as present.
            ArrayList links = new ArrayList();

            CmDataReader reader = mDataConn.ExecuteReader(conn, select);
            try
            {
                while (reader.Read())
                {
                    // Casts the sname value to string after ObjectManager.CheckNull.
                    links.Add((string)ObjectManager.CheckNull(reader.Reader[0]));
                }

            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }

            // One call per expected name. Each missing name adds its own message, so an empty link
            // table yields six errors.
            CheckDBLinksContainLink(links, "cherrypick",
                                           mDatabaseName, errors);
            CheckDBLinksContainLink(links, "interval",
                                           mDatabaseName, errors);
            CheckDBLinksContainLink(links, "intervalcherrypick",
                                           mDatabaseName, errors);
            CheckDBLinksContainLink(links, "intervalcherrypicksubtractive",
                                           mDatabaseName, errors);
            CheckDBLinksContainLink(links, "merge",
                                           mDatabaseName, errors);
            CheckDBLinksContainLink(links, "cherrypicksubtractive",
                                           mDatabaseName, errors);
        }

        /// <summary>
        /// Checks with ArrayList.Contains, which compares strings with Equals, so the match is
        /// exact and case-sensitive.
        /// </summary>
        private void CheckDBLinksContainLink(
            IList dbLinks, string link, string dbName, IList errors)
        {
            if (!dbLinks.Contains(link))
            {
                errors.Add(
                    string.Format(
                        "The link {0} does not exist in database {1}", link, dbName));
            }
        }

        private void CheckItem(CmConnection conn, IList errors)
        {
            CheckItemObjectEntry(conn, errors);
            CheckItemRevisions(conn, errors);
        }

        private void CheckItemObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT i.iobjid, -1 " +
                "   FROM item i " +
                "         LEFT JOIN object o" +
                "                ON i.iobjid = o.iobjid AND o.itype = 2" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Item {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckItemRevisions(CmConnection conn, IList errors)
        {
            // An item must be referenced by at least one revision's fiditem. Items with no
            // revision at all are reported.
            string select =
                "SELECT i.iobjid, -1 " +
                "   FROM item i " +
                "         LEFT JOIN revision r" +
                "                ON i.iobjid = r.fiditem" +
                "  WHERE r.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Item {0} hasn't got revisions in database {2}.",
                errors);
        }

        private void CheckDatabaseinfo(CmConnection conn, IList errors)
        {
            CheckDatabaseinfoOwner(conn, errors);
            CheckDatabaseinfoNumEntries(conn, errors);
        }

        private void CheckDatabaseinfoOwner(CmConnection conn, IList errors)
        {
            // Owners are checked against seid unless fidowner is -1.
            string select =
                "SELECT d.iobjid, -1 " +
                "   FROM databaseinfo d " +
                "         LEFT JOIN seid u" +
                "                ON d.fidowner = u.iseidid" +
                "  WHERE u.iseidid is null" +
                "    AND d.fidowner <> -1";

            ExecuteCheck(
                conn,
                select,
                "User {1} pointed by database entry {0} does not exist in database {2}",
                errors);
        }

        private void CheckDatabaseinfoNumEntries(CmConnection conn, IList errors)
        {
            // The databaseinfo table must hold exactly one row. This uses the same count,
            // null-to-minus-one and branch logic as CheckObjectRepository.
            string selectCount =
                "SELECT count(*) FROM databaseinfo";

            object oCount = ObjectManager.CheckNull(
                mDataConn.ExecuteScalar(conn, selectCount));

            // For example, 0 rows or a null result give the "hasn't got" message, and 3 rows give
            // the "more than one" message. Only 1 passes.
            long count = (oCount == null) ?
                -1 : Convert.ToInt64(oCount);

            if (count == 1)
                return;

            if (count < 1)
            {
                string error = string.Format(
                    "The database {0} hasn't got dabaseinfo entry.",
                    mDatabaseName);

                errors.Add(error);
            }
            else
            {
                string error = string.Format(
                    "The databaseinfo has more than one entry in database {0}",
                    mDatabaseName);

                errors.Add(error);
            }
        }

        private void CheckChangeset(CmConnection conn, IList errors)
        {
            CheckChangesetObjectEntry(conn, errors);
            CheckChangesetBranch(conn, errors);
            CheckChangesetParent(conn, errors);
            CheckChangesetRootRevision(conn, errors);
            CheckChangesetDuplicates(conn, errors);
        }

        private void CheckChangesetObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT c.iobjid, -1 " +
                "   FROM changeset c " +
                "         LEFT JOIN object o" +
                "                ON c.iobjid = o.iobjid AND o.itype = 15" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Changeset {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckChangesetBranch(CmConnection conn, IList errors)
        {
            string select =
                "SELECT c.iobjid, c.fidbranch " +
                "   FROM changeset c " +
                "         LEFT JOIN branch b" +
                "                ON c.fidbranch = b.iobjid" +
                "  WHERE b.iobjid is null" +
                "    AND c.fidbranch <> -1";

            ExecuteCheck(
                conn,
                select,
                "Branch {1} pointed by changeset {0} does not exist in database {2}.",
                errors);
        }

        private void CheckChangesetParent(CmConnection conn, IList errors)
        {
            // Parents are referenced by changeset number. Only values above -1 are checked, so a
            // changeset with iparentid -1 is treated as having no parent.
            string select =
                "SELECT c.iobjid, c.iparentid " +
                "   FROM changeset c " +
                "         LEFT JOIN changeset cp" +
                "                ON c.iparentid = cp.ichangesetid" +
                "  WHERE cp.ichangesetid is null" +
                "    AND c.iparentid > -1";

            ExecuteCheck(
                conn,
                select,
                "Parent changeset {1} pointed by changeset {0} does not exist in database {2}.",
                errors);
        }

        private void CheckChangesetRootRevision(CmConnection conn, IList errors)
        {
            // The root revision is looked up by revision iobjid, and -1 means no root revision.
            string select =
                "SELECT c.iobjid, c.fidrootrevision " +
                "   FROM changeset c " +
                "         LEFT JOIN revision r" +
                "                ON c.fidrootrevision = r.iobjid" +
                "  WHERE r.iobjid is null" +
                "    AND c.fidrootrevision <> -1";

            ExecuteCheck(
                conn,
                select,
                "Root revision {1} pointed by changeset {0} does not exist in database {2}.",
                errors);
        }

        private void CheckChangesetDuplicates(CmConnection conn, IList errors)
        {
            // The grouping is on ichangesetid alone, so each changeset number must appear once.
            // The -1 column only fills ExecuteCheck's second column.
            string select =
                "SELECT c.ichangesetid, -1" +
                "  FROM changeset c GROUP BY c.ichangesetid HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Changeset for number {0} has more than one value in database {2}.",
                errors);
        }

        private void CheckBranch(CmConnection conn, IList errors)
        {
            CheckBranchObjectEntry(conn, errors);
            CheckBranchParent(conn, errors);
            CheckBranchHeadChangeset(conn, errors);
            CheckBranchDuplicates(conn, errors);
        }

        private void CheckBranchObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT b.iobjid, -1 " +
                "   FROM branch b " +
                "         LEFT JOIN object o" +
                "                ON b.iobjid = o.iobjid AND o.itype = 1" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Branch {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckBranchParent(CmConnection conn, IList errors)
        {
            // Parent branches are resolved inside the branch table. fidparent values of -1 or
            // lower are treated as top-level branches.
            string select =
                "SELECT b.iobjid, b.fidparent " +
                "   FROM branch b " +
                "         LEFT JOIN branch bp" +
                "                ON b.fidparent = bp.iobjid" +
                "  WHERE bp.iobjid is null" +
                "    AND b.fidparent > -1";

            ExecuteCheck(
                conn,
                select,
                "Parent branch {1} pointed by branch {0} does not exist in database {2}.",
                errors);
        }

        private void CheckBranchHeadChangeset(CmConnection conn, IList errors)
        {
            // The branch's ichangesetid is matched against changeset numbers, with -1 meaning no
            // head changeset.
            string select =
                "SELECT b.iobjid, b.ichangesetid " +
                "   FROM branch b " +
                "         LEFT JOIN changeset c" +
                "                ON b.ichangesetid = c.ichangesetid" +
                "  WHERE c.ichangesetid is null" +
                "    AND b.ichangesetid <> -1";

            ExecuteCheck(
                conn,
                select,
                "Head changeset {1} pointed by branch {0} does not exist in database {2}.",
                errors);
        }

        private void CheckBranchDuplicates(CmConnection conn, IList errors)
        {
            // The same name under two different parents is allowed. Two rows with name "x" and
            // parent 3 are reported once as "x", 3.
            string select =
                "SELECT b.sname, b.fidparent" +
                "  FROM branch b GROUP BY b.sname, b.fidparent HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Branch for name {0} and parent {1} has more than one value in database {2}.",
                errors);
        }

        private void CheckAttributerealization(CmConnection conn, IList errors)
        {
            CheckAttributerealizationObjectEntry(conn, errors);
            CheckAttributerealizationAttribute(conn, errors);
            CheckAttributerealizationSource(conn, errors);
            CheckAttributerealizationDuplicates(conn, errors);
        }

        private void CheckAttributerealizationObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT ar.iobjid, -1 " +
                "   FROM attributerealizations ar " +
                "         LEFT JOIN object o" +
                "                ON ar.iobjid = o.iobjid AND o.itype = 14" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Attribute realization {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckAttributerealizationAttribute(CmConnection conn, IList errors)
        {
            string select =
                "SELECT ar.iobjid, ar.fidattribute " +
                "   FROM attributerealizations ar " +
                "         LEFT JOIN attribute a" +
                "                ON ar.fidattribute = a.iobjid" +
                "  WHERE a.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Attribute {1} pointed by attribute realization {0} does not exist in " +
                "database {2}.",
                errors);
        }

        private void CheckAttributerealizationSource(CmConnection conn, IList errors)
        {
            string select =
                "SELECT ar.iobjid, ar.fidsourceobject " +
                "   FROM attributerealizations ar " +
                "         LEFT JOIN object o" +
                "                ON ar.fidsourceobject = o.iobjid" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Object {1} pointed by attribute realization {0} does not exist " +
                "in database {2}.",
                errors);
        }

        private void CheckAttributerealizationDuplicates(CmConnection conn, IList errors)
        {
            // Groups by object and attribute, so an attribute may be applied once per object.
            // count(ar.iobjid) counts only rows with a non-null iobjid.
            string select =
                "SELECT ar.fidsourceobject, ar.fidattribute " +
                "  FROM attributerealizations ar GROUP BY ar.fidsourceobject, ar.fidattribute " +
                "HAVING count(ar.iobjid) > 1";

            ExecuteCheck(
                conn,
                select,
                "Attribute realization for attribute {1} and object {0} has more than " +
                "one value in database {2}.",
                errors);
        }

        private void CheckAttribute(CmConnection conn, IList errors)
        {
            CheckAttributeObjectEntry(conn, errors);
            CheckAttributeDuplicates(conn, errors);
        }

        private void CheckAttributeObjectEntry(CmConnection conn, IList errors)
        {
            string select =
                "SELECT a.iobjid, -1 " +
                "   FROM attribute a " +
                "         LEFT JOIN object o" +
                "                ON a.iobjid = o.iobjid AND o.itype = 11" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Attribute {0} hasn't got a object entry in database {2}",
                errors);
        }

        private void CheckAttributeDuplicates(CmConnection conn, IList errors)
        {
            // Attribute names must be unique across the table.
            string select =
                "SELECT a.sname, -1" +
                "  FROM attribute a GROUP BY a.sname HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Attribute for name {0} has more than one value in database {2}.",
                errors);
        }

        private void CheckAclinhentry(CmConnection conn, IList errors)
        {
            CheckAclinhentryAcl(conn, errors);
            CheckAclinhentryParent(conn, errors);
            CheckAclinhentryDuplicates(conn, errors);
        }

        private void CheckAclinhentryAcl(CmConnection conn, IList errors)
        {
            // Both ids of an inheritance entry must be ACLs. This query checks fidacl, and the
            // next one checks iidaclinh.
            string select =
                "SELECT ai.iaclentryid, ai.fidacl " +
                "   FROM aclinhentry ai " +
                "         LEFT JOIN acl a" +
                "                ON ai.fidacl = a.iaclid" +
                "  WHERE a.iaclid is null";

            ExecuteCheck(
                conn,
                select,
                "Acl {1} pointed by aclinhentry {0} does not exist in database {2}",
                errors);
        }

        private void CheckAclinhentryParent(CmConnection conn, IList errors)
        {
            // The inherited ACL id in iidaclinh must also exist in acl. No -1 exemption applies.
            string select =
                "SELECT ai.iaclentryid, ai.iidaclinh " +
                "   FROM aclinhentry ai " +
                "         LEFT JOIN acl a" +
                "                ON ai.iidaclinh = a.iaclid" +
                "  WHERE a.iaclid is null ";

            ExecuteCheck(
                conn,
                select,
                "Acl parent {1} pointed by aclinhentry {0} does not exist in database {2}",
                errors);
        }

        private void CheckAclinhentryDuplicates(CmConnection conn, IList errors)
        {
            // Each (fidacl, iidaclinh) pair may occur only once.
            string select =
                "SELECT ai.fidacl, ai.iidaclinh" +
                "  FROM aclinhentry ai GROUP BY ai.fidacl, ai.iidaclinh HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Aclinhentry for acl {0} and aclinh {1} has more than one value in database {2}.",
                errors);
        }

        private void CheckAclentry(CmConnection conn, IList errors)
        {
            CheckAclentryAcl(conn, errors);
            CheckAclentryUser(conn, errors);
            CheckAclentryDuplicates(conn, errors);
        }

        private void CheckAclentryAcl(CmConnection conn, IList errors)
        {
            // Every aclentry must belong to an existing ACL.
            string select =
                "SELECT ae.iaclentryid, ae.fidacl " +
                "   FROM aclentry ae " +
                "         LEFT JOIN acl a" +
                "                ON ae.fidacl = a.iaclid" +
                "  WHERE a.iaclid is null";

            ExecuteCheck(
                conn,
                select,
                "Acl {1} pointed by aclentry {0} does not exist in database {2}",
                errors);
        }

        private void CheckAclentryUser(CmConnection conn, IList errors)
        {
            // Every aclentry must name an existing seid. No -1 exemption applies.
            string select =
                "SELECT ae.iaclentryid, ae.fidseid " +
                "   FROM aclentry ae " +
                "         LEFT JOIN seid u" +
                "                ON ae.fidseid = u.iseidid" +
                "  WHERE u.iseidid is null";

            ExecuteCheck(
                conn,
                select,
                "User {1} pointed by aclentry {0} does not exist in database {2}",
                errors);
        }

        private void CheckAclentryDuplicates(CmConnection conn, IList errors)
        {
            // One entry per ACL and seid pair. For example, two entries for ACL 4 and seid 9
            // produce one message naming 4 and 9.
            string select =
                "SELECT ae.fidacl, ae.fidseid" +
                "  FROM aclentry ae GROUP BY ae.fidacl, ae.fidseid HAVING count(*) > 1";

            ExecuteCheck(
                conn,
                select,
                "Aclentry for acl {0} and seid {1} has more than one value in database {2}.",
                errors);
        }

        /// <summary>
        /// Shared by both public entry points. The emptiness check always runs, and the creator
        /// check runs only for repository databases.
        /// </summary>
        private void CheckAcl(CmConnection conn, IList errors, bool isServer)
        {
            CheckAclFilled(conn, errors);

            if (!isServer)
                CheckAclObject(conn, errors);
        }

        private void CheckAclFilled(CmConnection conn, IList errors)
        {
            // Two LEFT JOINs: an ACL is returned only when it has neither an inheritance entry nor
            // a direct entry. An ACL with any rows in either table joins to non-null ids and is
            // left out.
            string select =
                "SELECT a.iaclid, -1 " +
                "   FROM acl a " +
                "         LEFT JOIN aclinhentry ai" +
                "                ON a.iaclid = ai.fidacl" +
                "         LEFT JOIN aclentry ae" +
                "                ON a.iaclid = ae.fidacl" +
                "  WHERE ai.iaclentryid is null" +
                "    AND ae.iaclentryid is null";

            ExecuteCheck(
                conn,
                select,
                "Acl {0} is empty in database {2}",
                errors);
        }

        private void CheckAclObject(CmConnection conn, IList errors)
        {
            // The first selected column is the ACL id and the second is fidcreator, so in the
            // message {0} shows the ACL id and {1} shows the missing creator id.
            string select =
                "SELECT a.iaclid, a.fidcreator" +
                " FROM acl a " +
                "          LEFT JOIN object o" +
                "                 ON a.fidcreator = o.iobjid" +
                "  WHERE o.iobjid is null";

            ExecuteCheck(
                conn,
                select,
                "Object {1} pointed by acl {0} does not exist in database {2}.",
                errors);
        }

        private void CheckRepository(CmConnection conn, IList errors)
        {
            CheckRepositorySeids(conn, errors);
            CheckRepositoryDuplicatedNames(conn, errors);
        }

        private void CheckRepositorySeids(CmConnection conn, IList errors)
        {
            // Repositories on the server must have an owner in seid. No -1 exemption applies.
            string select =
                "SELECT r.iobjid, r.fidowner " +
                "   FROM repository r " +
                "          LEFT JOIN seid u " +
                "                 ON r.fidowner = u.iseidid" +
                "  WHERE u.iseidid is null";

            ExecuteCheck(
                conn,
                select,
                "Seid {1} pointed by repository {0} does not exist in database {2}.",
                errors);
        }

        private void CheckRepositoryDuplicatedNames(CmConnection conn, IList errors)
        {
            // The second column is the duplicate count. It gives ExecuteCheck its second value,
            // but the message uses only the name and the database.
            string select =
                "SELECT r.sname, count(r.iobjid)" +
                "   FROM repository r GROUP BY r.sname HAVING count(r.iobjid) > 1";

            ExecuteCheck(
                conn,
                select,
                "There are more than one repository with name {0} in database {2}.",
                errors);
        }

        private void CheckTriggeraction(CmConnection conn, IList errors)
        {
            CheckTriggeractionSeids(conn, errors);
            CheckTriggeractionAcls(conn, errors);
        }

        private void CheckTriggeractionSeids(CmConnection conn, IList errors)
        {
            // Triggers need an existing owner seid.
            string select =
                "SELECT t.iobjid, t.fidowner " +
                "   FROM triggeraction t " +
                "          LEFT JOIN seid u " +
                "                 ON t.fidowner = u.iseidid" +
                "  WHERE u.iseidid is null";

            ExecuteCheck(
                conn,
                select,
                "Seid {1} pointed by trigger {0} does not exist in database {2}.",
                errors);
        }

        private void CheckTriggeractionAcls(CmConnection conn, IList errors)
        {
            // Triggers need an existing ACL. No -1 exemption applies.
            string select =
                "SELECT t.iobjid, t.fidacl " +
                "   FROM triggeraction t " +
                "          LEFT JOIN acl a " +
                "                 ON t.fidacl = a.iaclid" +
                "  WHERE a.iaclid is null";

            ExecuteCheck(
                conn,
                select,
                "Acl {1} pointed by trigger {0} does not exist in database {2}.",
                errors);
        }

        /// <summary>
        /// Shared by nearly every check. The query must return at least two columns, and each
        /// returned row becomes one message. {0} and {1} take the first two column values, and {2}
        /// takes the current database name.
        /// </summary>
        private void ExecuteCheck(
            CmConnection conn,
            string query,
            string errorFormat,
            IList errors)
        {
            // Runs on the connection the caller holds. The reader must be released before another
            // reader is opened, which the finally block below ensures.
            CmDataReader reader = mDataConn.ExecuteReader(conn, query);

            try
            {
                while (reader.Read())
                {
                    // For example, the row (42, 7) with "Branch {1} pointed by revision {0} does
                    // not exist in database {2}." and a database name of "rep.db" gives "Branch 7
                    // pointed by revision 42 does not exist in database rep.db.".
                    errors.Add(string.Format(
                                   errorFormat,
                                   reader.Reader[0],
                                   reader.Reader[1],
                                   mDatabaseName));
                }
            }
            finally
            {
                // Released even when formatting or reading throws. The exception still propagates
                // to the caller.
                mDataConn.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Keeps only the last path segment, so messages show a short file name. For example, a
        /// DatabaseName of "/data/rep_3.db" yields "rep_3.db".
        /// </summary>
        private string GetDatabaseName(CmConnection conn)
        {
            FileInfo info = new FileInfo(conn.DatabaseName);
            return info.Name;
        }

        /// <summary>
        /// Source of connections, readers, commands and provider information for every check. It is
        /// set once by the constructor.
        /// </summary>
        DataConnection mDataConn;
        /// <summary>
        /// Name used as {2} in every message. It is set at the start of each public check and read
        /// by all the private checks during that run.
        /// </summary>
        string mDatabaseName;
    }
}

/*
 * Reads revision merge records for an item, changeset, branch or link realization. A SELECT over
 * revisionmerge is built by concatenation, with a filter chosen by object type and an optional IN
 * clause of merge type codes. It is run on a borrowed repository connection, and ObjectManager
 * turns each row into an object. The RevisionMerge path also collects the distinct link ids it
 * meets and, when asked, replaces each merge's link with full realization info fetched through
 * SqlDataQuery. The RevisionMergeData path reads the destination changeset column as well and does
 * no link resolution.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Data
{
    class RevisionMergesReader
    {
        internal RevisionMergesReader(
            DataConnection dataConn,
            SqlDataQuery dataQuery)
        {
            mDataConn = dataConn;
            mDataQuery = dataQuery;
        }

        internal List<RevisionMergeData> GetRevisionMergeDatas(
            RepId repId,
            long id,
            ObjectType type,
            MergeChangeType changeType)
        {
            string query = GetRevisionMergeDatasQuery(id, type, changeType);
            return ReadRevisionmergeDatas(repId, query);
        }

        /// <summary>
        /// When bResolveLinkInfo is false, each merge keeps the link exactly as it was read from
        /// its row.
        /// </summary>
        internal RevisionMerge[] GetRevisionMerges(
            RepId repId,
            long id,
            ObjectType type,
            MergeChangeType changeType,
            bool bResolveLinkInfo)
        {
            string query = GetRevisionMergesQuery(id, type, changeType);

            List<RevisionMerge> result = new List<RevisionMerge>();
            Dictionary<long, MergeLinkRealizationInfo> linksToResolve =
                new Dictionary<long, MergeLinkRealizationInfo>();

            ReadRevisionMerges(repId, query, result, linksToResolve);

            if (bResolveLinkInfo)
            {
                ResolveLinkRealizations(repId, result, linksToResolve);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Rows for which ObjectManager returns null are skipped. The reader is released before the
        /// connection through the nested finally blocks.
        /// </summary>
        List<RevisionMergeData> ReadRevisionmergeDatas(RepId repId, string query)
        {
            List<RevisionMergeData> result = new List<RevisionMergeData>();
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmDataReader cmreader = mDataConn.ExecuteReader(conn, query);
                try
                {
                    while (cmreader.Reader.Read())
                    {
                        RevisionMergeData curRevMerges =
                          ObjectManager.GetRevisionMergeData(cmreader);
                        if (curRevMerges != null)
                        {
                            result.Add(curRevMerges);
                        }
                    }
                    return result;
                }
                finally
                {
                    mDataConn.ReleaseReader(cmreader);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Owns the connection and the reader, while the overload it calls only consumes the rows.
        /// </summary>
        void ReadRevisionMerges(
            RepId repId, string query,
            List<RevisionMerge> result,
            Dictionary<long, MergeLinkRealizationInfo> linksToResolve)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmDataReader cmreader = mDataConn.ExecuteReader(conn, query);
                try
                {
                    ReadRevisionMerges(cmreader, result, linksToResolve);
                }
                finally
                {
                    mDataConn.ReleaseReader(cmreader);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Adds each non-null merge to revMerges and records its link id with a null value. The
        /// null marks the id as still to be resolved.
        /// </summary>
        void ReadRevisionMerges(
            CmDataReader cmreader,
            List<RevisionMerge> revMerges,
            Dictionary<long, MergeLinkRealizationInfo> linksToResolve)
        {
            while (cmreader.Reader.Read())
            {
                RevisionMerge curRevMerges =
                  ObjectManager.GetRevisionMerge(cmreader);
                if (curRevMerges != null)
                {
                    revMerges.Add(curRevMerges);
                    // Each link id is recorded once, however many merges share it.
                    if (!linksToResolve.ContainsKey(
                            curRevMerges.Link.Id))
                        linksToResolve[curRevMerges.Link.Id] = null;
                }
            }
        }

        void ResolveLinkRealizations(
            RepId repId,
            List<RevisionMerge> result,
            Dictionary<long, MergeLinkRealizationInfo> linksToResolve)
        {
            // The ids are copied into a list first so that the dictionary can be written while
            // looping over them.
            List<long> linkIds = new List<long>(linksToResolve.Keys);

            foreach (long id in linkIds)
            {
                linksToResolve[id] =
                    mDataQuery.FindLinkRealizationInfoByObjectId
                        <MergeLinkRealizationInfo>(
                        repId,
                        id,
                        ObjectManager.GetMergeLinkRealizationInfo);
            }

            // All fetched infos are passed in a single call so that their linked changesets are
            // resolved together.
            mDataQuery.ResolveLinkedChangesetsObjects(
                repId,
                new System.Collections.ArrayList(linksToResolve.Values));

            foreach (RevisionMerge revMerge in result)
            {
                MergeLinkRealizationInfo linkInfo =
                    linksToResolve[revMerge.Link.Id];

                // When a link lookup returns null, the merge keeps the link it was read with.
                if (linkInfo == null)
                    continue;

                revMerge.Link = linkInfo;
            }
        }

        /// <summary>
        /// Selects the columns that ObjectManager.GetRevisionMerge reads.
        /// </summary>
        static string GetRevisionMergesQuery(
            long id,
            ObjectType type,
            MergeChangeType changeType)
        {
            return GetQuery(id, type, changeType,
                "rm.fidsourcerevision as fidsourcerevision, " +
                "rm.fiddestinationrevision as fiddestinationrevision, " +
                "rm.itype as itype, rm.fidlinkrealization as fidlinkrealization ");
        }

        /// <summary>
        /// The same columns as GetRevisionMergesQuery plus the destination changeset.
        /// </summary>
        static string GetRevisionMergeDatasQuery(
            long id,
            ObjectType type,
            MergeChangeType changeType)
        {
            return GetQuery(id, type, changeType,
                "rm.fidsourcerevision as fidsourcerevision, " +
                "rm.fiddestinationrevision as fiddestinationrevision, " +
                "rm.itype as itype, rm.fidlinkrealization as fidlinkrealization , " +
                "rm.fiddestinationchangeset as fiddestinationchangeset ");
        }

        /// <summary>
        /// The id is a long concatenated straight into the SQL. For example, ChangeSet 42 with
        /// MergeChangeType.None gives "SELECT ... FROM revisionmerge rm WHERE
        /// rm.fiddestinationchangeset = 42". Any type other than the four shown throws.
        /// </summary>
        static string GetQuery(
            long id, 
            ObjectType type,
            MergeChangeType changeType,
            string fields)
        {
            string query = "SELECT " +
                fields +
                "FROM revisionmerge rm ";

            switch (type)
            {
                // For items, a merge is matched through the item of its source revision.
                case ObjectType.Item:
                    query = query +
                       "INNER JOIN revision r ON rm.fidsourcerevision = r.iobjid " +
                       "WHERE r.fiditem = " + id;
                    break;
                case ObjectType.ChangeSet:
                    query = query +
                        "WHERE rm.fiddestinationchangeset = " + id;
                    break;
                // For branches, a merge is matched through the branch of its destination
                // changeset, and only complete changesets are counted.
                case ObjectType.Branch:
                    query = query +
                       "INNER JOIN changeset c " +
                       "ON rm.fiddestinationchangeset = c.ichangesetid " +
                       "WHERE c.fidbranch = " + id + " and c.scomplete='T'";
                    break;
                case ObjectType.LinkRealization:
                    query = query +
                       "WHERE rm.fidlinkrealization = " + id;
                    break;
                default:
                    throw new System.Exception(string.Format(
                       "The type '{0}' is not valid for requesting RevisionMerges",
                       type.ToString()));
            }

            // None means no filter on merge type.
            if (changeType == MergeChangeType.None)
                return query;

            // AND is safe here because every accepted type has already added a WHERE clause.
            query = query +
                " AND rm.itype in (" + GetNeededTypesInClause(changeType) + ")";

            return query;
        }

        /// <summary>
        /// Turns the merge types that the operator returns for changeType into their short codes
        /// joined by commas, then drops the trailing comma. For example, codes 1 and 4 give "1,4".
        /// </summary>
        static string GetNeededTypesInClause(MergeChangeType changeType)
        {
            List<MergeChangeType> neededMergeTypes =
               Common.MergeChangeTypesOperator.GetMergeChangeTypes(changeType);
            StringBuilder builder = new StringBuilder();
            foreach (MergeChangeType mergeType in neededMergeTypes)
            {
                builder.Append((short)mergeType).Append(",");
            }
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        DataConnection mDataConn;
        SqlDataQuery mDataQuery;
    }
}

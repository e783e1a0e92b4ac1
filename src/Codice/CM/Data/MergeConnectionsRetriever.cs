/*
 * Loads the complete changesets and the merge-related link realizations that the merge algorithm
 * needs for one repository, and returns them in a MergeConnectionsData.
 * GetSourceChangesetRevisions reads the changesets first and builds object-id and changeset-id
 * lookup tables from them. It then loads the link-name table and reads each link type by its link
 * id. Every link read is translated from object ids to changeset ids, and links whose ends are not
 * complete changesets are dropped. For cherrypick or subtractive merges, interval links are also
 * read, and each one is expanded into one plain link per changeset in its interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    ///////////////////////////////////////////////////////////////////////////////////////////
    // The idea is to make one SQL query for each link type to find on the Merge Algorithm.
    // Plus one query for changesets, one (more) for link names, and one for intervals
    // only when not a normal merge.
    //
    // We distinguish the following kind of links:
    // 1) The merge links. 
    //      In the case of C->A (the merge source->destination) all changesets that descend 
    //      from the master changeset of A will not diff with C.
    // 2) THe cherrypick links
    //      C->A (the merge source->destination)
    //      The C' changesets that share ancestor with C until the pickcsetid, diff with C.
    // 3) The cherrypick subtractive links (Merge Plastic-Gluon)
    //      C->A (the merge source->destination)
    //      The common ancestors of C' until the pickcsetid, won´t appear as diff on A.
    // 4) The interval cherrypick links (Merge Plastic-Gluon)
    //      C->A are explode in many cherrypick links because the NT Server manages
    //      Gluon cherrypick links as intervals while client assumes its own plain cherrypick
    //      model.
    // 5) The interval cherrypick subtractive links. same than 4).
    internal class MergeConnectionsRetriever
    {
        internal MergeConnectionsRetriever(SqlDataQuery dataQuery, DataConnection dataConn)
        {
            mDataQuery = dataQuery;
            mDataConn = dataConn;
        }

        internal MergeConnectionsData GetConnections(RepId repId, MergeOptions options)
        {
            // Timing is logged in the finally block, so the elapsed milliseconds are reported even
            // when a query throws.
            int iTime = Environment.TickCount;

            try
            {
                return GetSourceChangesetRevisions(repId, options);
            }
            finally
            {
                mLog.DebugFormat("MergeConnectionsData.GetConnections {0} ms",
                    Environment.TickCount - iTime);
            }
        }

        MergeConnectionsData GetSourceChangesetRevisions(RepId repId, MergeOptions options)
        {
            MergeConnectionsData data = new MergeConnectionsData();

            // Order matters: the lookup tables must be filled from the changesets, and the
            // link-name table loaded, before any ReadLinks call, because translation and link-id
            // lookup read those fields.
            data.Changesets = ReadChangesets(repId);
            FillTranslationTables(data.Changesets, NeedCsIdResolution(options));
            FillLinksIds(repId);
            data.Links = ReadLinks(repId, "merge");

            // A plain merge returns here with only Changesets and Links set; the interval query
            // and both cherrypick lists are skipped.
            if (IsNormalMerge(options))
                return data;

            // Plastic-Gluon actions
            Dictionary<long, LinkRealization> intervals = ReadIntervals(repId);

            // The intervals read just above, keyed by realization object id, are shared by this
            // subtractive branch and the cherrypick branch below; subtractive links are read only
            // when the Subtractive bit is set.
            if (IsMergeOptionEnabled(MergeOptions.Subtractive, options))
            {
                data.CherryPickSubtractiveLinks = ReadLinks(repId, "cherrypicksubtractive");
                AddIntervalLinks(repId, data.CherryPickSubtractiveLinks, intervals, "intervalcherrypicksubtractive");
            }

            // Reached whenever Cherrypick or Subtractive is set, so cherrypick links are read even
            // for a subtractive-only merge.
            data.CherryPickLinks = ReadLinks(repId, "cherrypick");
            AddIntervalLinks(repId, data.CherryPickLinks, intervals, "intervalcherrypick");

            return data;
        }

        List<MergeChangeset> ReadChangesets(RepId repId)
        {
            int fullStartTime = Environment.TickCount;

            List<MergeChangeset> results = new List<MergeChangeset>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // CSET_SELECT returns only rows with scomplete = 'T', so incomplete changesets
                // never enter the lookup tables and links touching them are dropped later.
                CmDataReader dataReader = mDataConn.ExecuteReader(conn, CSET_SELECT);
                // The reader is released in its own finally before the connection's finally runs,
                // so both are returned on any exception.
                try
                {
                    while (dataReader.Read())
                    {
                        results.Add((MergeChangeset)ObjectManager.GetMergeChangesetForConnections(
                            repId, dataReader));
                    }
                }
                finally
                {
                    mDataConn.ReleaseReader(dataReader);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            LogManager.GetLogger("FindMerge").DebugFormat(
                "Time getting hist changesets {0} ms. changesets {1}",
                Environment.TickCount - fullStartTime, results.Count);

            return results;
        }

        void FillTranslationTables(IList changesets, bool bNeedCsIdResolution)
        {
            // Both tables are rebuilt from scratch; Dictionary.Add throws if two changesets share
            // an object id or, when resolution is needed, a changeset id.
            mCsByCsId = new Dictionary<long, MergeChangeset>();
            mCsByObjId = new Dictionary<long, MergeChangeset>();

            foreach (MergeChangeset cs in changesets)
            {
                mCsByObjId.Add(cs.Id, cs);

                // The changeset-id table is only needed by ExplodeInterval to walk ParentId
                // values, which happens only for cherrypick or subtractive merges.
                if (bNeedCsIdResolution)
                    mCsByCsId.Add(cs.CsetId, cs);
            }
        }

        void FillLinksIds(RepId repId)
        {
            // Maps each link type name, such as "merge" or "interval", to its LinkInfo, whose Id
            // selects rows in linkrealization; a duplicate name makes Add throw.
            mLinkByName = new Dictionary<string, LinkInfo>();

            List<LinkInfo> links = mDataQuery.GetLinkList(repId);

            foreach (LinkInfo link in links)
                mLinkByName.Add(link.Name, link);
        }

        bool NeedCsIdResolution(MergeOptions options)
        {
            return !IsNormalMerge(options);
        }

        bool IsNormalMerge(MergeOptions options)
        {
            if (IsMergeOptionEnabled(MergeOptions.Cherrypick, options))
                return false;

            if (IsMergeOptionEnabled(MergeOptions.Subtractive, options))
                return false;

            return true;
        }

        bool IsMergeOptionEnabled(MergeOptions optionToCheck, MergeOptions options)
        {
            // Every bit of optionToCheck must be present: with options = Cherrypick | Subtractive,
            // checking Subtractive gives (options & Subtractive) == Subtractive, which is true.
            return (options & optionToCheck) == optionToCheck;
        }

        IList ReadLinks(RepId repId, string linkName)
        {
            LinkInfo linkInfo;
            mLinkByName.TryGetValue(linkName, out linkInfo);

            CmAssert.CheckNull(linkInfo, "Link {0} not found on DB", linkName);

            // The link type id fills the {0} in LINK_SELECT, giving one query per link type that
            // returns source and destination object ids.
            string sQuery = string.Format(LINK_SELECT, linkInfo.Id);

            int startTime = Environment.TickCount;

            List<MergeLink> links = mDataQuery.GetListForQuery<MergeLink>(repId,
                sQuery, ObjectManager.GetMergeLinkForConnections);

            LogManager.GetLogger("FindMerge").DebugFormat(
                "Time getting links {0} ms. links {1}",
                Environment.TickCount - startTime, links.Count);

            // This removal is needed because it could happen the Revisions
            // not being cset complete and the respective links pointing to them 
            // therefore the ids have to be removed from the merge calculus.
            TranslateLinksToCsetId(links);

            return links;
        }

        /// <summary>
        /// Rewrites each link in place from object ids to changeset ids using mCsByObjId, and
        /// removes links whose source or destination is not a loaded complete changeset; a null or
        /// empty list is left as it is.
        /// </summary>
        void TranslateLinksToCsetId(IList links)
        {
            if (links == null || links.Count == 0)
                return;

            // Iterating from the end keeps the indexes of unvisited items valid after RemoveAt.
            for (int i = links.Count - 1; i >= 0; i--)
            {
                MergeLink link = links[i] as MergeLink;

                MergeChangeset cs;
                if (!mCsByObjId.TryGetValue(link.SrcCsetId, out cs))
                {
                    links.RemoveAt(i);
                    continue;
                }

                // The source is rewritten before the destination is checked; a link whose
                // destination is unknown is removed anyway, so the partial rewrite is never seen.
                link.SrcCsetId = cs.CsetId;

                if (!mCsByObjId.TryGetValue(link.DstCsetId, out cs))
                {
                    links.RemoveAt(i);
                    continue;
                }

                link.DstCsetId = cs.CsetId;
            }
        }

        /// <summary>
        /// Reads every realization of the "interval" link type and indexes it by its own object id,
        /// which is what interval cherrypick links carry as their source id.
        /// </summary>
        Dictionary<long, LinkRealization> ReadIntervals(RepId repId)
        {
            LinkInfo linkInfo;
            mLinkByName.TryGetValue("interval", out linkInfo);

            CmAssert.CheckNull(linkInfo, "Link {0} not found on DB", "interval");

            Dictionary<long, LinkRealization> intervals = new Dictionary<long, LinkRealization>();

            string sQuery = string.Format(INTERVALS_SELECT, linkInfo.Id);

            int startTime = Environment.TickCount;

            List<LinkRealization> links = mDataQuery.GetListForQuery<LinkRealization>(repId,
                sQuery, ObjectManager.GetLinkRealization);

            LogManager.GetLogger("FindMerge").DebugFormat(
                "Time getting links {0} ms. links {1}",
                Environment.TickCount - startTime, links.Count);

            if (links == null || links.Count == 0)
                return intervals;

            foreach (LinkRealization link in links)
                intervals.Add(link.ObjId, link);

            return intervals;
        }

        /// <summary>
        /// Reads the realizations of an interval link type, whose source is an interval object id
        /// and whose destination is a changeset object id, and expands each into plain changeset
        /// links, appending those not already in links. The source ids are not passed through
        /// TranslateLinksToCsetId, since they name intervals, not changesets.
        /// </summary>
        void AddIntervalLinks(
            RepId repId, IList links, Dictionary<long, LinkRealization> intervals, string linkName)
        {
            LinkInfo linkInfo;
            mLinkByName.TryGetValue(linkName, out linkInfo);

            CmAssert.CheckNull(linkInfo, "Link {0} not found on DB", linkName);

            string sQuery = string.Format(LINK_SELECT, linkInfo.Id);

            int startTime = Environment.TickCount;

            List<MergeLink> cpLinks = mDataQuery.GetListForQuery<MergeLink>(repId,
                sQuery, ObjectManager.GetMergeLinkForConnections);

            LogManager.GetLogger("FindMerge").DebugFormat(
                "Time getting links {0} ms. links {1}",
                Environment.TickCount - startTime, links.Count);

            if (cpLinks == null || cpLinks.Count == 0)
                return;

            foreach (MergeLink link in cpLinks)
            {
                MergeChangeset cs;
                // A link whose destination is not a loaded complete changeset, or whose interval
                // is unknown, is skipped.
                if (!mCsByObjId.TryGetValue(link.DstCsetId, out cs))
                    continue;

                LinkRealization interval;
                if (!intervals.TryGetValue(link.SrcCsetId, out interval))
                    continue;

                List<MergeLink> exploded = ExplodeInterval(cs, interval);
                
                if (exploded == null || exploded.Count == 0)
                    continue;

                foreach (MergeLink explodedLink in exploded)
                {
                    // Deduplication compares changeset-id pairs; this works because links already
                    // holds translated ids and exploded links are built with changeset ids.
                    if (!IsContained(explodedLink, links))
                        links.Add(explodedLink);
                }
            }
        }

        /// <summary>
        /// Walks from the interval's end changeset back through ParentId to its start, emitting a
        /// link from each visited changeset to dstCset, with the start itself excluded. Example:
        /// start 10 and end 13, whose parent chain is 12, 11, 10, give links from 13, 12 and 11 to
        /// dstCset. Returns null, discarding the whole interval, if either end is not a loaded
        /// complete changeset or a parent is missing.
        /// </summary>
        List<MergeLink> ExplodeInterval(MergeChangeset dstCset, LinkRealization interval)
        {
            MergeChangeset intervalCsetEnd;
            if (!mCsByObjId.TryGetValue(interval.FIdDestinationObject, out intervalCsetEnd))
                return null;

            MergeChangeset intervalCsetStart;
            if (!mCsByObjId.TryGetValue(interval.FIdSourceObject, out intervalCsetStart))
                return null;

            List<MergeLink> result = new List<MergeLink>();

            MergeChangeset parentCset = intervalCsetEnd;

            // The comparison is by reference, which works because both tables hold the same
            // MergeChangeset instances; if start is never reached, the walk ends only when a
            // parent is missing.
            while (intervalCsetStart != parentCset)
            {
                MergeLink link = new MergeLink();
                link.DstCsetId = dstCset.CsetId;
                link.SrcCsetId = parentCset.CsetId;
                result.Add(link);

                // ParentId is a changeset id, so it is looked up in mCsByCsId, which is filled
                // only when NeedCsIdResolution is true; that holds on every path that reaches
                // here.
                if (!mCsByCsId.TryGetValue(parentCset.ParentId, out parentCset))
                    return null; // inconsistent interval, no correct parent id found
            }

            return result;
        }

        bool IsContained(MergeLink link, IList links)
        {
            foreach (MergeLink l in links)
            {
                if (l.SrcCsetId == link.SrcCsetId &&
                    l.DstCsetId == link.DstCsetId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keyed by changeset id (CsetId) and by object id (Id); both hold the same instances and
        /// are valid only after FillTranslationTables.
        /// </summary>
        Dictionary<long, MergeChangeset> mCsByCsId;
        Dictionary<long, MergeChangeset> mCsByObjId;
        Dictionary<string, LinkInfo> mLinkByName;

        SqlDataQuery mDataQuery;
        DataConnection mDataConn;

        static readonly ILog mLog = LogManager.GetLogger("FindMerge");

        const string CSET_SELECT =
"SELECT " +
"       c.iobjid as id," +
"       c.ichangesetid as csetid," +
"       c.iparentid as parentid," +
"       c.fidbranch as branchid," +
"       o.dtimestamp as csetutc " +
"FROM " +
"   changeset c INNER JOIN object o ON c.iobjid = o.iobjid " +
"WHERE c.scomplete = 'T'";

        const string LINK_SELECT =
"SELECT "+
"   lr.fidsourceobject as fidsourceobject,"+
"   lr.fiddestinationobject as fiddestinationobject "+
"FROM "+
"   linkrealization lr "+
"WHERE " +
"   lr.fidlink = {0}";

        /// <summary>
        /// Unlike LINK_SELECT, this also returns iobjid and fidlink, since intervals are indexed by
        /// their own object id.
        /// </summary>
        const string INTERVALS_SELECT =
@"SELECT 
    lr.iobjid as iobjid, lr.fidlink as fidlink, lr.fidsourceobject as fidsourceobject, lr.fiddestinationobject as fiddestinationobject  
FROM linkrealization lr
WHERE lr.fidlink = {0}";
    }
}

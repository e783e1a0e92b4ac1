/*
 * Gathers a repository's changesets and the merge-related link realizations between them into one
 * MergeConnectionsData, with each link's source and destination given as changeset ids.
 * GetMergeConnections drives everything. It loads the changesets and indexes them by object id,
 * and also by changeset id when the merge is a cherry-pick or subtractive one. It then indexes
 * link rows by name and reads realizations one link name at a time. The indexes live in fields and
 * are rebuilt on each call, so the private helpers only work after GetMergeConnections has set
 * them up in this order. Interval links are expanded into one link per changeset in the interval.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

namespace DatalayerFs.DataQueries
{
    internal class MergeConnectionsRetriever
    {
        internal MergeConnectionsRetriever(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            mRepId = repId;
            mOrgId = orgId;
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Regular merges stop after the plain merge links. Cherry-pick and subtractive options
        /// also need the interval index, and subtractive options fill their own list before the
        /// cherry-pick list is filled.
        /// </summary>
        internal MergeConnectionsData GetMergeConnections(MergeOptions options)
        {
            MergeConnectionsData csetsAndLinks = new MergeConnectionsData();
            List<MergeChangeset> csets = GetAllChangesets();

            // The changeset-id index is only filled for non-regular merges, because only
            // ExplodeInterval uses it, to walk parents.
            BuildChangesetIndex(csets, !IsRegularMerge(options));

            csetsAndLinks.Changesets = csets;

            BuildLinkIndex();

            csetsAndLinks.Links = RetrieveLinkRealizations("merge");

            if (IsRegularMerge(options))
                return csetsAndLinks;

            // Must run before AddIntervalLinks, which resolves each interval realization through
            // mIndexedIntervals.
            BuildIntervalIndex();

            if (MergeOptionsChecker.IsSubstractive(options))
            {
                csetsAndLinks.CherryPickSubtractiveLinks = RetrieveLinkRealizations("cherrypicksubtractive");

                AddIntervalLinks(csetsAndLinks.CherryPickSubtractiveLinks, "intervalcherrypicksubtractive");
            }

            csetsAndLinks.CherryPickLinks = RetrieveLinkRealizations("cherrypick");

            AddIntervalLinks(csetsAndLinks.CherryPickLinks, "intervalcherrypick");

            return csetsAndLinks;
        }

        /// <summary>
        /// Reads realizations of an interval link type, where DstId is a target changeset's object
        /// id and SrcId is the Id of an "interval" realization. Each realization is expanded into
        /// per-changeset links, and each link is appended unless an equal source/destination pair
        /// is already in links. Rows whose changeset or interval is unknown are skipped.
        /// </summary>
        void AddIntervalLinks(
            System.Collections.IList links,
            string linkName)
        {
            // A link name missing from the index makes the dictionary indexer throw
            // KeyNotFoundException; the same holds for the other name lookups here.
            int intervalLinkId = mIndexedLinks[linkName].Id;

            List<LinkRealizationRow> intervalLinkReals =
              LinkRealizationReader.Read(
                  new FindByLinkRealizationType(intervalLinkId),
                  mStorageFiles.GetRepositoryLinkRealizationsFile(mOrgId, mRepId));

            if (intervalLinkReals.Count == 0)
                return;

            foreach (LinkRealizationRow row in intervalLinkReals)
            {
                MergeChangeset dstCset;
                LinkRealizationRow interval;

                if (!mIndexedCsetsByObjId.TryGetValue(row.DstId, out dstCset))
                    continue;

                if (!mIndexedIntervals.TryGetValue(row.SrcId, out interval))
                    continue;

                List<MergeLink> explodedIntervals = ExplodeInterval(dstCset, interval);

                if (explodedIntervals.Count == 0)
                    continue;

                foreach (MergeLink mergeLink in explodedIntervals)
                {
                    // The duplicate check scans the whole list for every new link.
                    if (IsContained(mergeLink, links))
                        continue;

                    links.Add(mergeLink);
                }
            }
        }

        /// <summary>
        /// Walks from the interval's destination changeset back through ParentId, looked up as a
        /// changeset id in mIndexedCsetsByCsId, until it reaches the interval's source, and makes
        /// one link from each visited changeset to dstCset; the source itself gets no link.
        /// Example: source 10 and destination 13 with parents 13→12→11→10 give links from 13, 12
        /// and 11 to dstCset. Equal ends give nothing.
        /// </summary>
        List<MergeLink> ExplodeInterval(
          MergeChangeset dstCset,
          LinkRealizationRow interval)
        {
            List<MergeLink> explodedMergeLinks = new List<MergeLink>();

            MergeChangeset srcIntervalCset;
            if (!mIndexedCsetsByObjId.TryGetValue(interval.SrcId, out srcIntervalCset))
                return explodedMergeLinks;

            MergeChangeset dstIntervalCset;
            if (!mIndexedCsetsByObjId.TryGetValue(interval.DstId, out dstIntervalCset))
                return explodedMergeLinks;

            MergeChangeset currentIntervalCset = dstIntervalCset;
            while (currentIntervalCset != srcIntervalCset)
            {
                MergeLink mergeLink = new MergeLink();

                mergeLink.SrcCsetId = currentIntervalCset.CsetId;
                mergeLink.DstCsetId = dstCset.CsetId;

                // A missing parent throws away the partial result, so a broken chain adds no links
                // at all.
                if (!mIndexedCsetsByCsId.TryGetValue(
                        currentIntervalCset.ParentId,
                        out currentIntervalCset))
                     return new List<MergeLink>();

                explodedMergeLinks.Add(mergeLink);
            }

            return explodedMergeLinks;
        }

        bool IsContained(MergeLink link, System.Collections.IList links)
        {
            foreach(MergeLink l in links)
            {
                if (l.SrcCsetId == link.SrcCsetId && l.DstCsetId == link.DstCsetId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated object id or changeset id, so each must be unique
        /// among the loaded changesets. The changeset-id dictionary is always created but stays
        /// empty for regular merges.
        /// </summary>
        void BuildChangesetIndex(
            List<MergeChangeset> csets,
            bool isCsIdIndexingNeeded)
        {
            mIndexedCsetsByObjId = new Dictionary<long, MergeChangeset>(
                csets.Count);

            mIndexedCsetsByCsId = new Dictionary<long, MergeChangeset>(
                csets.Count);

            foreach (MergeChangeset cset in csets)
            {
                mIndexedCsetsByObjId.Add(cset.Id, cset);

                if (!isCsIdIndexingNeeded)
                    continue;

                mIndexedCsetsByCsId.Add(cset.CsetId, cset);
            }
        }

        /// <summary>
        /// Names are read in one batch from the collected offsets and paired with rows by position.
        /// This relies on ReadNamesList returning one name per offset in the same order, and a
        /// repeated name makes Add throw.
        /// </summary>
        void BuildLinkIndex()
        {
            List<LinkRow> linkRows = LinkReader.ReadAll(
                mStorageFiles.GetRepositoryLinksFile(mOrgId, mRepId));

            List<long> namesOffsets = new List<long>(linkRows.Count);

            foreach (LinkRow row in linkRows)
            {
                namesOffsets.Add(row.NameOffset);
            }

            List<string> linkNames = Serializers.Names.NameReader.ReadNamesList(
                namesOffsets,
                mStorageFiles.GetRepositoryLinkNamesFile(mOrgId, mRepId));

            mIndexedLinks = new Dictionary<string, LinkRow>(linkRows.Count);

            for (int i = 0; i < linkRows.Count; i++)
            {
                mIndexedLinks.Add(linkNames[i], linkRows[i]);
            }
        }

        /// <summary>
        /// Only rows accepted by FindOnlyCompleteChangesets(true) are loaded, so realizations that
        /// point at changesets not loaded here are later dropped by the object-id lookups.
        /// </summary>
        List<MergeChangeset> GetAllChangesets()
        {
            List<ChangesetRow> changesetRows = ChangesetReader.Read(
                new FindOnlyCompleteChangesets(true),
                mStorageFiles.GetRepositoryChangesetsFile(mOrgId, mRepId));

            List<MergeChangeset> csets =
                new List<MergeChangeset>(changesetRows.Count);

            foreach (ChangesetRow changesetRow in changesetRows)
            {
                MergeChangeset mCset = new MergeChangeset();

                mCset.Id = changesetRow.Id;
                mCset.ParentId = changesetRow.ParentId;
                mCset.BranchId = changesetRow.BranchId;
                mCset.CsetId = changesetRow.ChangesetId;
                mCset.UtcTicks = (ulong)changesetRow.TimeStamp;

                csets.Add(mCset);
            }

            return csets;
        }

        /// <summary>
        /// Turns each realization of the named link into a changeset-id pair. Realizations whose
        /// source or destination object id is not among the loaded changesets are left out.
        /// </summary>
        List<MergeLink> RetrieveLinkRealizations(string linkName)
        {
            int linkId = mIndexedLinks[linkName].Id;

            List<LinkRealizationRow> linkRealizations =
              LinkRealizationReader.Read(
                  new FindByLinkRealizationType(linkId),
                  mStorageFiles.GetRepositoryLinkRealizationsFile(mOrgId, mRepId));

            List<MergeLink> links = new List<MergeLink>(linkRealizations.Count);

            foreach (LinkRealizationRow lr in linkRealizations)
            {
                MergeLink mergeLink = BuildEmptyMergeLink();

                // A false return can leave SrcCsetId set, but the link is discarded in that case.
                if (!TrySetLinkCsetIds(mergeLink, lr))
                    continue;

                links.Add(mergeLink);
            }

            return links;
        }

        bool TrySetLinkCsetIds(MergeLink mergeLink, LinkRealizationRow linkReal)
        {
            MergeChangeset srcCset;
            if (!mIndexedCsetsByObjId.TryGetValue(linkReal.SrcId, out srcCset))
                return false;

            mergeLink.SrcCsetId = srcCset.CsetId;

            MergeChangeset dstCset;
            if (!mIndexedCsetsByObjId.TryGetValue(linkReal.DstId, out dstCset))
                return false;

            mergeLink.DstCsetId = dstCset.CsetId;
            return true;
        }

        /// <summary>
        /// Both ids start at -1 as a marker for "unset"; TrySetLinkCsetIds overwrites them.
        /// </summary>
        MergeLink BuildEmptyMergeLink()
        {
            MergeLink empty = new MergeLink();

            empty.SrcCsetId = -1L;
            empty.DstCsetId = -1L;
            return empty;
        }

        /// <summary>
        /// Indexes every realization of the "interval" link by its own Id, which is the value
        /// interval-type realizations refer to through SrcId in AddIntervalLinks.
        /// </summary>
        void BuildIntervalIndex()
        {
            int intervalLinkId = mIndexedLinks["interval"].Id;

            List<LinkRealizationRow> intervalLinkReals =
                LinkRealizationReader.Read(
                    new FindByLinkRealizationType(intervalLinkId),
                    mStorageFiles.GetRepositoryLinkRealizationsFile(mOrgId, mRepId));

            mIndexedIntervals = new Dictionary<int, LinkRealizationRow>(
                intervalLinkReals.Count);

            foreach (LinkRealizationRow interval in intervalLinkReals)
            {
                mIndexedIntervals.Add(interval.Id, interval);
            }
        }

        static bool IsRegularMerge(MergeOptions options)
        {
            return !MergeOptionsChecker.IsSubstractive(options) &&
                  !MergeOptionsChecker.IsCherrypick(options);
        }

        uint mOrgId;
        RepId mRepId;
        StorageFiles mStorageFiles;

        /// <summary>
        /// Link rows by name, filled by BuildLinkIndex.
        /// </summary>
        Dictionary<string, LinkRow> mIndexedLinks;
        /// <summary>
        /// Changesets keyed by object id, the ids that link realizations refer to.
        /// </summary>
        Dictionary<long, MergeChangeset> mIndexedCsetsByObjId;
        /// <summary>
        /// Changesets keyed by changeset id, used to follow ParentId.
        /// </summary>
        Dictionary<long, MergeChangeset> mIndexedCsetsByCsId;
        /// <summary>
        /// Interval realizations by realization Id; built only for non-regular merges.
        /// </summary>
        Dictionary<int, LinkRealizationRow> mIndexedIntervals;
    }
}

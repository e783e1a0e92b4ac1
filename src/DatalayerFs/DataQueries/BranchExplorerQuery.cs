/*
 * Builds the branch explorer snapshot for one repository and a date window from the repository's
 * changeset, branch, label, link and link realization storage files. Changesets are loaded first
 * because every later step depends on them. Branches outside the window are added when a loaded
 * changeset belongs to them, labels are kept only when their changeset was loaded, and merge links
 * are kept only when both ends resolve. Branch and label reads also fill one shared security check
 * structure with each object's ACL id, owner and SEID. The finished branch list goes to the branch
 * name resolver last.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using static Codice.CM.Common.BranchExplorerData;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

using FindByBranchDateInterval = DatalayerFs.FindConditions.FindByBranchDateInterval;
using FindByChangesetDateInterval = DatalayerFs.FindConditions.FindByChangesetDateInterval;
using Branch = Codice.CM.Common.BranchExplorerData.Branch;
using BranchReader = DatalayerFs.Serializers.BranchReader;
using Changeset = Codice.CM.Common.BranchExplorerData.Changeset;
using ChangesetReader = DatalayerFs.Serializers.ChangesetReader;
using LabelReader = DatalayerFs.Serializers.LabelReader;
using LinkReader = DatalayerFs.Serializers.LinkReader;
using LinkRealizationReader = DatalayerFs.Serializers.LinkRealizationReader;
using MergeLink = Codice.CM.Common.BranchExplorerData.MergeLink;

namespace DatalayerFs.DataQueries
{
    internal static class BranchExplorerQuery
    {
        /// <summary>
        /// Order matters: branches, labels and merge links all take the changeset list built just
        /// before them, so the changeset query must run first.
        /// </summary>
        internal static ServerBranchExplorerData GetBranchExplorerData(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            ServerBranchExplorerData result = new ServerBranchExplorerData();
            // Created before the branch and label reads because both add per-object entries to
            // this single instance.
            result.SecurityCheckDatas = new ServerBranchExplorerData.SecurityCheckData();
            result.Changesets = GetBranchExplorerChangesets(
                orgId, repId, start, end, storageFiles, seidCache);
            result.Branches = GetBranchExplorerBranches(
                orgId, repId, start, end, result.Changesets,
                result.SecurityCheckDatas, storageFiles, seidCache);
            result.Labels = GetBranchExplorerLabels(
                orgId, repId, start, end, result.Changesets,
                result.SecurityCheckDatas, storageFiles, seidCache);

            result.MergeLinks = GetBranchExplorerMergeLinks(
                orgId, repId, start, end, result.Changesets, storageFiles);

            // Runs only after the branch list is final, so it also covers branches pulled in just
            // because a loaded changeset belongs to them.
            Codice.CM.Data.BranchNameResolver.ResolveBranchNames(
                repId, result.Branches, branchNameProvider);

            return result;
        }

        /// <summary>
        /// Reads the changeset rows matched by the date interval condition and turns each one into
        /// a branch explorer changeset with owner SEID, replication source and GUID.
        /// </summary>
        static List<Changeset> GetBranchExplorerChangesets(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<ChangesetRow> rows = ChangesetReader.Read(
                new FindByChangesetDateInterval(start, end),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<int> ids = new List<int>(rows.Count);
            foreach (ChangesetRow row in rows)
                ids.Add(row.Id);

            // Looked up in one batch for all ids, and the loop pairs entries by position, so this
            // list must match the rows in order and length; an entry may be null and is handled
            // when it is applied.
            List<ReplicationSourceInfo> replicationSources =
                ReplicationSourceQuery.GetReplicationSourcesForObjects(
                    orgId, repId, ids, storageFiles);

            var result = new List<Changeset>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                ChangesetRow row = rows[i];

                var cset = new Changeset();
                cset.ObjectId = row.Id;
                cset.CsetId = row.ChangesetId;
                cset.ParentCsetId = row.ParentId;
                cset.BrId = row.BranchId;
                // The stored value is used as a tick count, so a row value of 0 gives
                // DateTime.MinValue.
                cset.TimeStamp = new DateTime(row.TimeStamp);
                SEID sid = seidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
                // An owner with no cached SEID yields an empty string rather than null.
                cset.SeidData = sid != null ? sid.Data : string.Empty;

                SetChangesetReplicationSource(cset, replicationSources[i]);

                // Stored as the GuidHigh and GuidLow pair; merge links later copy this pair to
                // point at their source and destination changesets.
                GUIDStorer.GuidToLongs(
                    ChangesetRow.GetGuid(ref row), out cset.GuidHigh, out cset.GuidLow);

                result.Add(cset);
            }

            return result;
        }

        /// <summary>
        /// Builds branches for the window plus any branch a loaded changeset belongs to, and
        /// registers each branch's ACL id, owner and owner SEID in the shared security data under
        /// its branch id.
        /// </summary>
        static List<Branch> GetBranchExplorerBranches(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> changesets,
            ServerBranchExplorerData.SecurityCheckData securityCheckData,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<BranchRow> branchRows = GetBranchesInInterval(
                    orgId, repId, start, end, changesets, storageFiles);

            // Names come back in row order, which is why names[i] is paired with branchRows[i]
            // below.
            List<string> names = BranchQuery.GetBranchNames(
                    branchRows, storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            var result = new List<Branch>(branchRows.Count);

            for (int i = 0; i < branchRows.Count; i++)
            {
                BranchRow branchRow = branchRows[i];

                var branch = new Branch();
                branch.BrId = branchRow.Id;
                branch.HeadCset = branchRow.ChangesetId;
                branch.ParentBrId = branchRow.ParentId;
                branch.FullName = names[i];
                branch.TimeStamp = new DateTime(branchRow.Timestamp);
                GUIDStorer.GuidToLongs(
                    BranchRow.GetGuid(ref branchRow), out branch.GuidHigh, out branch.GuidLow);

                var objSecCheckData = new ServerBranchExplorerData.ObjectSecurityCheckData();
                objSecCheckData.AclId = branchRow.AclId;
                objSecCheckData.OwnerId = branchRow.OwnerId;
                // Unlike the changeset path, the cache result is stored as returned, with no
                // empty-value substitute.
                objSecCheckData.Seid = seidCache.GetRepositorySeid(
                    orgId, repId, branchRow.OwnerId);
                securityCheckData.AddObjectSecurityCheckData(branch.BrId, objSecCheckData);

                result.Add(branch);
            }

            return result;
        }

        /// <summary>
        /// Builds labels matched by the date interval and keeps only those attached to a changeset
        /// loaded for the same window, taking the branch id from that changeset.
        /// </summary>
        static List<Label> GetBranchExplorerLabels(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> changesets,
            ServerBranchExplorerData.SecurityCheckData securityCheckData,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelDateInterval(start, end),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            List<string> names = GetLabelNames(orgId, repId, labels, storageFiles);

            // Keyed by changeset number because labelRow.ChangesetId is matched against each
            // changeset's CsetId, not its ObjectId.
            Dictionary<long, Changeset> csetsById =
                GetChangesetsIndexedByNumber(changesets);

            var result = new List<Label>(labels.Count);

            for (int i = 0; i < labels.Count; i++)
            {
                LabelRow labelRow = labels[i];

                Changeset parentCs;
                // Example: a label on changeset 40 is dropped when changeset 40 was not loaded,
                // since its branch id cannot be found. names stays indexed by i, so skipping a
                // label does not shift the name pairing.
                if (!csetsById.TryGetValue(labelRow.ChangesetId, out parentCs))
                    continue;

                var label = new Label();
                label.CsetId = labelRow.ChangesetId;
                label.LabelId = labelRow.Id;
                label.Name = names[i];
                label.BrId = parentCs.BrId;
                GUIDStorer.GuidToLongs(
                    LabelRow.GetGuid(ref labelRow), out label.GuidHigh, out label.GuidLow);

                var objSecCheckData = new ServerBranchExplorerData.ObjectSecurityCheckData();
                objSecCheckData.AclId = labelRow.AclId;
                objSecCheckData.OwnerId = labelRow.OwnerId;
                objSecCheckData.Seid = seidCache.GetRepositorySeid(
                    orgId, repId, labelRow.OwnerId);
                securityCheckData.AddObjectSecurityCheckData(label.LabelId, objSecCheckData);

                result.Add(label);
            }

            return result;
        }

        /// <summary>
        /// Turns link realizations matched by the date interval into merge links between loaded
        /// changesets; any realization whose ends cannot be resolved is left out.
        /// </summary>
        static List<MergeLink> GetBranchExplorerMergeLinks(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> csets,
            StorageFiles storageFiles)
        {
            // Every link is read, not just those in the window, because each realization needs its
            // link's name; the indexer below throws if a realization refers to a link id missing
            // from this map.
            Dictionary<int, string> linkNamesById = GetLinkNames(orgId, repId, storageFiles);

            List<LinkRealizationRow> linkReals = LinkRealizationReader.Read(
                new FindByLinkRealizationDateInterval(start, end),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            // Realization source and destination ids are looked up against ObjectId here, unlike
            // labels, which use the changeset number.
            Dictionary<long, Changeset> mapByObjectId =
                GetChangesetsIndexedByObjectId(csets);

            // Built before the loop so an interval cherry pick can find its source interval
            // regardless of where that realization sits in the list.
            Dictionary<int, Guid> intervalLinks =
                GetIntervalLinks(linkReals, linkNamesById);

            var mergeLinks = new List<MergeLink>(linkReals.Count);

            for (int i = 0; i < linkReals.Count; i++)
            {
                LinkRealizationRow linkReal = linkReals[i];

                string linkName = linkNamesById[linkReal.LinkId];

                MergeLink mergeLink = BuildMergeLink(
                    ref linkReal, linkName, mapByObjectId, intervalLinks);

                if (mergeLink != null)
                    mergeLinks.Add(mergeLink);
            }

            return mergeLinks;
        }

        /// <summary>
        /// Returns branches matched by the date interval, then appends branches that loaded
        /// changesets belong to but the interval missed.
        /// </summary>
        static List<BranchRow> GetBranchesInInterval(
            uint orgId,
            RepId repId,
            DateTime start,
            DateTime end,
            List<Changeset> changesets,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile branchesFile = storageFiles.GetRepositoryBranchesFile(orgId, repId);

            // Results between dates
            List<BranchRow> result = BranchReader.Read(
                new FindByBranchDateInterval(start, end), branchesFile);

            var resultIds = new List<int>(result.Count);
            foreach (BranchRow resultRow in result)
                resultIds.Add(resultRow.Id);

            // Results that are not between dates get fetched individually so we can
            // build the branch explorer
            var notFoundIds = new List<long>();
            foreach (Changeset cset in changesets)
            {
                // Linear search over the ids; the changeset's branch id is cast to int to match
                // the row id type. Example: window branches 3 and 5 with changesets on branches 3
                // and 7 lead to fetching branch 7 only.
                if (resultIds.Contains((int)cset.BrId))
                    continue;

                notFoundIds.Add(cset.BrId);
            }

            // Skips a second read of the branches file when the interval already covered the
            // branch of every loaded changeset.
            if (notFoundIds.Count == 0)
                return result;

            List<BranchRow> notFoundResults = BranchReader.Read(
                new FindByBranchIds(notFoundIds), branchesFile);

            result.AddRange(notFoundResults);

            return result;
        }

        /// <summary>
        /// Reads label names by each row's name offset; the returned list is in label order, as the
        /// caller's names[i] pairing needs.
        /// </summary>
        static List<string> GetLabelNames(
            uint orgId,
            RepId repId,
            List<LabelRow> labels,
            StorageFiles storageFiles)
        {
            var nameOffsets = new List<long>(labels.Count);
            foreach (LabelRow label in labels)
                nameOffsets.Add(label.NameOffset);

            return Serializers.Names.NameReader.ReadNamesList(
                nameOffsets, storageFiles.GetRepositoryLabelNamesFile(orgId, repId));
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated changeset number, so numbers must be unique among
        /// the loaded changesets; the object id index below has the same rule.
        /// </summary>
        static Dictionary<long, Changeset> GetChangesetsIndexedByNumber(List<Changeset> changesets)
        {
            var result = new Dictionary<long, Changeset>(changesets.Count);

            foreach (Changeset cs in changesets)
                result.Add(cs.CsetId, cs);

            return result;
        }

        static Dictionary<long, Changeset> GetChangesetsIndexedByObjectId(List<Changeset> changesets)
        {
            var result = new Dictionary<long, Changeset>(changesets.Count);

            foreach (Changeset cs in changesets)
                result.Add(cs.ObjectId, cs);

            return result;
        }

        /// <summary>
        /// Maps every link id to its name; names are read by offset and paired by position with the
        /// link rows.
        /// </summary>
        static Dictionary<int, string> GetLinkNames(uint orgId, Codice.CM.Common.RepId repId, StorageFiles storageFiles)
        {
            List<LinkRow> links = LinkReader.ReadAll(storageFiles.GetRepositoryLinksFile(orgId, repId));

            var nameOffsets = new List<long>(links.Count);
            foreach (LinkRow link in links)
                nameOffsets.Add(link.NameOffset);

            List<string> names = Serializers.Names.NameReader.ReadNamesList(
                nameOffsets, storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            var result = new Dictionary<int, string>(links.Count);
            for (int i = 0; i < links.Count; i++)
                result.Add(links[i].Id, names[i]);

            return result;
        }

        /// <summary>
        /// Collects realizations of the link named "interval", keyed by realization id with that
        /// realization's GUID as value; these serve as sources for interval cherry pick
        /// realizations.
        /// </summary>
        static Dictionary<int, Guid> GetIntervalLinks(
            List<LinkRealizationRow> linkReals,
            Dictionary<int, string> linkNames)
        {
            var result = new Dictionary<int, Guid>();

            for (int i = 0; i < linkReals.Count; i++)
            {
                LinkRealizationRow linkReal = linkReals[i];
                Guid linkRealGuid = LinkRealizationRow.GetGuid(ref linkReal);

                if (linkNames[linkReal.LinkId] != "interval")
                    continue;

                result.Add(linkReal.Id, linkRealGuid);
            }

            return result;
        }

        /// <summary>
        /// Fills the name and the realization's own GUID first, then the source, then the
        /// destination; a null result means one end could not be resolved and the caller drops the
        /// link.
        /// </summary>
        static MergeLink BuildMergeLink(
            ref LinkRealizationRow linkReal,
            string linkName,
            Dictionary<long, Changeset> csets,
            Dictionary<int, Guid> intervalLinks)
        {
            var result = new MergeLink();
            result.Name = linkName;

            GUIDStorer.GuidToLongs(
                LinkRealizationRow.GetGuid(ref linkReal),
                out result.GuidHigh, out result.GuidLow);

            if (!TrySetMergeLinkSource(
                result, ref linkReal, linkName, csets, intervalLinks))
                return null;

            if (!TrySetMergeLinkDestination(
                result, ref linkReal, csets))
                return null;

            return result;
        }

        static bool IsIntervalDestinationLink(string linkName)
        {
            return
                linkName == "intervalcherrypick" ||
                linkName == "intervalcherrypicksubtractive";
        }

        /// <summary>
        /// Interval cherry pick names take their source from an interval realization in the same
        /// window; every other link name takes it from a loaded changeset.
        /// </summary>
        static bool TrySetMergeLinkSource(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            string linkName,
            Dictionary<long, Changeset> csets,
            Dictionary<int, Guid> intervalLinks)
        {
            if (IsIntervalDestinationLink(linkName))
                return TrySetMergeLinkSourceFromInterval(
                    mergeLink, ref linkReal, intervalLinks);

            return TrySetMergeLinkSourceFromCset(mergeLink, ref linkReal, csets);
        }

        static bool TrySetMergeLinkSourceFromInterval(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            Dictionary<int, Guid> intervalLinks)
        {
            Guid sourceGuid;

            // Example: an intervalcherrypick realization with SrcId 12 resolves only if
            // realization 12 is an interval link in the window, and its source then becomes
            // realization 12's GUID rather than a changeset's.
            if (!intervalLinks.TryGetValue(linkReal.SrcId, out sourceGuid))
                return false;
            
            GUIDStorer.GuidToLongs(sourceGuid,
                out mergeLink.SourceGuidHigh, out mergeLink.SourceGuidLow);

            return true;
        }

        static bool TrySetMergeLinkSourceFromCset(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            Dictionary<long, Changeset> csets)
        {
            Changeset cset;

            // SrcId is treated as a changeset object id; a source outside the loaded changesets
            // makes the link fail.
            if (!csets.TryGetValue(linkReal.SrcId, out cset))
                return false;

            mergeLink.SourceGuidHigh = cset.GuidHigh;
            mergeLink.SourceGuidLow = cset.GuidLow;

            return true;
        }

        static bool TrySetMergeLinkDestination(
            MergeLink mergeLink,
            ref LinkRealizationRow linkReal,
            Dictionary<long, Changeset> csets)
        {
            Changeset cset;

            // The destination is looked up as a loaded changeset whatever the link name.
            if (!csets.TryGetValue(linkReal.DstId, out cset))
                return false;

            mergeLink.DestinationGuidHigh = cset.GuidHigh;
            mergeLink.DestinationGuidLow = cset.GuidLow;

            return true;
        }

        /// <summary>
        /// A null source is written as empty name and server so neither field is left null on the
        /// changeset.
        /// </summary>
        static void SetChangesetReplicationSource(
            Changeset changeset,
            ReplicationSourceInfo replicationSource)
        {
            if (replicationSource == null)
            {
                 changeset.ReplicationSourceRepName = string.Empty;
                 changeset.ReplicationSourceRepServer = string.Empty;
                 return;
            }

            changeset.ReplicationSourceRepName = replicationSource.RepositoryName;
            changeset.ReplicationSourceRepServer = replicationSource.Server;
        }
    }
}

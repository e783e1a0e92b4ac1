/*
 * Answers link and link-realization queries for one repository of one organization by reading rows
 * from the repository's links, link names and link realizations storage files and turning them
 * into info objects. A query usually builds an IFindCondition, either from a GenericCondition
 * through a per-predicate builder delegate or from a fixed Find* condition. It then reads matching
 * rows with LinkReader or LinkRealizationReader and resolves names by offset, owners through
 * SeidCache and comments through CommentReader. For merge links it swaps plain object ids for full
 * changeset info. Rows whose referenced link, object or changeset cannot be resolved are dropped,
 * so result lists can be shorter than the rows read. The class has no fields; the caches and
 * StorageFiles passed in hold all shared state.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

using Codice.CM.Data.Replication;

using static Codice.CM.Data.BranchNameResolver;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Caches;


namespace DatalayerFs.DataQueries
{
    internal static class LinkQuery
    {
        /// <summary>
        /// Returns merge link realizations matching a generic condition, each with its source,
        /// destination and, for interval merges, base replaced by changeset info. When
        /// branchNameProvider is null, branch names are not set on those changesets.
        /// </summary>
        internal static List<MergeLinkRealizationInfo> FindMergeLinkRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // The delegate captures orgId, repId and storageFiles so that each Predicate can be
            // translated into a row condition specific to merges in this repository.
            IFindCondition<LinkRealizationRow> linkRealizationCondition = GenericConditionBuilder<LinkRealizationRow>.BuildFindCondition(
                genericCondition,
                delegate(Predicate predicate)
                {
                    return MergeFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, storageFiles);
                });

            // The merge restriction is applied after the user condition is built, so it narrows
            // whatever that condition selects rather than being replaced by it.
            linkRealizationCondition = MergeFindConditionBuilder.AddMergeLinksCondition(
                orgId, repId, linkRealizationCondition, storageFiles);

            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                linkRealizationCondition, storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return BuildMergeLinkRealizationInfoList(
                orgId, repId, linkRealizations, branchNameProvider, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns link realizations matching a generic condition, with source and destination
        /// objects enriched with comment, owner and timestamp. Entries whose source or destination
        /// object is not found by LinkedObjectsInfo are removed, and realizations whose link id is
        /// not in the links file are skipped.
        /// </summary>
        internal static List<LinkRealizationInfo> FindLinkRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            IFindCondition<LinkRealizationRow> linkRealizationCondition = GenericConditionBuilder<LinkRealizationRow>.BuildFindCondition(
                genericCondition,
                delegate (Predicate predicate)
                {
                    return LinkRealizationFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, storageFiles);
                });

            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                linkRealizationCondition, storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            List<LinkRealizationInfo> result = BuildLinkRealizationInfoList<LinkRealizationInfo>(
                orgId, repId, linkRealizations, storageFiles, seidCache, blobIndexCache);

            // This must run after the list is built, because it reads the source and destination
            // ids that BuildLinkRealizationInfo set, and it may shrink the list in place.
            FillLinkObjectsInfo(
                orgId, repId, result, storageFiles, seidCache, blobIndexCache);

            return result;
        }

        /// <summary>
        /// Loads merge link realizations by id. Passing null as the branch name provider means the
        /// changesets filled in carry no branch names.
        /// </summary>
        internal static List<MergeLinkRealizationInfo> GetMergeLinkRealizations(
            uint orgId,
            RepId repId,
            List<int> linkRealIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                new FindByLinkRealizationIds(linkRealIds),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return BuildMergeLinkRealizationInfoList(
                orgId, repId, linkRealizations, null, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Scans the links file for the row whose name matches linkName; when nothing matches,
        /// callers detect it with LinkRow.IsEmpty. A reader on the names file is held for the whole
        /// scan, because FindByLinkName reads names through it while rows are compared.
        /// </summary>
        internal static LinkRow FindLinkByName(uint orgId, RepId repId, string linkName,
            StorageFiles storageFiles)
        {
            LockedStorageFile namesFile = storageFiles.GetRepositoryLinkNamesFile(orgId, repId);

            long namesFileSize;
            PlasticBinaryReader namesReader = namesFile.AcquireBinaryReader(out namesFileSize);

            try
            {
                return LinkReader.ReadFirst(new FindByLinkName(linkName, namesReader),
                    storageFiles.GetRepositoryLinksFile(orgId, repId));
            }
            finally
            {
                // Releasing in finally returns the reader to the names file even when ReadFirst
                // throws.
                namesFile.ReleaseReader(namesReader);
            }
        }

        /// <summary>
        /// Returns the realization of the named link from srcId to dstId. It returns null when no
        /// link has that name, and it also returns null when no realization matches, because
        /// BuildLinkRealizationInfo returns null for an empty row.
        /// </summary>
        internal static LinkRealizationInfo FindLinkRealization(
            uint orgId,
            RepId repId,
            int srcId,
            int dstId,
            string linkName,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            LinkRow link = FindLinkByName(orgId, repId, linkName, storageFiles);

            if (LinkRow.IsEmpty(ref link))
                return null;

            LinkRealizationRow linkRealization = LinkRealizationReader.ReadFirst(
                new FindByLinkRealizationSrcAndDst(srcId, dstId, link.Id),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return BuildLinkRealizationInfo<LinkRealizationInfo>(
                orgId, repId, ref linkRealization, linkName, seidCache);
        }

        /// <summary>
        /// Loads one realization by id, then resolves its link row to get the name. It returns null
        /// when that link row is empty, and BuildLinkRealizationInfo returns null for an empty
        /// realization row.
        /// </summary>
        internal static LinkRealizationInfo FindLinkRealizationById(
            uint orgId,
            RepId repId,
            int objId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            LinkRealizationRow linkRealization = LinkRealizationReader.ReadFirst(
                new FindByLinkRealizationId(objId),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            LinkRow linkRow = LinkReader.ReadFirst(
                new FindByLinkId(linkRealization.LinkId),
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            if (LinkRow.IsEmpty(ref linkRow))
                return null;

            string linkName = ReadLinkName(orgId, repId, ref linkRow, storageFiles);

            return BuildLinkRealizationInfo<LinkRealizationInfo>(
                orgId, repId, ref linkRealization, linkName, seidCache);
        }

        /// <summary>
        /// Returns every realization of the named link from srcId to dstId. It returns null, not an
        /// empty list, when the link name is unknown, and an empty list when the link exists but
        /// nothing matches.
        /// </summary>
        internal static List<LinkRealizationInfo> FindLinkRealizationsFromXToY(
            uint orgId,
            RepId repId,
            int srcId,
            int dstId,
            string linkName,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            LinkRow link = FindLinkByName(orgId, repId, linkName, storageFiles);

            if (LinkRow.IsEmpty(ref link))
                return null;

            // Every matching row belongs to link.Id, so the single linkName passed on is correct
            // for all of them.
            IFindCondition<LinkRealizationRow> linkRealCondition =
                new FindByLinkRealizationSrcAndDst(srcId, dstId, link.Id);

            return FindLinkRealizationsByCondition(
                orgId, repId, linkName, linkRealCondition, storageFiles, seidCache);
        }

        /// <summary>
        /// Same as FindLinkRealizationsFromXToY, but matches any source pointing at dstId; it also
        /// returns null for an unknown link name.
        /// </summary>
        internal static List<LinkRealizationInfo> FindLinkRealizationsToObj(
            uint orgId,
            RepId repId,
            int dstId,
            string linkName,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            LinkRow link = FindLinkByName(orgId, repId, linkName, storageFiles);

            if (LinkRow.IsEmpty(ref link))
                return null;

            IFindCondition<LinkRealizationRow> linkRealCondition =
                new FindByLinkRealizationDst(dstId, link.Id);

            return FindLinkRealizationsByCondition(
                orgId, repId, linkName, linkRealCondition, storageFiles, seidCache);
        }

        /// <summary>
        /// Returns null when no link has this name, because BuildSingleLinkInfo checks for the
        /// empty row before reading anything else.
        /// </summary>
        internal static LinkInfo FindLinkInfoByName(
            uint orgId,
            RepId repId,
            string linkName,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            LinkRow link = FindLinkByName(orgId, repId, linkName, storageFiles);

            return BuildSingleLinkInfo(orgId, repId, ref link, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns null when the id is not found, for the same reason as the lookup by name.
        /// </summary>
        internal static LinkInfo FindLinkInfoById(
            uint orgId,
            RepId repId,
            int linkId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            LinkRow link = LinkReader.ReadFirst(
                new FindByLinkId(linkId),
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            return BuildSingleLinkInfo(orgId, repId, ref link, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Cancellation is checked once, after the rows are read and before names and comments are
        /// loaded. A canceled call returns an empty list instead of partial results.
        /// </summary>
        internal static List<LinkInfo> GetLinksById(
            uint orgId,
            RepId repId,
            List<int> linkIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<LinkRow> links = LinkReader.Read(new FindByLinkIds(linkIds),
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
                return new List<LinkInfo>();

            // The result is sorted by link name, not by the order of linkIds.
            return BuildLinksList(orgId, repId, links, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Loads every link row of the repository and returns them sorted by name.
        /// </summary>
        internal static List<LinkInfo> GetAllLinks(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<LinkRow> links = LinkReader.ReadAll(
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            return BuildLinksList(orgId, repId, links, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns links matching a generic condition, sorted by name.
        /// </summary>
        internal static List<LinkInfo> FindLinks(uint orgId, RepId repId, GenericCondition genericCondition,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            // One CommentFinder is created per call and captured by the delegate, so every
            // predicate translated in this query shares it.
            CommentFinder commentFinder = new CommentFinder(orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<LinkRow> linkCondition = GenericConditionBuilder<LinkRow>.BuildFindCondition(
                genericCondition,
                delegate(Predicate predicate)
                {
                    return LinkFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, commentFinder, storageFiles);
                });

            List<LinkRow> links = LinkReader.Read(
                linkCondition, storageFiles.GetRepositoryLinksFile(orgId, repId));

            return BuildLinksList(orgId, repId, links, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Delegates directly to MergeLinkQuery; nothing is filtered or transformed here.
        /// </summary>
        internal static MergeLink[] GetMergeLinksAffectingBranch(
            uint orgId, RepId repId, int branchId, StorageFiles storageFiles)
        {
            return MergeLinkQuery.CalculateMergeLinksInBranch(orgId, repId, branchId, storageFiles);
        }

        internal static MergeLink[] GetMergeLinksFromDate(
            uint orgId, RepId repId, DateTime from, StorageFiles storageFiles)
        {
            return MergeLinkQuery.CalculateMergeLinksNewerThan(orgId, repId, from, storageFiles);
        }

        /// <summary>
        /// Collects the ids of realizations to delete along with the changeset object csetObjId.
        /// These are every realization that has it as source or destination, plus the realizations
        /// referenced as sources by its interval cherry-pick links. Example: realization 50 is an
        /// interval link whose SrcId is realization 40. If 50 is the only realization with SrcId
        /// 40, then 40 is added; if realization 60 also has SrcId 40, then 40 is kept.
        /// </summary>
        internal static List<int> GetDeletableLinkRealizationIds(
            uint orgId, RepId repId, int csetObjId, StorageFiles storageFiles)
        {
            List<LinkRealizationRow> lrs = LinkRealizationReader.Read(
                new FindByLinkRealizationSrcOrDst(csetObjId),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            List<LinkRealizationRow> intervalSourceLinkRealizations = GetIntervalLinkSources(
                orgId, repId, lrs, storageFiles);

            List<int> result = new List<int>();
            foreach (LinkRealizationRow lr in lrs)
                result.Add(lr.Id);

            foreach (LinkRealizationRow lrIntervalSource in intervalSourceLinkRealizations)
            {
                // A shared interval source is left in place because another realization still
                // points at it. An id already collected is skipped so it is not listed twice.
                if (IsReusedInterval(orgId, repId, lrIntervalSource.Id, storageFiles) ||
                    result.Contains(lrIntervalSource.Id))
                    continue;

                result.Add(lrIntervalSource.Id);
            }

            return result;
        }

        /// <summary>
        /// Returns the distinct link ids used by the realizations that match the condition. Several
        /// realizations of the same link yield one entry.
        /// </summary>
        internal static HashSet<int> FindLinkIdsFromLinkRealizationCondition(
            uint orgId, RepId repId, IFindCondition<LinkRealizationRow> condition,
            StorageFiles storageFiles)
        {
            List<LinkRealizationRow> lrs = LinkRealizationReader.Read(condition,
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            HashSet<int> result = new HashSet<int>();
            foreach (LinkRealizationRow lr in lrs)
                result.Add(lr.LinkId);

            return result;
        }

        /// <summary>
        /// Looks up the two interval cherry-pick link types by name. For each given realization of
        /// those types, its SrcId is treated as a realization id and that realization is read.
        /// </summary>
        static List<LinkRealizationRow> GetIntervalLinkSources(
            uint orgId, RepId repId,
            List<LinkRealizationRow> linkReals, StorageFiles storageFiles)
        {
            int intervalLinkId = FindLinkByName(
                orgId, repId, "intervalcherrypick", storageFiles).Id;

            int intervalSubtractiveLinkId = FindLinkByName(
                orgId, repId, "intervalcherrypicksubtractive", storageFiles).Id;

            HashSet<int> intervalSources = new HashSet<int>();
            foreach (LinkRealizationRow lr in linkReals)
            {
                // Only the source end is collected, because for these link types the source refers
                // to another realization rather than to a changeset.
                if (lr.LinkId == intervalLinkId ||
                    lr.LinkId == intervalSubtractiveLinkId)
                    intervalSources.Add(lr.SrcId);
            }

            return LinkRealizationReader.Read(
                new FindByLinkRealizationIds(intervalSources),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Counts the realizations whose SrcId equals the given id. More than one means the
        /// interval is referenced by several realizations.
        /// </summary>
        static bool IsReusedInterval(
            uint orgId, RepId repId, int linkId, StorageFiles storageFiles)
        {
            List<LinkRealizationRow> lrs = LinkRealizationReader.Read(
                new FindByLinkRealizationSrcId(linkId),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return lrs.Count > 1;
        }

        /// <summary>
        /// Gathers the distinct ids from both ends of every link, loads their details in one bulk
        /// call, and copies comment, owner id, owner and timestamp onto each end.
        /// </summary>
        static void FillLinkObjectsInfo(uint orgId, RepId repId,
            List<LinkRealizationInfo> links, StorageFiles storageFiles, SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            HashSet<int> objIds = new HashSet<int>();
            foreach (LinkRealizationInfo link in links)
            {
                objIds.Add((int)link.SourceObject.Id);
                objIds.Add((int)link.DestinationObject.Id);
            }

            LinkedObjectsInfo objectsInfo = LinkedObjectsInfo.BuildForLinkRealizations(
                orgId, repId, objIds, storageFiles, seidCache, blobIndexCache);

            // The loop walks backwards so that RemoveAt does not shift entries that are still to
            // be visited.
            for (int i = links.Count - 1; i >= 0; i--)
            {
                LinkRealizationInfo link = links[i];

                int srcId = (int)link.SourceObject.Id;
                int dstId = (int)link.DestinationObject.Id;
                // A realization is dropped when either end is missing from the loaded objects, so
                // no entry is left half filled.
                if (!objectsInfo.Contains(srcId) || !objectsInfo.Contains(dstId))
                {
                    links.RemoveAt(i);
                    continue;
                }

                link.SourceObject.Comment = objectsInfo.GetComment(srcId);
                link.SourceObject.FIdOwner = objectsInfo.GetOwnerId(srcId);
                link.SourceObject.Owner = objectsInfo.GetOwner(srcId);
                link.SourceObject.UtcTimeStamp = objectsInfo.GetTimestamp(srcId);

                link.DestinationObject.Comment = objectsInfo.GetComment(dstId);
                link.DestinationObject.FIdOwner = objectsInfo.GetOwnerId(dstId);
                link.DestinationObject.Owner = objectsInfo.GetOwner(dstId);
                link.DestinationObject.UtcTimeStamp = objectsInfo.GetTimestamp(dstId);
            }
        }

        /// <summary>
        /// Builds merge realization infos in three dependent steps. Interval handling must come
        /// first, because it sets BaseObject and rewrites SourceObject.Id. The changeset lookup
        /// that follows then collects those rewritten ids.
        /// </summary>
        static List<MergeLinkRealizationInfo> BuildMergeLinkRealizationInfoList(
            uint orgId,
            RepId repId,
            List<LinkRealizationRow> linkRealizations,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<MergeLinkRealizationInfo> links = BuildLinkRealizationInfoList<
                MergeLinkRealizationInfo>(orgId, repId, linkRealizations,
                    storageFiles, seidCache, blobIndexCache);

            FillBaseAndSourceForIntervalMerges(orgId, repId, links, storageFiles);

            FillLinkedChangesetForMerges(
                orgId, repId, links, branchNameProvider, storageFiles, seidCache, blobIndexCache);

            return links;
        }

        /// <summary>
        /// For interval merges the source id is a realization id: that realization's SrcId becomes
        /// the base and its DstId becomes the new source. Example: SourceObject.Id 40 refers to a
        /// realization with SrcId 7 and DstId 9, giving BaseObject 7 and SourceObject.Id 9.
        /// </summary>
        static void FillBaseAndSourceForIntervalMerges(uint orgId, RepId repId,
            List<MergeLinkRealizationInfo> mergeLinks, StorageFiles storageFiles)
        {
            HashSet<int> intervalMerges = new HashSet<int>();
            foreach (MergeLinkRealizationInfo mergeLink in mergeLinks)
            {
                if (IntervalMergeTypeChecker.IsIntervalMergeType(mergeLink))
                    intervalMerges.Add((int)mergeLink.SourceObject.Id);
            }

            // Returning early when no interval merges are present avoids reading the realizations
            // file again.
            if (intervalMerges.Count == 0)
                return;

            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                new FindByLinkRealizationIds(intervalMerges),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            // it is expensive to search in an object we have to create a hash for fast search
            Dictionary<long, LinkRealizationRow> indexedLinks = new Dictionary<long, LinkRealizationRow>(linkRealizations.Count);
            foreach (LinkRealizationRow linkRealization in linkRealizations)
            {
                // Assigning through the indexer means a repeated id overwrites the earlier entry
                // instead of throwing.
                indexedLinks[linkRealization.Id] = linkRealization;
            }

            for (int i = mergeLinks.Count - 1; i >= 0; i--)
            {
                MergeLinkRealizationInfo mergeLink = mergeLinks[i];
                LinkRealizationRow linkRealization;

                // When the referenced realization was not read, an interval merge is removed
                // because it has no base. Any other entry is left as it is.
                if (!indexedLinks.TryGetValue(mergeLink.SourceObject.Id, out linkRealization))
                {
                    if (intervalMerges.Contains((int)mergeLink.SourceObject.Id))
                        mergeLinks.RemoveAt(i);

                    continue;
                }

                mergeLink.BaseObject = new RepObjectInfo(linkRealization.SrcId);
                mergeLink.BaseObject.RepId = repId;
                mergeLink.BaseObject.Comment = string.Empty;

                mergeLink.SourceObject.Id = linkRealization.DstId;
            }
        }

        /// <summary>
        /// Collects every changeset object id referenced as destination, source or base, loads
        /// their changesets in one call, and indexes them by Id. Each merge link's ends are then
        /// replaced with the full changeset info, and a link is removed when any referenced
        /// changeset is missing.
        /// </summary>
        static void FillLinkedChangesetForMerges(uint orgId, RepId repId,
            List<MergeLinkRealizationInfo> mergeLinks,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            HashSet<int> cids = new HashSet<int>();
            foreach (MergeLinkRealizationInfo mergeLink in mergeLinks)
            {
                cids.Add((int)mergeLink.DestinationObject.Id);
                cids.Add((int)mergeLink.SourceObject.Id);
                if (mergeLink.BaseObject != null)
                    cids.Add((int)mergeLink.BaseObject.Id);
            }

            List<ChangesetExtendedInfo> csets =
                ChangesetQuery.GetChangesetsByObjectIds<ChangesetExtendedInfo>(
                    orgId, repId, cids, storageFiles, seidCache, blobIndexCache);

            // Branch names are optional; with a null provider the changesets keep whatever branch
            // data GetChangesetsByObjectIds gave them.
            if (branchNameProvider != null)
                ChangesetQuery.SetBranchNamesForChangesets(orgId, repId,
                    csets, branchNameProvider);

            Dictionary<long, ChangesetExtendedInfo> indexedCsets =
                new Dictionary<long, ChangesetExtendedInfo>(csets.Count);

            // Dictionary.Add throws if two returned changesets share an Id, unlike the indexer
            // assignment used for realizations above.
            foreach (ChangesetExtendedInfo cset in csets)
                indexedCsets.Add(cset.Id, cset);

            for (int i = mergeLinks.Count - 1; i >= 0; i--)
            {
                if (TryFillMergeLinkCsets(mergeLinks[i], indexedCsets))
                    continue;

                mergeLinks.RemoveAt(i);
            }
        }

        /// <summary>
        /// Replaces source, destination and then base with changeset info, and stops with false at
        /// the first id that is not found. Earlier ends may already have been replaced by then, but
        /// the caller removes the entry on false. A null base counts as success.
        /// </summary>
        static bool TryFillMergeLinkCsets(
            MergeLinkRealizationInfo mergeLink,
            Dictionary<long, ChangesetExtendedInfo> indexedCsets)
        {
            ChangesetExtendedInfo info;
            if (!indexedCsets.TryGetValue(mergeLink.SourceObject.Id, out info))
                return false;

            mergeLink.SourceObject = info;

            if (!indexedCsets.TryGetValue(mergeLink.DestinationObject.Id, out info))
                return false;

            mergeLink.DestinationObject = info;

            if (mergeLink.BaseObject == null)
                return true;

            if (!indexedCsets.TryGetValue(mergeLink.BaseObject.Id, out info))
                return false;

            mergeLink.BaseObject = info;
            return true;
        }

        /// <summary>
        /// Loads all link rows, not only those referenced, and reads all their names in one call.
        /// Each realization's name is then looked up through its link's name offset. Realizations
        /// whose LinkId is not in the links file are skipped.
        /// </summary>
        static List<T> BuildLinkRealizationInfoList<T>(uint orgId, RepId repId,
            List<LinkRealizationRow> linkRealizations, StorageFiles storageFiles,
            SeidCache seidCache, BlobIndexCache blobIndexCache)
            where T : LinkRealizationInfo, new()
        {
            Dictionary<int, LinkRow> indexedLinks = GetIndexedLinks(
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            List<long> namesOffset = new List<long>();
            foreach (LinkRow link in indexedLinks.Values)
                namesOffset.Add(link.NameOffset);

            List<string> linkNames = NameReader.ReadNamesList(namesOffset,
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            // Create a dictionary linkrow.nameoffset, name
            Dictionary<long, string> linkRowOffsetNames = new Dictionary<long, string>(linkNames.Count);
            for (int i = 0; i < linkNames.Count; i++)
            {
                // Names are paired with offsets by position, so this depends on ReadNamesList
                // returning one name per offset in the same order.
                linkRowOffsetNames[namesOffset[i]] = linkNames[i];
            }

            List<T> infos = new List<T>(linkRealizations.Count);
            for (int i = 0; i < linkRealizations.Count; i++)
            {
                LinkRealizationRow linkRealization = linkRealizations[i];
                LinkRow link;

                if (!indexedLinks.TryGetValue(linkRealization.LinkId, out link))
                    continue;

                infos.Add(BuildLinkRealizationInfo<T>(orgId, repId, ref linkRealization,
                    linkRowOffsetNames[link.NameOffset], seidCache));
            }

            return infos;
        }

        /// <summary>
        /// Indexes every link row by Id. Dictionary.Add throws if the file holds two rows with the
        /// same Id.
        /// </summary>
        static Dictionary<int, LinkRow> GetIndexedLinks(IMemoryMappedStorageFile linksFile)
        {
            List<LinkRow> links = LinkReader.ReadAll(linksFile);

            // it is expensive to search in an object we have to create a hash for fast search
            Dictionary<int, LinkRow> indexedLinks = new Dictionary<int, LinkRow>(links.Count);
            foreach (LinkRow link in links)
            {
                indexedLinks.Add(link.Id, link);
            }

            return indexedLinks;
        }

        /// <summary>
        /// Reads names and comments in bulk and pairs them with links by index. This requires
        /// ReadNamesList and ReadComments to return exactly one entry per input, in input order.
        /// The list is then sorted by name, so the output order differs from the input order.
        /// </summary>
        static List<LinkInfo> BuildLinksList(uint orgId, RepId repId,
            List<LinkRow> links, StorageFiles storageFiles, SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<long> namesOffset = new List<long>(links.Count);
            List<int> linkIds = new List<int>(links.Count);
            foreach (LinkRow link in links)
            {
                namesOffset.Add(link.NameOffset);
                linkIds.Add(link.Id);
            }

            List<string> linkNames = NameReader.ReadNamesList(namesOffset,
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            List<string> linkComments = CommentReader.ReadComments(
                orgId, repId, linkIds, blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);

            List<LinkInfo> result = new List<LinkInfo>(links.Count);

            for (int i = 0; i < links.Count; i++)
            {
                LinkRow link = links[i];

                result.Add(BuildLinkInfo(orgId, repId, ref link, linkNames[i],
                    linkComments[i], seidCache));
            }

            result.Sort(new LinkNameComparer());

            return result;
        }

        /// <summary>
        /// Returns null for an empty row before reading any name or comment. Otherwise it reads the
        /// comment through a one-element id list and takes entry 0.
        /// </summary>
        static LinkInfo BuildSingleLinkInfo(uint orgId, RepId repId, ref LinkRow link,
            StorageFiles storageFiles, SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            if (LinkRow.IsEmpty(ref link))
                return null;

            string linkName = ReadLinkName(orgId, repId, ref link, storageFiles);

            return BuildLinkInfo(orgId, repId, ref link, linkName,
                CommentReader.ReadComments(orgId, repId, new List<int>(new int[] { link.Id }),
                    blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles)[0], seidCache);
        }

        /// <summary>
        /// Maps a link row to LinkInfo, returning null for an empty row. The stored Timestamp is
        /// used as a tick count for the DateTime constructor.
        /// </summary>
        static LinkInfo BuildLinkInfo(uint orgId, RepId repId, ref LinkRow link,
            string name, string comment, SeidCache seidCache)
        {
            if (LinkRow.IsEmpty(ref link))
                return null;

            LinkInfo info = new LinkInfo();

            info.Id = link.Id;
            info.RepId = repId;
            info.Name = name;
            info.Comment = comment;
            info.FIdAcl = link.AclId;
            info.Owner = seidCache.GetRepositorySeid(orgId, repId, link.OwnerId);
            info.FIdOwner = link.OwnerId;
            info.UtcTimeStamp = new DateTime(link.Timestamp);
            info.GUID = LinkRow.GetGuid(ref link);

            return info;
        }

        /// <summary>
        /// Every info built gets the same linkName, which is correct only because callers pass
        /// conditions restricted to a single link id.
        /// </summary>
        static List<LinkRealizationInfo> FindLinkRealizationsByCondition(
            uint orgId,
            RepId repId,
            string linkName,
            IFindCondition<LinkRealizationRow> condition,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                condition, storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            List<LinkRealizationInfo> infos = new List<LinkRealizationInfo>(linkRealizations.Count);
            for (int i = 0; i < linkRealizations.Count; i++)
            {
                LinkRealizationRow linkRealization = linkRealizations[i];

                infos.Add(BuildLinkRealizationInfo<LinkRealizationInfo>(orgId, repId,
                    ref linkRealization, linkName, seidCache));
            }

            return infos;
        }

        /// <summary>
        /// Returns null for an empty row; otherwise reads the name stored at the row's name offset
        /// in the link names file.
        /// </summary>
        static string ReadLinkName(uint orgId, RepId repId, ref LinkRow link,
            StorageFiles storageFiles)
        {
            if (LinkRow.IsEmpty(ref link))
                return null;

            return NameReader.ReadName(link.NameOffset,
                storageFiles.GetRepositoryLinkNamesFile(orgId, repId));
        }

        /// <summary>
        /// Returns null for an empty row. Source and destination start as bare RepObjectInfo
        /// objects holding only an id and RepId. Later steps fill them in or replace them with
        /// changeset info, and the ACL id is always 0 and the comment empty here.
        /// </summary>
        static T BuildLinkRealizationInfo<T>(uint orgId, RepId repId,
            ref LinkRealizationRow linkRealization,
            string linkName, SeidCache seidCache)
            where T : LinkRealizationInfo, new()
        {
            if (LinkRealizationRow.IsEmpty(ref linkRealization))
                return null;

            T linkRealizationInfo = new T();

            linkRealizationInfo.Id = linkRealization.Id;
            linkRealizationInfo.RepId = repId;
            linkRealizationInfo.IdLink = linkRealization.LinkId;
            linkRealizationInfo.LinkName = linkName;
            linkRealizationInfo.SourceObject = new RepObjectInfo(linkRealization.SrcId);
            linkRealizationInfo.SourceObject.RepId = repId;
            linkRealizationInfo.DestinationObject = new RepObjectInfo(linkRealization.DstId);
            linkRealizationInfo.DestinationObject.RepId = repId;
            linkRealizationInfo.Owner = seidCache.GetRepositorySeid(orgId, repId, linkRealization.OwnerId);
            linkRealizationInfo.FIdOwner = linkRealization.OwnerId;
            linkRealizationInfo.FIdAcl = 0;
            linkRealizationInfo.UtcTimeStamp = new DateTime(linkRealization.Timestamp);
            linkRealizationInfo.GUID = LinkRealizationRow.GetGuid(ref linkRealization);
            linkRealizationInfo.Comment = string.Empty;

            return linkRealizationInfo;
        }

        /// <summary>
        /// Orders links by name with invariant-culture comparison, which is case-sensitive;
        /// string.Compare places a null name before any non-null one.
        /// </summary>
        class LinkNameComparer : IComparer<LinkInfo>
        {
            int IComparer<LinkInfo>.Compare(LinkInfo x, LinkInfo y)
            {
                return string.Compare(x.Name, y.Name, StringComparison.InvariantCulture);
            }
        }
    }
}

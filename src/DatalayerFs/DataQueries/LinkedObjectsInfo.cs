/*
 * Gathers each requested object's owner id, timestamp and comment from one repository's storage
 * files and serves them by object id. Two entry builders choose which row kinds to read:
 * changesets and link realizations, or changesets, branches, labels, items and revisions. Each
 * fills the owner and timestamp dictionaries and then calls Build, which adds comments and binds
 * the repository's SEID cache. Revisions have no owner or timestamp of their own here, so they
 * borrow them from the changeset they belong to. After construction the instance only answers
 * lookups.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using static DatalayerFs.Serializers.BlobIndex;

namespace DatalayerFs.DataQueries
{
    class LinkedObjectsInfo
    {
        internal static LinkedObjectsInfo BuildForLinkRealizations(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Each reader keeps only the rows whose ids are in objIds. An id that matches no row
            // in any file gets no owner or timestamp entry, so Contains returns false for it.
            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<LinkRealizationRow> links = LinkRealizationReader.Read(
                new FindByLinkRealizationIds(objIds),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            // This total only sizes the dictionaries. For example, 3 changesets and 2 links give
            // 5, even if fewer distinct ids end up stored.
            int capacity = changesets.Count + links.Count;

            Dictionary<int, int> mappedOwners = new Dictionary<int, int>(capacity);
            Dictionary<int, long> mappedTimestamps = new Dictionary<int, long>(capacity);

            foreach (ChangesetRow cset in changesets)
            {
                mappedOwners[cset.Id] = cset.OwnerId;
                mappedTimestamps[cset.Id] = cset.TimeStamp;
            }

            // The loops assign by indexer rather than Add, so an id that appears in both files
            // does not throw. The link row, read last, overwrites the changeset values.
            foreach (LinkRealizationRow link in links)
            {
                mappedOwners[link.Id] = link.OwnerId;
                mappedTimestamps[link.Id] = link.Timestamp;
            }

            return Build(
                orgId,
                repId,
                objIds,
                mappedOwners,
                mappedTimestamps,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        internal static LinkedObjectsInfo BuildForAttributeRealizations(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(objIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelIds(objIds),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            List<ItemRow> items = ItemReader.Read(
                new FindByItemIds(objIds),
                storageFiles.GetRepositoryItemsFile(orgId, repId));

            Dictionary<int, RevisionChangesetReader.Fields> revisFields =
                GetRevisionFields(orgId, repId, objIds, storageFiles, seidCache);

            // As in the link case, this sum only sizes the dictionaries. Where the same id appears
            // in several kinds, the last loop that sees it wins, in the order changesets,
            // branches, labels, items, revisions.
            int capacity = changesets.Count + branches.Count +
                labels.Count + items.Count + revisFields.Count;

            Dictionary<int, int> mappedOwners = new Dictionary<int, int>(capacity);
            Dictionary<int, long> mappedTimestamps = new Dictionary<int, long>(capacity);

            foreach (ChangesetRow cset in changesets)
            {
                mappedOwners[cset.Id] = cset.OwnerId;
                mappedTimestamps[cset.Id] = cset.TimeStamp;
            }

            foreach (BranchRow branch in branches)
            {
                mappedOwners[branch.Id] = branch.OwnerId;
                mappedTimestamps[branch.Id] = branch.Timestamp;
            }

            foreach (LabelRow label in labels)
            {
                mappedOwners[label.Id] = label.OwnerId;
                mappedTimestamps[label.Id] = label.Timestamp;
            }

            foreach (ItemRow item in items)
            {
                mappedOwners[item.Id] = item.OwnerId;
                mappedTimestamps[item.Id] = item.Timestamp;
            }

            // Revision timestamps are stored as UtcTimeStamp.Ticks, so GetTimestamp rebuilds them
            // from ticks like the other kinds' long timestamps. The rebuilt DateTime has Kind
            // Unspecified.
            foreach (int revId in revisFields.Keys)
            {
                mappedOwners[revId] = revisFields[revId].FIdOwner;
                mappedTimestamps[revId] = revisFields[revId].UtcTimeStamp.Ticks;
            }

            return Build(
                orgId,
                repId,
                objIds,
                mappedOwners,
                mappedTimestamps,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// Callers supply owners and timestamps; this step only adds comments and the repository
        /// SEID cache. Comments are read for every id in objIds, whether or not any row matched it.
        /// </summary>
        internal static LinkedObjectsInfo Build(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            Dictionary<int, int> mappedOwners,
            Dictionary<int, long> mappedTimestamps,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            Dictionary<int, string> mappedComments =
                GetLinkObjectsMappedComments(
                    orgId,
                    repId,
                    objIds,
                    storageFiles,
                    blobIndexCache);

            return new LinkedObjectsInfo(
                mappedOwners,
                mappedComments,
                mappedTimestamps,
                seidCache.GetRepositoryCache(orgId, repId));
        }

        static Dictionary<int, RevisionChangesetReader.Fields> GetRevisionFields(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                new FindByRevisionIds(objIds),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            Dictionary<int, RevisionChangesetReader.Fields> mappedRevisFields =
                new Dictionary<int, RevisionChangesetReader.Fields>(revisions.Count);

            // Returning early skips reading the changesets file when no requested id is a
            // revision.
            if (revisions.Count == 0)
                return mappedRevisFields;

            Dictionary<int, RevisionChangesetReader.Fields> mappedCsetFields =
                GetIndexedCsetFieldsFromRevisions(
                    orgId, repId, revisions, storageFiles, seidCache);

            foreach (RevisionRow revision in revisions)
            {
                // Add throws if a revision id appears twice among the rows. The indexer throws
                // KeyNotFoundException if IndexRevisionChangesetInfo produced no entry for that
                // changeset id.
                mappedRevisFields.Add(
                    revision.Id,
                    mappedCsetFields[revision.ChangesetId]);
            }

            return mappedRevisFields;
        }

        static Dictionary<int, RevisionChangesetReader.Fields>
            GetIndexedCsetFieldsFromRevisions(
                uint orgId,
                RepId repId,
                List<RevisionRow> revisions,
                StorageFiles storageFiles,
                SeidCache seidCache)
        {
            // The set removes duplicate changeset ids, so each changeset is requested once. For
            // example, revisions in changesets 7, 7 and 9 give {7, 9}.
            HashSet<int> csetIds = new HashSet<int>();

            foreach (RevisionRow revision in revisions)
            {
                csetIds.Add(revision.ChangesetId);
            }

            List<ChangesetRow> csetRows = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // The returned dictionary is keyed by changeset id, which is how GetRevisionFields
            // looks up each revision's changeset.
            return RevisionChangesetReader.IndexRevisionChangesetInfo(
                orgId, repId, csetRows, seidCache);
        }

        static Dictionary<int, string> GetLinkObjectsMappedComments(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            // Copying the set into a list fixes an order. The loop below pairs commentsList[i]
            // with linksList[i], so it relies on ReadComments returning one comment per id in that
            // same order. A shorter result would throw ArgumentOutOfRangeException.
            List<int> linksList = new List<int>(objIds);

            List<string> commentsList = CommentReader.ReadComments(
                orgId,
                repId,
                linksList,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            Dictionary<int, string> mappedComments = new Dictionary<int, string>(
                linksList.Count);

            for (int i = 0; i < linksList.Count; i++)
            {
                mappedComments[linksList[i]] = commentsList[i];
            }

            return mappedComments;
        }

        LinkedObjectsInfo(
            Dictionary<int, int> mappedOwners,
            Dictionary<int, string> mappedComments,
            Dictionary<int, long> mappedTimestamps,
            ThreadSafeBidirectionalCache<int, SEID> seidCache)
        {
            mMappedOwners = mappedOwners;
            mMappedComments = mappedComments;
            mMappedTimestamps = mappedTimestamps;
            mSeidCache = seidCache;
        }

        /// <summary>
        /// Contains checks only the owner map. A requested id with no matching row still has a
        /// comment entry, so GetComment can succeed for an id where Contains returns false.
        /// </summary>
        internal bool Contains(int objId)
        {
            return mMappedOwners.ContainsKey(objId);
        }

        /// <summary>
        /// The stored owner id is resolved to a SEID through the repository cache's direct lookup.
        /// An objId that is not in the owner map throws KeyNotFoundException before that lookup. An
        /// owner id missing from the cache throws NotSupportedException naming that id.
        /// </summary>
        internal SEID GetOwner(int objId)
        {
            SEID owner;
            if (!mSeidCache.TryGetDirect(
                    mMappedOwners[objId],
                    out owner))
            {
                throw new NotSupportedException(string.Format(
                    "Seid {0} is not found",
                    mMappedOwners[objId]));
            }

            return owner;
        }

        internal int GetOwnerId(int objId)
        {
            return mMappedOwners[objId];
        }

        internal DateTime GetTimestamp(int objId)
        {
            // The stored long is treated as ticks. An objId without a timestamp entry throws
            // KeyNotFoundException.
            return new DateTime(mMappedTimestamps[objId]);
        }

        internal string GetComment(int objId)
        {
            return mMappedComments[objId];
        }

        /// <summary>
        /// These three maps are filled by the static builders and handed over whole; the instance
        /// never changes them.
        /// </summary>
        Dictionary<int, int> mMappedOwners;
        Dictionary<int, string> mMappedComments;
        Dictionary<int, long> mMappedTimestamps;

        /// <summary>
        /// This is the repository-level cache taken from SeidCache, and it is shared with other
        /// users rather than built here. Owner lookups read it at call time, not when the instance
        /// is built.
        /// </summary>
        ThreadSafeBidirectionalCache<int, SEID> mSeidCache;
    }
}

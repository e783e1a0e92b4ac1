/*
 * Removes, in place, every replicated attribute realization whose attribute or source object
 * cannot be found in the repository's storage. FilterIncomplete gathers the distinct attribute ids
 * and source object ids, and resolves which of them exist in one pass per kind. It then drops each
 * realization that is missing either one. Attributes are looked up in the attributes file. Object
 * ids are tried against changesets, branches, labels and items in that order, and then against the
 * revision index cache, stopping as soon as every id has been found.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Stateless helper; every lookup reads the per-organization, per-repository files or caches
    /// passed in, so callers supply the context on each call.
    /// </summary>
    internal static class IncompleteReplicatedAttributeRealizationFilter
    {
        internal static void FilterIncomplete(
            uint orgId,
            RepId repId,
            List<ReplicatedAttributeRealization> attributeRealizations,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            // An empty list needs no lookups, so the storage files are never opened for it.
            if (attributeRealizations.Count == 0)
            {
                return;
            }

            // Sets remove duplicates, so each id is searched for only once however many
            // realizations share it.
            HashSet<int> attributesIds = new HashSet<int>();
            HashSet<int> objectIds = new HashSet<int>();

            foreach (ReplicatedAttributeRealization attReal in attributeRealizations)
            {
                attributesIds.Add((int)attReal.AttributeId);
                objectIds.Add((int)attReal.SourceObject);
            }

            HashSet<int> existingAttributes = GetExistingAttributes(
                orgId, repId, attributesIds, storageFiles);
            HashSet<int> existingObjects = GetExistingObjects(
                orgId, repId, objectIds, storageFiles, revisionIndexCache);
            // The loop runs backwards so that RemoveAt only shifts entries that have already been
            // checked; running forwards would skip the element after each removal.
            for (int i = attributeRealizations.Count - 1; i >= 0; i--)
            {
                if (!IsCompleteAttributeRealization(attributeRealizations[i],
                        existingAttributes, existingObjects))
                {
                    attributeRealizations.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A realization is complete only when both its attribute id and its source object id were
        /// found.
        /// </summary>
        private static bool IsCompleteAttributeRealization(
            ReplicatedAttributeRealization attReal,
            HashSet<int> existingAttributes,
            HashSet<int> existingObjects)
        {
            return existingAttributes.Contains((int)attReal.AttributeId)
                && existingObjects.Contains((int)attReal.SourceObject);
        }

        /// <summary>
        /// Returns the subset of the requested attribute ids that have a row in the repository
        /// attributes file; ids with no row are absent from the result.
        /// </summary>
        private static HashSet<int> GetExistingAttributes(
            uint orgId, RepId repId, HashSet<int> involvedAttributeIds, StorageFiles storageFiles)
        {
            HashSet<int> existingAttributes = new HashSet<int>();
            List<AttributeRow> attributes = AttributeReader.Read(
                new FindByAttributeIds(involvedAttributeIds),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));
            foreach (AttributeRow attRow in attributes)
            {
                existingAttributes.Add(attRow.Id);
            }
            return existingAttributes;
        }

        /// <summary>
        /// Object ids can refer to any of several kinds, so each kind is searched in turn and all
        /// matches go into one shared set. After each step the set's size is compared with the
        /// number of requested ids, and the remaining sources are skipped once they are equal. For
        /// example, with ids {5, 9, 12}, finding 5 and 9 among changesets gives 2 of 3, so branches
        /// are read next; if 12 is a branch the count reaches 3 and labels, items and revisions are
        /// never read.
        /// </summary>
        private static HashSet<int> GetExistingObjects(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            HashSet<int> existingObjectIds = new HashSet<int>();

            FillExistingCsets(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);
            if (existingObjectIds.Count == involvedObjectsIds.Count)
            {
                return existingObjectIds;
            }

            FillExistingBranches(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);
            if (existingObjectIds.Count == involvedObjectsIds.Count)
            {
                return existingObjectIds;
            }

            FillExistingLabels(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);
            if (existingObjectIds.Count == involvedObjectsIds.Count)
            {
                return existingObjectIds;
            }

            FillExistingItems(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);
            if (existingObjectIds.Count == involvedObjectsIds.Count)
            {
                return existingObjectIds;
            }

            // Revisions are the last step and are checked against the in-memory revision index
            // cache instead of a storage file.
            FillExistingRevisions(
                orgId, repId, involvedObjectsIds, revisionIndexCache, existingObjectIds);
            return existingObjectIds;
        }

        /// <summary>
        /// Adds the Id of each changeset row that matches the requested object ids to the shared
        /// result set.
        /// </summary>
        private static void FillExistingCsets(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetObjectIds(involvedObjectsIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            foreach (ChangesetRow cset in csets)
            {
                existingObjectIds.Add(cset.Id);
            }
        }

        private static void FillExistingBranches(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(involvedObjectsIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));
            foreach (BranchRow branch in branches)
            {
                existingObjectIds.Add(branch.Id);
            }
        }

        private static void FillExistingLabels(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelIds(involvedObjectsIds),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));
            foreach (LabelRow label in labels)
            {
                existingObjectIds.Add(label.Id);
            }
        }

        private static void FillExistingItems(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<ItemRow> items = ItemReader.Read(
                new FindByItemIds(involvedObjectsIds),
                storageFiles.GetRepositoryItemsFile(orgId, repId));
            foreach (ItemRow item in items)
            {
                existingObjectIds.Add(item.Id);
            }
        }

        /// <summary>
        /// Treats a revision as existing when its id is a key in the repository's revision index
        /// cache; no revision file is read.
        /// </summary>
        private static void FillExistingRevisions(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            RevisionIndexCache revisionIndexCache,
            HashSet<int> existingObjectIds)
        {
            ThreadSafeCache<int, long> revisionCacheByRevId =
                revisionIndexCache.GetRepositoryCache(orgId, repId);
            foreach (int revId in involvedObjectsIds)
            {
                if (revisionCacheByRevId.Contains(revId))
                {
                    existingObjectIds.Add(revId);
                }
            }
        }
    }
}

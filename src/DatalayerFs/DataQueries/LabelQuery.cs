/*
 * Reads label rows from a repository's label files and builds MarkerInfo or MarkerExtendedInfo
 * results. Names come from a separate names file through each row's NameOffset, comments come from
 * CommentReader through the blob index cache, and owners come from SeidCache. List queries go
 * through BuildLabelInfoList, which reads names and comments for all rows in batch. Single-label
 * queries go through BuildSingleMarkerInfo, and FindLabels also attaches branch ids and names
 * through the labels' changesets.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using ChangesetReader = DatalayerFs.Serializers.ChangesetReader;
using LabelReader = DatalayerFs.Serializers.LabelReader;

namespace DatalayerFs.DataQueries
{
    internal static class LabelQuery
    {
        internal static List<MarkerInfo> GetAllLabels(
            uint orgId, RepId repId, StorageFiles storageFiles,
            SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            List<LabelRow> labels = LabelReader.ReadAll(storageFiles.GetRepositoryLabelsFile(orgId, repId));
            return BuildLabelInfoList<MarkerInfo>(orgId, repId, labels, storageFiles, seidCache, blobIndexCache);
        }

        internal static List<MarkerExtendedInfo> FindLabels(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // The comment finder lets predicates on label comments be evaluated while rows are
            // filtered.
            CommentFinder commentFinder = new CommentFinder(
                orgId, repId, storageFiles, blobIndexCache);
            // The generic condition tree is turned into a label row condition, with each leaf
            // predicate converted by LabelFindConditionBuilder.
            IFindCondition<LabelRow> findCondition = GenericConditionBuilder<LabelRow>.BuildFindCondition(
                genericCondition,
                predicate => LabelFindConditionBuilder.BuildFromPredicate(
                    orgId, repId, predicate, commentFinder, storageFiles)
            );

            List<LabelRow> labels = LabelReader.Read(findCondition, storageFiles.GetRepositoryLabelsFile(orgId, repId));
            List<MarkerExtendedInfo> labelExtendedInfoList = BuildLabelInfoList<MarkerExtendedInfo>(
                orgId, repId, labels, storageFiles, seidCache, blobIndexCache);
            SetLabelBranchNames(orgId, repId, labelExtendedInfoList, branchNameProvider, storageFiles);
            return labelExtendedInfoList;
        }

        internal static MarkerInfo FindLabelByName(
            uint orgId, RepId repId,
            string labelName, StorageFiles storageFiles,
            SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            LabelRow label = LabelRow.Empty;
            // Matching by name needs the label names file, so a binary reader is acquired on it
            // and passed to the find condition.
            LockedStorageFile namesFile = storageFiles.GetRepositoryLabelNamesFile(orgId, repId);
            long offset;
            PlasticBinaryReader reader = namesFile.AcquireBinaryReader(out offset);
            try
            {
                label = LabelReader.ReadFirst(new FindByLabelName(labelName, reader),
                    storageFiles.GetRepositoryLabelsFile(orgId, repId));
            }
            finally
            {
                namesFile.ReleaseReader(reader);
            }

            return BuildSingleMarkerInfo(orgId, repId, ref label, storageFiles, seidCache, blobIndexCache);
        }

        internal static MarkerInfo FindLabelById(
            uint orgId,
            RepId repId,
            int labelId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            LabelRow label = LabelReader.ReadFirst(new FindByLabelId(labelId),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            return BuildSingleMarkerInfo(orgId, repId, ref label, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns the stored names of the labels that match any of the given names; the names are
        /// read back through the rows' name offsets, not copied from the input list.
        /// </summary>
        internal static List<string> GetExistingLabelsNames(
            uint orgId, RepId repId, List<string> names, StorageFiles storageFiles)
        {
            List<LabelRow> labels = null;
            LockedStorageFile file = storageFiles.GetRepositoryLabelNamesFile(orgId, repId);
            long offset;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out offset);
            try
            {
                labels = LabelReader.Read(new FindByLabelNames(names, reader),
                    storageFiles.GetRepositoryLabelsFile(orgId, repId));
            }
            finally
            {
                file.ReleaseReader(reader);
            }

            List<long> namesId = new List<long>(labels.Count);
            foreach (LabelRow label in labels)
            {
                namesId.Add(label.NameOffset);
            }

            return NameReader.ReadNamesList(namesId, file);
        }

        /// <summary>
        /// Sets BranchId and BranchName on each label by reading its changeset to get the branch
        /// id, then resolving full branch names for those ids in one call.
        /// </summary>
        internal static void SetLabelBranchNames(
            uint orgId,
            RepId repId,
            List<MarkerExtendedInfo> labels,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles)
        {
            List<int> csetIds = new List<int>();
            foreach (MarkerExtendedInfo lbl in labels)
            {
                csetIds.Add((int)lbl.Changeset);
            }

            List<ChangesetRow> csets = ChangesetReader.Read(new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<int, int> cset2BranchId = new Dictionary<int, int>(csets.Count);
            List<long> branchIds = new List<long>();
            foreach (ChangesetRow cset in csets)
            {
                cset2BranchId.Add(cset.ChangesetId, cset.BranchId);
                branchIds.Add(cset.BranchId);
            }

            var branchNames = BranchNameResolver.GetFullBranchNamesByBrId(
                repId, branchIds, branchNameProvider);

            // The lookups use indexers, so a label whose changeset was not read, or whose branch
            // id has no resolved name, throws KeyNotFoundException.
            foreach (MarkerExtendedInfo lbl in labels)
            {
                lbl.BranchId = cset2BranchId[(int)lbl.Changeset];
                lbl.BranchName = branchNames[lbl.BranchId];
            }
        }

        internal static List<MarkerInfo> GetLabelsFromChangesets(
            uint orgId,
            RepId repId,
            List<int> branchCsets,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<LabelRow> labels = LabelReader.Read(new FindByLabelChangesetIds(branchCsets),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));
            // Cancellation is checked only after the label file read; a canceled call returns an
            // empty list without reading names or comments.
            if (cancelableProcess.IsCanceled())
            {
                return new List<MarkerInfo>();
            }

            return BuildLabelInfoList<MarkerInfo>(orgId, repId, labels, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// The generic type lets one builder produce either MarkerInfo or MarkerExtendedInfo. Names
        /// and comments are fetched in two batch reads, and the code indexes them by the same
        /// position as labels, so namesList[i] and commentsList[i] are taken to belong to
        /// labels[i].
        /// </summary>
        private static List<T> BuildLabelInfoList<T>(
            uint orgId,
            RepId repId,
            List<LabelRow> labels,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache) where T : MarkerInfo, new()
        {
            List<int> ids = new List<int>(labels.Count);
            List<long> names = new List<long>(labels.Count);
            for (int i = 0; i < labels.Count; i++)
            {
                LabelRow label = labels[i];
                ids.Add(label.Id);
                names.Add(label.NameOffset);
            }

            List<string> namesList = NameReader.ReadNamesList(
                names, storageFiles.GetRepositoryLabelNamesFile(orgId, repId));
            List<string> commentsList = CommentReader.ReadComments(
                orgId, repId, ids,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            List<T> ret = new List<T>();
            // Empty rows are skipped, so the result can be shorter than the input, while the index
            // i still lines up with the batch-read names and comments.
            for (int i = 0; i < labels.Count; i++)
            {
                LabelRow label = labels[i];
                if (!LabelRow.IsEmpty(ref label))
                {
                    ret.Add(BuildMarkerInfo<T>(
                        orgId, repId, ref label, namesList[i], commentsList[i], seidCache));
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns null for an empty row. Otherwise it reads the name and comment of this one label
        /// and builds a MarkerInfo from them.
        /// </summary>
        private static MarkerInfo BuildSingleMarkerInfo(
            uint orgId,
            RepId repId,
            ref LabelRow label,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (LabelRow.IsEmpty(ref label))
            {
                return null;
            }

            string name = NameReader.ReadName(label.NameOffset,
                storageFiles.GetRepositoryLabelNamesFile(orgId, repId));
            // The batch comment reader is called with a single-element id list, and its first
            // entry is this label's comment.
            string comment = CommentReader.ReadComments(orgId, repId,
                new List<int>(new int[] { label.Id }),
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles)[0];

            return BuildMarkerInfo<MarkerInfo>(orgId, repId, ref label, name, comment, seidCache);
        }

        /// <summary>
        /// Copies the row fields into a new T. The timestamp is read as DateTime ticks, and the
        /// owner is resolved through SeidCache. Unlike items, the owner id and ACL id are kept as
        /// stored, even when the owner cannot be resolved.
        /// </summary>
        private static T BuildMarkerInfo<T>(
            uint orgId,
            RepId repId,
            ref LabelRow label,
            string name,
            string comment,
            SeidCache seidCache) where T : MarkerInfo, new()
        {
            T ret = new T();
            ret.Id = label.Id;
            ret.RepId = repId;
            ret.Name = name;
            ret.Changeset = label.ChangesetId;
            ret.Comment = comment;
            ret.Owner = seidCache.GetRepositorySeid(orgId, repId, label.OwnerId);
            ret.FIdOwner = label.OwnerId;
            ret.FIdAcl = label.AclId;
            ret.UtcTimeStamp = new DateTime(label.Timestamp);
            ret.GUID = LabelRow.GetGuid(ref label);
            return ret;
        }
    }
}

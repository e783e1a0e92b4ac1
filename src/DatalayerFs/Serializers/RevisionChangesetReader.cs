/*
 * Copies owner, timestamp and branch from changeset rows onto the revisions that refer to them.
 * ReadChangesetFields gathers the changeset ids of the non-null revisions, reads the matching
 * changeset rows and indexes their fields by changeset id. FillChangesetRevisionsFields then
 * copies those fields onto each revision. The comments variant also reads each found changeset's
 * comment by its object id and sets it on the revisions. The revision list is changed in place,
 * and when asked, entries may be replaced by null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A revision takes its owner, date and branch from its changeset; this reads those fields
    /// and fills the revisions with them.
    /// </summary>
    internal static class RevisionChangesetReader
    {
        /// <summary>
        /// The changeset fields a revision takes, indexed by changeset id.
        /// </summary>
        internal class Fields
        {
            /// <summary>
            /// ObjId is the changeset row's Id, used later to read its comment, while the
            /// dictionary key is the separate ChangesetId.
            /// </summary>
            internal int ObjId;
            internal int FIdOwner;
            internal SEID Owner;
            internal DateTime UtcTimeStamp;
            internal int BranchId;
            internal bool IsComplete;
        }

        internal static Dictionary<int, Fields> IndexRevisionChangesetInfo(
            uint orgId, RepId repId, List<ChangesetRow> changesets, SeidCache seidCache)
        {
            Dictionary<int, Fields> result = new Dictionary<int, Fields>(changesets.Count);

            foreach (ChangesetRow changeset in changesets)
            {
                Fields fields = new Fields();
                fields.ObjId = changeset.Id;
                fields.FIdOwner = changeset.OwnerId;
                fields.Owner = seidCache.GetRepositorySeid(orgId, repId, changeset.OwnerId);
                // TimeStamp is taken as ticks by this DateTime constructor.
                fields.UtcTimeStamp = new DateTime(changeset.TimeStamp);
                fields.BranchId = changeset.BranchId;
                fields.IsComplete = changeset.IsComplete;

                // The indexer is used rather than Add, so a repeated ChangesetId keeps the last
                // row instead of throwing.
                result[changeset.ChangesetId] = fields;
            }

            return result;
        }

        /// <summary>
        /// Null entries are skipped. A revision whose changeset is missing, or not complete, is
        /// set to null in the list when bLeaveIncompleteAsNull is set.
        /// </summary>
        internal static void FillChangesetRevisionsFields(
            List<RevisionInfo> revisions, Dictionary<int, Fields> changesetFields, bool bLeaveIncompleteAsNull)
        {
            for (int i = 0; i < revisions.Count; i++)
            {
                RevisionInfo revision = revisions[i];
                if (revision == null)
                    continue;

                Fields fields;
                // When TryGetValue fails, fields is null; when it succeeds but the changeset is
                // incomplete, fields is still set.
                if (!changesetFields.TryGetValue((int)revision.Changeset, out fields) || !fields.IsComplete)
                {
                    if (bLeaveIncompleteAsNull)
                        revisions[i] = null;

                    // A missing changeset leaves the revision untouched. An incomplete one still
                    // gets its fields copied, even when its list entry was just set to null,
                    // because the local reference is kept.
                    if (fields == null)
                        continue;
                }

                revision.FIdOwner = fields.FIdOwner;
                revision.Owner = fields.Owner;
                revision.UtcTimeStamp = fields.UtcTimeStamp;
                revision.BranchId = fields.BranchId;
            }
        }

        internal static void ReadRevisionChangesetInfo(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revisions,
            IMemoryMappedStorageFile changesetsFile,
            SeidCache seidCache,
            bool bLeaveIncompleteAsNull)
        {
            FillChangesetRevisionsFields(
                revisions,
                ReadChangesetFields(orgId, repId, revisions, changesetsFile, seidCache),
                bLeaveIncompleteAsNull);
        }

        /// <summary>
        /// Also gives each revision the comment of its changeset.
        /// </summary>
        internal static void ReadRevisionChangesetInfoWithComments(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            Dictionary<int, Fields> changesetFields = ReadChangesetFields(
                orgId, repId, revisions, storageFiles.GetRepositoryChangesetsFile(orgId, repId), seidCache);

            // Passing false keeps every revision in the list, so comments are set on incomplete
            // ones too.
            FillChangesetRevisionsFields(revisions, changesetFields, false);

            // The keys and object ids are built in the same order, so the i-th returned comment is
            // paired with csetIds[i]; the pairing below is by position only.
            List<int> csetIds = new List<int>(changesetFields.Keys);
            List<int> csetObjIds = new List<int>(csetIds.Count);
            foreach (int csetId in csetIds)
                csetObjIds.Add(changesetFields[csetId].ObjId);

            List<string> comments = CommentReader.ReadComments(
                orgId, repId, csetObjIds, blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);

            Dictionary<int, string> commentByCsetId = new Dictionary<int, string>(csetIds.Count);
            for (int i = 0; i < csetIds.Count; i++)
                commentByCsetId[csetIds[i]] = comments[i];

            foreach (RevisionInfo revision in revisions)
            {
                string comment;
                // Revisions whose changeset was not found keep their existing Comment.
                if (revision != null && commentByCsetId.TryGetValue((int)revision.Changeset, out comment))
                    revision.Comment = comment;
            }
        }

        static Dictionary<int, Fields> ReadChangesetFields(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revisions,
            IMemoryMappedStorageFile changesetsFile,
            SeidCache seidCache)
        {
            // A set, so a changeset shared by many revisions is looked up only once.
            HashSet<int> csetIds = new HashSet<int>();
            foreach (RevisionInfo revision in revisions)
            {
                if (revision != null)
                    csetIds.Add((int)revision.Changeset);
            }

            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindConditions.FindByChangesetIds(csetIds), changesetsFile);

            return IndexRevisionChangesetInfo(orgId, repId, changesets, seidCache);
        }
    }
}

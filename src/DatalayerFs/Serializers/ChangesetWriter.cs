/*
 * Writes changeset rows and patches fields of rows already in the file. Write converts a batch of
 * ChangesetInfo into rows and appends them in one append. The Update methods find matching live
 * rows, either through a find condition or through ChangesetReader, and overwrite one field at the
 * byte offset ChangesetRow defines for it. FixParentReferences walks the rows directly and
 * replaces pending parent references once the parents' changeset ids are known.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    public static class ChangesetWriter
    {
        public static unsafe void Write(List<ChangesetInfo> changesets, IMemoryMappedStorageFile file)
        {
            List<ChangesetRow> rows = new List<ChangesetRow>(changesets.Count);

            foreach (ChangesetInfo changeset in changesets)
            {
                ChangesetRow row = new ChangesetRow();
                // Ids, owner and ACL are narrowed to int to fit the 4-byte record fields.
                row.Id = (int)changeset.Id;
                // The guid's bytes go into the row's fixed buffer; Copy writes as many bytes as
                // the array holds.
                ByteArrayCopier.Copy(changeset.GUID.ToByteArray(), row.Guid);
                row.OwnerId = (int)changeset.FIdOwner;
                row.AclId = (int)changeset.FIdAcl;
                row.TimeStamp = changeset.UtcTimeStamp.Ticks;
                row.BranchId = (int)changeset.BranchId;
                row.ParentId = (int)changeset.ParentId;
                row.ChangesetId = (int)changeset.ChangesetId;
                row.RootRevId = (int)changeset.RootRevId;
                row.IsComplete = changeset.bIsComplete;

                rows.Add(row);
            }

            // All rows go out in one append, so the batch lands contiguously.
            FixedRowFile<ChangesetRow>.Write(rows, file);
        }

        /// <summary>
        /// A changeset is written incomplete and becomes complete once its tree is stored.
        /// </summary>
        internal static void UpdateChangesetAsComplete(int csetObjId, int rootRevId, IMemoryMappedStorageFile file)
        {
            long offset = ChangesetReader.ReadOffsetByObjectId(csetObjId, file);
            // A missing changeset is logged and skipped, not thrown.
            if (offset == -1)
            {
                mLog.WarnFormat("UpdateChangesetAsComplete: changeset {0} not found.", csetObjId);
                return;
            }

            // RootRevId is written before IsComplete, so the file never shows the row as complete
            // while it still holds the old root.
            FixedRowFile<ChangesetRow>.UpdateField(
                offset, ChangesetRow.RootRevFieldOffset, rootRevId, file);
            FixedRowFile<ChangesetRow>.UpdateField(
                offset, ChangesetRow.IsCompleteFieldOffset, true, file);
        }

        internal static void UpdateChangesetsBranch(HashSet<int> csetIds, int branchId, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ChangesetRow>.UpdateField(
                new FindConditions.FindByChangesetIds(csetIds),
                ChangesetRow.BranchFieldOffset, branchId, file);
        }

        internal static void UpdateChangesetIds(
            IFindCondition<ChangesetRow> condition, int newCsetId, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ChangesetRow>.UpdateField(
                condition, ChangesetRow.ChangesetFieldOffset, newCsetId, file);
        }

        internal static void UpdateChangesetObjectIds(
            IFindCondition<ChangesetRow> condition, int newObjId, IMemoryMappedStorageFile file)
        {
            // Offset 0 is the Id field, which holds the object id; a negative value here would
            // make scans treat the row as deleted.
            FixedRowFile<ChangesetRow>.UpdateField(condition, 0, newObjId, file);
        }

        internal static void UpdateChangesetParents(
            IFindCondition<ChangesetRow> condition, int newParentId, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ChangesetRow>.UpdateField(
                condition, ChangesetRow.ParentFieldOffset, newParentId, file);
        }

        internal static void UpdateChangesetGuids(
            IFindCondition<ChangesetRow> condition, Guid newGuid, IMemoryMappedStorageFile file)
        {
            // The 16 bytes of the Guid value are written straight over the row's Guid buffer at
            // offset 4.
            FixedRowFile<ChangesetRow>.UpdateField(
                condition, ChangesetRow.GuidFieldOffset, newGuid, file);
        }

        /// <summary>
        /// A parent that was not replicated yet is stored as the negated object id of the parent
        /// changeset; once it arrives, the key (object id) is replaced by its changeset id.
        /// </summary>
        internal static unsafe void FixParentReferences(
            Dictionary<int, int> changesetIdsByObjId, IMemoryMappedStorageFile file)
        {
            // Returning early avoids taking the edit pointer when there is nothing to map.
            if (changesetIdsByObjId.Count == 0)
                return;

            long fileSize;
            byte* ptrFile = file.AcquireEditPointer(out fileSize);
            try
            {
                // Rows start after the 10-byte header, and the bound stops before a trailing
                // partial row.
                for (long index = FileHeader.StructSize; index + ChangesetRow.StructSize <= fileSize; index += ChangesetRow.StructSize)
                {
                    ChangesetRow* row = (ChangesetRow*)(ptrFile + index);
                    // Deleted rows, which have a negative id, are skipped. So are parents of -1 or
                    // more, which are changeset ids or the -1 of the empty row; only -2 and below
                    // are read as pending object ids.
                    if (row->Id < 0 || row->ParentId >= -1)
                        continue;

                    int csetId;
                    // For example, ParentId -57 looks up key 57, and if that maps to 12, ParentId
                    // becomes 12. An object id not in the map leaves the value pending.
                    if (!changesetIdsByObjId.TryGetValue(-row->ParentId, out csetId))
                        continue;

                    row->ParentId = csetId;
                }
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
